/*
 * Binds every Stitchwork setting on one BepInEx ConfigFile and gives the rest of the program typed
 * properties over the resulting entries. The static constructor registers a TOML converter for
 * KeyChord first, so the instance constructor can bind the two chord entries. The constructor then
 * binds each entry once and keeps it in a readonly field. Getters read the entry's Value on every
 * call, so they show the current value, including one changed through File, and setters write
 * straight through to the entry. Keybinds are get-only, most other values can be read and set, and
 * GifMatteColor turns its stored text into a colour on each read.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace Stitchwork
{
    /// <summary>How a pack apply shows its progress; the settings row keeps this order.</summary>
    public enum ApplyProgressStyle { Plate, Line }

    /// <summary>The rosary toll on an image's Edit: off, on April 1, or always.</summary>
    public enum RosaryTollMode { Off, April1, Always }

    /// <summary>
    /// Stitchwork.cfg: every entry bound once, with the section and key that the settings window,
    /// the watchers and the rest look up, and a typed property for each value they read or set.
    /// </summary>
    public sealed class StitchworkConfig
    {
        /// <summary>Who the user said they are on the dashboard's first run.</summary>
        public enum Persona { Unset, Player, Creator }

        /// <summary>
        /// The file every entry below was bound on; it is set once in the constructor to the
        /// instance the caller passed in, and is never replaced.
        /// </summary>
        public ConfigFile File { get; }

        // ---- Keybinds ----
        readonly ConfigEntry<KeyCode> _showSettingsKey, _showPackManagerKey, _worldPickKey,
            _devHubDashboardKey, _devHubGraphicsKey, _devHubTextKey, _devHubVideoKey, _devHubAudioKey, _devHubPerformanceKey,
            _animPauseKey, _animFreezeKey, _animPrevFrameKey, _animNextFrameKey, _animLoopKey, _fullDumpKey, _fullDumpCancelKey,
            _cameraReleaseKey, _cameraFastKey, _cameraResetKey, _cameraDepthLessKey, _cameraDepthMoreKey;
        /// <summary>
        /// These two entries hold KeyChord rather than KeyCode, and binding them works only because
        /// the static constructor registered a converter for that type.
        /// </summary>
        readonly ConfigEntry<KeyChord> _cameraControlKey, _cameraHideKey;

        // ---- Values ----
        readonly ConfigEntry<bool> _pullTabs, _creatorTabs, _reducedMotion, _showStatusOverlay, _giveWayToUnityExplorer,
            _statusBadgeAutoHide, _cleanSpriteEdges, _seeThroughForeground, _seeThroughDarkOnly, _seeThroughGroundMask,
            _enableApplique, _fontFallbackEnabled, _fontReplaceEnabled, _fontFallbackBitmapMode, _videoSkipFrameOnDrop,
            _videoSkipColorGrading, _videoAudioDirect, _verboseLogging, _hideModdedAudioInLog, _dialogueFormatTags,
            _applyReloadsScene, _convertOnlyChanged, _slicedSpriteReload, _roomWaitsForReloads, _dumpSprites, _targetPackSkipped,
            _workingFolderConfirmed, _workingFolderFallbackKept, _autoEnableIncrementalGC, _disableUninitCheck, _devMode,
            _imageEditorConfirmed, _canvasMirror, _teleportToCursor, _cameraFastOwnSpeed, _previewBackdropWhite,
            _packManagerCloseAfterApply;
        /// <summary>
        /// Of these floats, only the two panel opacities, PanelGlass and PreviewBackdropOpacity are
        /// bound with an AcceptableValueRange; every other float takes whatever number the file or
        /// a setter gives it.
        /// </summary>
        readonly ConfigEntry<float> _panelOpacityFocused, _panelOpacityUnfocused, _panelGlass, _seeThroughCut, _seeThroughRadius,
            _seeThroughFeather, _seeThroughStrength, _fontFallbackScale, _textLogDuration, _logAudioDuration,
            _uninitCheckCacheRefreshSeconds, _cameraPanSpeed, _cameraFastSpeed, _previewBackdropOpacity, _canvasPMX, _canvasPMY, _canvasRoom;
        /// <summary>
        /// SlicedReloadBudgetMs, FontFallbackPointSize, the two log line caps and
        /// AnimCompileAlphaThreshold carry ranges; IncrementalGCTimeSliceMs, HeapReserveMB and
        /// VramWarnPercent do not, so negative or very large values are stored as given.
        /// </summary>
        readonly ConfigEntry<int> _fontFallbackPointSize, _textLogMaxVisible, _audioLogMaxVisible, _slicedReloadBudgetMs,
            _incrementalGCTimeSliceMs, _heapReserveMB, _vramWarnPercent, _animCompileAlphaThreshold;
        /// <summary>
        /// This class exposes these strings raw, except GifMatteColor, which parses its text into a
        /// colour on each read and has no setter.
        /// </summary>
        readonly ConfigEntry<string> _uiLanguage, _globalPacksPath, _workingRootPath, _creatorName, _externalImageEditor,
            _devHubPanels, _gifMatteColor;
        /// <summary>
        /// BepInEx writes enum entries to the file by member name, so renaming a Persona member
        /// means text saved under the old name no longer matches it.
        /// </summary>
        readonly ConfigEntry<Persona> _role;
        /// <summary>
        /// Stored by member name like Role, so the names Plate and Line are what the file holds.
        /// </summary>
        readonly ConfigEntry<ApplyProgressStyle> _applyProgress;
        /// <summary>
        /// Also stored by name; the file holds Off, April1 or Always.
        /// </summary>
        readonly ConfigEntry<RosaryTollMode> _rosaryToll;

        /// <summary>
        /// Exposed as the entry itself rather than only its value, so callers can reach the
        /// ConfigEntry directly, for example its SettingChanged event.
        /// </summary>
        public ConfigEntry<string> TargetPackPathEntry { get; }
        /// <summary>
        /// No typed property wraps this entry, so its value is read and written through
        /// TextPackPathEntry.Value.
        /// </summary>
        public ConfigEntry<string> TextPackPathEntry { get; }

        /// <summary>
        /// A static constructor runs before the first instance is built, so KeyChord is registered
        /// before the constructor binds the chord entries; BepInEx refuses to bind a type it has no
        /// converter for.
        /// </summary>
        static StitchworkConfig()
        {
            // Writing uses KeyChord.ToString and reading uses KeyChord.Parse, so the two have to
            // round-trip: a chord saved to the file must parse back to the same chord, or it will
            // not load as saved. The Type argument is ignored in both directions.
            TomlTypeConverter.AddConverter(typeof(KeyChord), (v, _) => v.ToString(), (s, _) => KeyChord.Parse(s));
        }

        /// <summary>
        /// Each Bind returns an entry holding the value already in the file, or the given default
        /// when the file has none; every readonly field gets its only assignment here.
        /// </summary>
        public StitchworkConfig(ConfigFile file)
        {
            File = file;
            // Builds a KeyCode entry with a plain description in the Keybinds section unless
            // another section is passed; the camera keys pass "Experimental", which places them
            // beside CameraControlKey and CameraHideKey.
            ConfigEntry<KeyCode> Key(string key, KeyCode def, string what, string section = "Keybinds") => file.Bind(section, key, def, what);

            // The section and key strings are what the file stores, so renaming one makes that
            // entry start again from its default; the order of these calls does not affect lookup.
            _showPackManagerKey = Key("ShowPackManager", KeyCode.F2, "Opens or closes the pack manager.");
            _devHubDashboardKey = Key("DevHubDashboard", KeyCode.F3, "Opens or closes the dev hub on its Dashboard tab.");
            _devHubGraphicsKey = Key("DevHubGraphics", KeyCode.F4, "Opens or closes the dev hub on its Graphics tab.");
            _devHubTextKey = Key("DevHubText", KeyCode.F5, "Opens or closes the dev hub on its Text tab.");
            _devHubVideoKey = Key("DevHubVideo", KeyCode.F6, "Opens or closes the dev hub on its Video tab.");
            _devHubAudioKey = Key("DevHubAudio", KeyCode.F7, "Opens or closes the dev hub on its Audio tab.");
            _devHubPerformanceKey = Key("DevHubPerformance", KeyCode.F8, "Opens or closes the dev hub on its Utilities tab.");
            _showSettingsKey = Key("ShowSettings", KeyCode.F1, "Opens or closes the settings window.");
            _worldPickKey = Key("WorldPick", KeyCode.F9, "Click an object in the world to open it in the Graphics tab.");
            _animPauseKey = Key("AnimationControllerPauseKey", KeyCode.Keypad5, "Pauses the selected animation, or plays it again.");
            _animFreezeKey = Key("AnimationControllerFreezeKey", KeyCode.Keypad0, "Holds the selected animation's object in place, or lets it go.");
            _animPrevFrameKey = Key("AnimationControllerPrevFrameKey", KeyCode.Keypad4, "One frame back in the selected animation.");
            _animNextFrameKey = Key("AnimationControllerNextFrameKey", KeyCode.Keypad6, "One frame on in the selected animation.");
            // A default of KeyCode.None leaves this action without a key until the user sets one.
            _animLoopKey = Key("AnimationControllerLoopKey", KeyCode.None, "Loops the selected clip at 12 fps, or stops the loop. No key by default.");
            _fullDumpKey = Key("FullDumpKey", KeyCode.F10, "Hold it for 1.5 seconds to start the full dump.");
            _fullDumpCancelKey = Key("FullDumpCancelKey", KeyCode.F11, "Hold it for about a second to stop a running full dump.");
            // The chord entries call file.Bind directly because the Key helper only builds KeyCode
            // entries.
            _cameraControlKey = file.Bind("Experimental", "CameraControlKey", new KeyChord(KeyCode.C, true, false, false), "The camera on or off.");
            _cameraReleaseKey = Key("CameraReleaseKey", KeyCode.Tab, "While the camera is on: your movement keys move the camera, or the keyboard is the game's again.", "Experimental");
            _cameraHideKey = file.Bind("Experimental", "CameraHideKey", new KeyChord(KeyCode.H, true, false, false), "Takes Stitchwork's interface out of the picture.");
            _cameraFastKey = Key("CameraFastKey", KeyCode.LeftShift, "Under camera control: hold it to move the camera faster.", "Experimental");
            _cameraResetKey = Key("CameraResetKey", KeyCode.Backspace, "Under camera control: the view goes back to its normal size.", "Experimental");
            _cameraDepthLessKey = Key("CameraDepthLessKey", KeyCode.Minus, "During a camera use: hold it for less depth.", "Experimental");
            _cameraDepthMoreKey = Key("CameraDepthMoreKey", KeyCode.Equals, "During a camera use: hold it for more depth.", "Experimental");

            // The text is stored as written, with "auto" as the default; nothing here checks that
            // it names a language.
            _uiLanguage = file.Bind("GUI", "UILanguage", "auto", "The language of Stitchwork's interface: a language code, or auto for the game's.");
            _pullTabs = file.Bind("GUI", "PullTabs", true, "Pull tabs at the screen's edge open the windows.");
            _creatorTabs = file.Bind("GUI", "CreatorTabs", false, "Shows the creator tools.");
            _reducedMotion = file.Bind("GUI", "ReducedMotion", false, "Panels appear without animation.");
            _showStatusOverlay = file.Bind("GUI", "ShowStatusOverlay", true, "Shows the status badge.");
            _giveWayToUnityExplorer = file.Bind("GUI", "GiveWayToUnityExplorer", true, "Stitchwork's windows step aside while UnityExplorer's menu is shown.");
            _statusBadgeAutoHide = file.Bind("GUI", "StatusBadgeAutoHide", false, "The status badge hides itself after a while.");
            // A range needs the ConfigDescription overload of Bind; BepInEx clamps any value set
            // on this entry into 0.2 to 1, so a stored 0.1 reads back as 0.2.
            _panelOpacityFocused = file.Bind("GUI", "PanelOpacityFocused", 0.96f, new ConfigDescription("A panel's opacity while the pointer is on it.", new AcceptableValueRange<float>(0.2f, 1f)));
            _panelOpacityUnfocused = file.Bind("GUI", "PanelOpacityUnfocused", 0.85f, new ConfigDescription("A panel's opacity while the pointer is elsewhere.", new AcceptableValueRange<float>(0.2f, 1f)));
            // Ranged 0 to 1 with a default halfway, at 0.5.
            _panelGlass = file.Bind("GUI", "PanelGlass", 0.5f, new ConfigDescription("How much a panel blurs what lies behind it.", new AcceptableValueRange<float>(0f, 1f)));
            // Defaults to Unset, which stays until something assigns Role.
            _role = file.Bind("GUI", "Role", Persona.Unset, "Player or creator, as chosen on the dashboard.");
            // One raw string; this class does no splitting or joining on ';', and DevHubPanels
            // returns and takes it whole.
            _devHubPanels = file.Bind("GUI", "DevHubPanels", "", "The dev hub's open panels, separated by ';'.");
            // CanvasPMX and CanvasPMY are separate floats with no range, both defaulting to 0.
            _canvasPMX = file.Bind("GUI", "CanvasPMX", 0f, "Where the pack manager was left, across (0: its home place).");
            _canvasPMY = file.Bind("GUI", "CanvasPMY", 0f, "Where the pack manager was left, down (0: its home place).");
            _packManagerCloseAfterApply = file.Bind("GUI", "PackManagerCloseAfterApply", false, "The pack manager closes once its changes are applied.");
            _previewBackdropWhite = file.Bind("GUI", "PreviewBackdropWhite", false, "Previews stand on a white backdrop instead of a black one.");
            // Ranged 0 to 1 with a default of fully opaque.
            _previewBackdropOpacity = file.Bind("GUI", "PreviewBackdropOpacity", 1f, new ConfigDescription("The preview backdrop's opacity.", new AcceptableValueRange<float>(0f, 1f)));

            _globalPacksPath = file.Bind("Packs", "GlobalPacksPath", "", "A folder of packs shared by every game install; empty for none.");
            // The two pack paths are bound into public properties instead of private fields, and
            // both default to the empty string.
            TargetPackPathEntry = file.Bind("Packs", "TargetPackPath", "", "The pack that new sprites, sounds and text are written to.");
            TextPackPathEntry = file.Bind("Packs", "TextPackPath", "", "The pack that the text editor writes to.");
            _targetPackSkipped = file.Bind("Packs", "TargetPackSkipped", false, "The target pack was skipped when it was offered.");
            _applyReloadsScene = file.Bind("Packs", "ApplyReloadsScene", false, "An apply reloads the scene.");
            _convertOnlyChanged = file.Bind("Packs", "ConvertOnlyChanged", true, "A conversion writes only the files that changed.");
            _slicedSpriteReload = file.Bind("Packs", "SlicedSpriteReload", true, "Sprite reloads are spread over frames.");
            // Ranged 4 to 60 with a default of 8, so a setting of 100 is stored as 60 and a
            // setting of 1 as 4.
            _slicedReloadBudgetMs = file.Bind("Packs", "SlicedReloadBudgetMs", 8, new ConfigDescription("Milliseconds a frame may spend on a sliced reload.", new AcceptableValueRange<int>(4, 60)));
            _roomWaitsForReloads = file.Bind("Packs", "RoomWaitsForReloads", false, "A room waits for pending reloads before it shows.");
            _dumpSprites = file.Bind("Packs", "DumpSprites", false, "Writes the game's sprites to the Dumps folder as they load.");

            _cleanSpriteEdges = file.Bind("Rendering", "CleanSpriteEdges", true, "Cleans the edge pixels of replaced sprites.");
            _seeThroughForeground = file.Bind("Rendering", "SeeThroughForeground", false, "A window in the foreground around the hero.");
            // The see-through floats have no range, so SeeThroughCut, SeeThroughRadius,
            // SeeThroughFeather and SeeThroughStrength pass any number from the file through
            // unchanged.
            _seeThroughCut = file.Bind("Rendering", "SeeThroughCut", 1f, "How far in front of the hero the foreground is cut.");
            _seeThroughRadius = file.Bind("Rendering", "SeeThroughRadius", 4f, "The see-through window's radius.");
            _seeThroughFeather = file.Bind("Rendering", "SeeThroughFeather", 1.5f, "The see-through window's soft edge.");
            _seeThroughStrength = file.Bind("Rendering", "SeeThroughStrength", 0.8f, "How clear the see-through window is.");
            _seeThroughDarkOnly = file.Bind("Rendering", "SeeThroughDarkOnly", false, "Only dark foreground pixels are cleared.");
            _seeThroughGroundMask = file.Bind("Rendering", "SeeThroughGroundMask", true, "The ground is kept out of the window.");
            _enableApplique = file.Bind("Rendering", "EnableApplique", true, "Applies appliques from the packs.");

            _fontFallbackEnabled = file.Bind("Fonts", "FontFallbackEnabled", true, "Characters the game's fonts lack are drawn from fallback fonts.");
            _fontReplaceEnabled = file.Bind("Fonts", "FontReplaceEnabled", true, "Fonts in the packs replace the game's.");
            _fontFallbackScale = file.Bind("Fonts", "FontFallbackScale", 1f, "The fallback glyphs' scale.");
            // Ranged 24 to 128, so a value of 200 in the file reads back as 128.
            _fontFallbackPointSize = file.Bind("Fonts", "FontFallbackPointSize", 64, new ConfigDescription("The size the fallback glyphs are baked at.", new AcceptableValueRange<int>(24, 128)));
            _fontFallbackBitmapMode = file.Bind("Fonts", "FontFallbackBitmapMode", false, "Fallback glyphs are baked as bitmaps instead of distance fields.");

            _videoSkipFrameOnDrop = file.Bind("Video", "VideoSkipFrameOnDrop", true, "A late video frame is skipped.");
            _videoSkipColorGrading = file.Bind("Video", "VideoSkipColorGrading", true, "Replaced videos skip the game's colour grading.");
            _videoAudioDirect = file.Bind("Video", "VideoAudioDirect", false, "A replaced video's sound plays directly.");

            _verboseLogging = file.Bind("Logging", "VerboseLogging", false, "Writes detail lines to the log.");
            _textLogDuration = file.Bind("Logging", "TextLogDuration", 6f, "Seconds a text log line stays on screen.");
            // Ranged 5 to 50 like the audio cap below, so a value of 3 reads back as 5.
            _textLogMaxVisible = file.Bind("Logging", "TextLogMaxVisible", 12, new ConfigDescription("Text log lines shown at once.", new AcceptableValueRange<int>(5, 50)));
            _audioLogMaxVisible = file.Bind("Logging", "AudioLogMaxVisible", 12, new ConfigDescription("Audio log lines shown at once.", new AcceptableValueRange<int>(5, 50)));
            _logAudioDuration = file.Bind("Logging", "LogAudioDuration", 6f, "Seconds an audio log line stays on screen.");
            _hideModdedAudioInLog = file.Bind("Logging", "HideModdedAudioInLog", false, "The audio log leaves out sounds that a pack replaced.");
            _dialogueFormatTags = file.Bind("Logging", "DialogueFormatTags", true, "Formatting tags in dialogue are shown as tags.");

            _workingRootPath = file.Bind("Paths", "WorkingRootPath", "", "Stitchwork's working folder; empty for the default beside the game.");
            _workingFolderConfirmed = file.Bind("Paths", "WorkingFolderConfirmed", false, "The working folder was confirmed on the dashboard.");
            _workingFolderFallbackKept = file.Bind("Paths", "WorkingFolderFallbackKept", false, "The install-folder fallback was kept on purpose.");

            // Zero is the default for both of these; with no range, the value in the file reaches
            // IncrementalGCTimeSliceMs and HeapReserveMB unchanged.
            _incrementalGCTimeSliceMs = file.Bind("Performance", "IncrementalGCTimeSliceMs", 0, "The incremental GC's time slice in ms; 0 leaves the game's.");
            _heapReserveMB = file.Bind("Performance", "HeapReserveMB", 0, "Heap reserved at launch, in MB; 0 for none.");
            _autoEnableIncrementalGC = file.Bind("Performance", "AutoEnableIncrementalGC", false, "Keeps boot.config's incremental GC line in place.");
            // No range is set, so the percentage is stored exactly as written, with 85 as the
            // default.
            _vramWarnPercent = file.Bind("Performance", "VramWarnPercent", 85, "Warns when video memory use passes this percentage.");
            // A float count of seconds with no range, defaulting to 30.
            _uninitCheckCacheRefreshSeconds = file.Bind("Performance", "UninitCheckCacheRefreshSeconds", 30f, "Seconds between refreshes of the uninitialised-object check's cache.");
            _disableUninitCheck = file.Bind("Performance", "DisableUninitCheck", false, "Turns the uninitialised-object check off.");

            // ApplyProgress shares the Experimental section with the camera keys and camera
            // speeds.
            _applyProgress = file.Bind("Experimental", "ApplyProgress", ApplyProgressStyle.Plate, "How a pack apply shows its progress.");
            _teleportToCursor = file.Bind("Experimental", "TeleportToCursor", false, "A click under camera control moves the hero there.");
            _cameraPanSpeed = file.Bind("Experimental", "CameraPanSpeed", 1f, "The camera's speed under camera control.");
            _cameraFastSpeed = file.Bind("Experimental", "CameraFastSpeed", 3f, "The camera's speed while the faster key is held.");
            // Only a flag is stored here; CameraPanSpeed and CameraFastSpeed stay two separate
            // floats whichever way it is set.
            _cameraFastOwnSpeed = file.Bind("Experimental", "CameraFastOwnSpeed", false, "The faster key uses CameraFastSpeed instead of twice the pan speed.");

            // The default is April1, the middle of the three modes.
            _rosaryToll = file.Bind("Fun", "RosaryToll", RosaryTollMode.April1, "The rosary toll on an image's Edit: off, on April 1, or always.");

            _creatorName = file.Bind("Creator", "CreatorName", "", "The name written into new packs.");
            _externalImageEditor = file.Bind("Creator", "ExternalImageEditor", "", "The program that opens images for editing; empty for the system's.");
            _imageEditorConfirmed = file.Bind("Creator", "ImageEditorConfirmed", false, "The image editor was confirmed.");
            _canvasRoom = file.Bind("Creator", "CanvasRoom", 0.5f, "Room around the art on each side of an extracted animation canvas, as a share of its size.");
            _canvasMirror = file.Bind("Creator", "CanvasMirror", false, "Extracted animation canvases are mirrored.");
            // Kept as text and turned into a colour by GifMatteColor; the default "#000000" gives
            // the same opaque black as text that fails to parse.
            _gifMatteColor = file.Bind("Creator", "GifMatteColor", "#000000", "The colour that GIF exports are flattened onto.");
            // Ranged 1 to 255, so a threshold of 0 in the file reads back as 1.
            _animCompileAlphaThreshold = file.Bind("Creator", "AnimCompileAlphaThreshold", 16, new ConfigDescription("Pixels fainter than this alpha count as empty when a canvas is compiled.", new AcceptableValueRange<int>(1, 255)));

            // Bound last, in the Debug section, which holds only this entry.
            _devMode = file.Bind("Debug", "DevMode", false, "Shows the developer tools.");
        }

        /// <summary>
        /// The keybind properties are get-only: each read returns the entry's current value, and
        /// the only ways to change a key are the file or the entries themselves.
        /// </summary>
        public KeyCode ShowSettingsKey => _showSettingsKey.Value;
        public KeyCode ShowPackManagerKey => _showPackManagerKey.Value;
        public KeyCode WorldPickKey => _worldPickKey.Value;
        public KeyCode DevHubDashboardKey => _devHubDashboardKey.Value;
        public KeyCode DevHubGraphicsKey => _devHubGraphicsKey.Value;
        public KeyCode DevHubTextKey => _devHubTextKey.Value;
        public KeyCode DevHubVideoKey => _devHubVideoKey.Value;
        public KeyCode DevHubAudioKey => _devHubAudioKey.Value;
        public KeyCode DevHubPerformanceKey => _devHubPerformanceKey.Value;
        public KeyCode AnimationControllerPauseKey => _animPauseKey.Value;
        public KeyCode AnimationControllerFreezeKey => _animFreezeKey.Value;
        public KeyCode AnimationControllerPrevFrameKey => _animPrevFrameKey.Value;
        public KeyCode AnimationControllerNextFrameKey => _animNextFrameKey.Value;
        public KeyCode AnimationControllerLoopKey => _animLoopKey.Value;
        public KeyCode FullDumpKey => _fullDumpKey.Value;
        public KeyCode FullDumpCancelKey => _fullDumpCancelKey.Value;
        /// <summary>
        /// Returns the chord as the registered converter parsed it from the file, or the default
        /// chord built in the constructor.
        /// </summary>
        public KeyChord CameraControlKey => _cameraControlKey.Value;
        public KeyCode CameraReleaseKey => _cameraReleaseKey.Value;
        public KeyChord CameraHideKey => _cameraHideKey.Value;
        public KeyCode CameraFastKey => _cameraFastKey.Value;
        public KeyCode CameraResetKey => _cameraResetKey.Value;
        public KeyCode CameraDepthLessKey => _cameraDepthLessKey.Value;
        public KeyCode CameraDepthMoreKey => _cameraDepthMoreKey.Value;

        /// <summary>
        /// Each read/write property forwards to its entry; in BepInEx, setting ConfigEntry.Value
        /// clamps a ranged value, ignores a value equal to the current one, and otherwise raises
        /// SettingChanged and, while the file's SaveOnConfigSet is on, saves the file.
        /// </summary>
        public string UILanguage { get => _uiLanguage.Value; set => _uiLanguage.Value = value; }
        public bool PullTabs { get => _pullTabs.Value; set => _pullTabs.Value = value; }
        public bool CreatorTabs { get => _creatorTabs.Value; set => _creatorTabs.Value = value; }
        public bool ReducedMotion { get => _reducedMotion.Value; set => _reducedMotion.Value = value; }
        public bool ShowStatusOverlay { get => _showStatusOverlay.Value; set => _showStatusOverlay.Value = value; }
        public bool GiveWayToUnityExplorer { get => _giveWayToUnityExplorer.Value; set => _giveWayToUnityExplorer.Value = value; }
        public bool StatusBadgeAutoHide { get => _statusBadgeAutoHide.Value; set => _statusBadgeAutoHide.Value = value; }
        /// <summary>
        /// Setting 0.1 here stores 0.2, because the entry clamps into its range;
        /// PanelOpacityUnfocused behaves the same way.
        /// </summary>
        public float PanelOpacityFocused { get => _panelOpacityFocused.Value; set => _panelOpacityFocused.Value = value; }
        public float PanelOpacityUnfocused { get => _panelOpacityUnfocused.Value; set => _panelOpacityUnfocused.Value = value; }
        public float PanelGlass { get => _panelGlass.Value; set => _panelGlass.Value = value; }
        public Persona Role { get => _role.Value; set => _role.Value = value; }
        /// <summary>
        /// Returns and takes the whole ';'-separated string.
        /// </summary>
        public string DevHubPanels { get => _devHubPanels.Value; set => _devHubPanels.Value = value; }
        public float CanvasPMX { get => _canvasPMX.Value; set => _canvasPMX.Value = value; }
        public float CanvasPMY { get => _canvasPMY.Value; set => _canvasPMY.Value = value; }
        public bool PackManagerCloseAfterApply { get => _packManagerCloseAfterApply.Value; set => _packManagerCloseAfterApply.Value = value; }
        public bool PreviewBackdropWhite { get => _previewBackdropWhite.Value; set => _previewBackdropWhite.Value = value; }
        public float PreviewBackdropOpacity { get => _previewBackdropOpacity.Value; set => _previewBackdropOpacity.Value = value; }

        public string GlobalPacksPath { get => _globalPacksPath.Value; set => _globalPacksPath.Value = value; }
        /// <summary>
        /// Reads and writes the same entry that TargetPackPathEntry exposes, so the property and
        /// TargetPackPathEntry.Value always agree.
        /// </summary>
        public string TargetPackPath { get => TargetPackPathEntry.Value; set => TargetPackPathEntry.Value = value; }
        public bool TargetPackSkipped { get => _targetPackSkipped.Value; set => _targetPackSkipped.Value = value; }
        public bool ApplyReloadsScene { get => _applyReloadsScene.Value; set => _applyReloadsScene.Value = value; }
        public bool ConvertOnlyChanged { get => _convertOnlyChanged.Value; set => _convertOnlyChanged.Value = value; }
        public bool SlicedSpriteReload { get => _slicedSpriteReload.Value; set => _slicedSpriteReload.Value = value; }
        /// <summary>
        /// Setting 100 here stores 60, the upper end of the entry's range.
        /// </summary>
        public int SlicedReloadBudgetMs { get => _slicedReloadBudgetMs.Value; set => _slicedReloadBudgetMs.Value = value; }
        public bool RoomWaitsForReloads { get => _roomWaitsForReloads.Value; set => _roomWaitsForReloads.Value = value; }
        public bool DumpSprites { get => _dumpSprites.Value; set => _dumpSprites.Value = value; }

        public bool CleanSpriteEdges { get => _cleanSpriteEdges.Value; set => _cleanSpriteEdges.Value = value; }
        public bool SeeThroughForeground { get => _seeThroughForeground.Value; set => _seeThroughForeground.Value = value; }
        /// <summary>
        /// Like the other see-through floats, a setter stores its value without clamping.
        /// </summary>
        public float SeeThroughCut { get => _seeThroughCut.Value; set => _seeThroughCut.Value = value; }
        public float SeeThroughRadius { get => _seeThroughRadius.Value; set => _seeThroughRadius.Value = value; }
        public float SeeThroughFeather { get => _seeThroughFeather.Value; set => _seeThroughFeather.Value = value; }
        public float SeeThroughStrength { get => _seeThroughStrength.Value; set => _seeThroughStrength.Value = value; }
        public bool SeeThroughDarkOnly { get => _seeThroughDarkOnly.Value; set => _seeThroughDarkOnly.Value = value; }
        public bool SeeThroughGroundMask { get => _seeThroughGroundMask.Value; set => _seeThroughGroundMask.Value = value; }
        public bool EnableApplique { get => _enableApplique.Value; set => _enableApplique.Value = value; }

        public bool FontFallbackEnabled { get => _fontFallbackEnabled.Value; set => _fontFallbackEnabled.Value = value; }
        public bool FontReplaceEnabled { get => _fontReplaceEnabled.Value; set => _fontReplaceEnabled.Value = value; }
        public float FontFallbackScale { get => _fontFallbackScale.Value; set => _fontFallbackScale.Value = value; }
        /// <summary>
        /// Clamped to 24 to 128 on set.
        /// </summary>
        public int FontFallbackPointSize { get => _fontFallbackPointSize.Value; set => _fontFallbackPointSize.Value = value; }
        public bool FontFallbackBitmapMode { get => _fontFallbackBitmapMode.Value; set => _fontFallbackBitmapMode.Value = value; }

        public bool VideoSkipFrameOnDrop { get => _videoSkipFrameOnDrop.Value; set => _videoSkipFrameOnDrop.Value = value; }
        public bool VideoSkipColorGrading { get => _videoSkipColorGrading.Value; set => _videoSkipColorGrading.Value = value; }
        public bool VideoAudioDirect { get => _videoAudioDirect.Value; set => _videoAudioDirect.Value = value; }

        public bool VerboseLogging { get => _verboseLogging.Value; set => _verboseLogging.Value = value; }
        public float TextLogDuration { get => _textLogDuration.Value; set => _textLogDuration.Value = value; }
        /// <summary>
        /// Both log line caps clamp to 5 to 50 on set.
        /// </summary>
        public int TextLogMaxVisible { get => _textLogMaxVisible.Value; set => _textLogMaxVisible.Value = value; }
        public int AudioLogMaxVisible { get => _audioLogMaxVisible.Value; set => _audioLogMaxVisible.Value = value; }
        public float LogAudioDuration { get => _logAudioDuration.Value; set => _logAudioDuration.Value = value; }
        public bool HideModdedAudioInLog { get => _hideModdedAudioInLog.Value; set => _hideModdedAudioInLog.Value = value; }
        public bool DialogueFormatTags { get => _dialogueFormatTags.Value; set => _dialogueFormatTags.Value = value; }

        public string WorkingRootPath { get => _workingRootPath.Value; set => _workingRootPath.Value = value; }
        public bool WorkingFolderConfirmed { get => _workingFolderConfirmed.Value; set => _workingFolderConfirmed.Value = value; }
        public bool WorkingFolderFallbackKept { get => _workingFolderFallbackKept.Value; set => _workingFolderFallbackKept.Value = value; }

        /// <summary>
        /// Unranged ints; whatever a setter passes is stored and saved as given.
        /// </summary>
        public int IncrementalGCTimeSliceMs { get => _incrementalGCTimeSliceMs.Value; set => _incrementalGCTimeSliceMs.Value = value; }
        public int HeapReserveMB { get => _heapReserveMB.Value; set => _heapReserveMB.Value = value; }
        public bool AutoEnableIncrementalGC { get => _autoEnableIncrementalGC.Value; set => _autoEnableIncrementalGC.Value = value; }
        public int VramWarnPercent { get => _vramWarnPercent.Value; set => _vramWarnPercent.Value = value; }
        public float UninitCheckCacheRefreshSeconds { get => _uninitCheckCacheRefreshSeconds.Value; set => _uninitCheckCacheRefreshSeconds.Value = value; }
        public bool DisableUninitCheck { get => _disableUninitCheck.Value; set => _disableUninitCheck.Value = value; }

        /// <summary>
        /// Setting a different style raises the entry's SettingChanged, just as the other setters
        /// do.
        /// </summary>
        public ApplyProgressStyle ApplyProgress { get => _applyProgress.Value; set => _applyProgress.Value = value; }
        public bool TeleportToCursor { get => _teleportToCursor.Value; set => _teleportToCursor.Value = value; }
        public float CameraPanSpeed { get => _cameraPanSpeed.Value; set => _cameraPanSpeed.Value = value; }
        public float CameraFastSpeed { get => _cameraFastSpeed.Value; set => _cameraFastSpeed.Value = value; }
        public bool CameraFastOwnSpeed { get => _cameraFastOwnSpeed.Value; set => _cameraFastOwnSpeed.Value = value; }

        /// <summary>
        /// Stored by name, so the file shows the mode as Off, April1 or Always.
        /// </summary>
        public RosaryTollMode RosaryToll { get => _rosaryToll.Value; set => _rosaryToll.Value = value; }

        public string CreatorName { get => _creatorName.Value; set => _creatorName.Value = value; }
        public string ExternalImageEditor { get => _externalImageEditor.Value; set => _externalImageEditor.Value = value; }
        public bool ImageEditorConfirmed { get => _imageEditorConfirmed.Value; set => _imageEditorConfirmed.Value = value; }
        public float CanvasRoom { get => _canvasRoom.Value; set => _canvasRoom.Value = value; }
        public bool CanvasMirror { get => _canvasMirror.Value; set => _canvasMirror.Value = value; }
        /// <summary>
        /// Clamped to 1 to 255 on set.
        /// </summary>
        public int AnimCompileAlphaThreshold { get => _animCompileAlphaThreshold.Value; set => _animCompileAlphaThreshold.Value = value; }

        /// <summary>The matte as a colour; text that is not "#RRGGBB" reads as black.</summary>
        public Color32 GifMatteColor
        {
            // Parses on every read, so a change to the entry's text shows on the next read, with
            // nothing cached.
            get
            {
                // Null reads as empty; Trim removes surrounding whitespace and TrimStart removes
                // every leading '#', so " #1A2B3C " and "##1A2B3C" both leave "1A2B3C".
                var s = (_gifMatteColor.Value ?? "").Trim().TrimStart('#');
                // Exactly six characters must parse as hex, and each channel is then cut from rgb
                // by shifting and casting to byte. For "FF8000", rgb is 0xFF8000: rgb >> 16 gives
                // 0xFF (255), (byte)(rgb >> 8) keeps 0x80 (128) of 0xFF80, and (byte)rgb gives 0.
                // Three-digit forms such as "FFF", eight-digit forms with alpha and non-hex text
                // all fall to black, and alpha is 255 in every case.
                return s.Length == 6 && int.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out int rgb)
                    ? new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255)
                    : new Color32(0, 0, 0, 255);
            }
        }

        /// <summary>
        /// A read/write property like the others, even though its entry is the only one in the
        /// Debug section.
        /// </summary>
        public bool DevMode { get => _devMode.Value; set => _devMode.Value = value; }
    }
}
