/*
 * Hides chosen groups of the game's on-screen effects while clear view is on, and puts back only
 * what it switched off itself. Toggle and ToggleEffect flip a switch and then call Apply. Apply
 * compares each group's wanted state (Live and chosen) with the state it last set in _hidden, and
 * calls SetHidden only for groups that differ. SetHidden sends each group to an off or on method.
 * An off method records what it switches off as flags, renderer lists, saved mask settings or
 * component references, and the matching on method restores only those records, skips destroyed
 * renderers and clears them. Blur also uses the BlurPlanesChanged event and Hold to keep its parts
 * off.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Stitchwork.GUI.Kit;
using Stitchwork.GUI.Pillars;
using Stitchwork.Util;
using TeamCherry.Localization;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Stitchwork.GUI
{
    /// <summary>
    /// Hides whole effect groups of the game's visual effects while clear view is on.
    /// Each group records what this module itself switched off, so only that is put
    /// back when the group is shown again, never an effect the game had switched off
    /// on its own.
    /// </summary>
    ///
    /// <seealso cref="GraphicsPillar"/>
    /// <seealso cref="CameraTracker"/>
    internal static class ClearView
    {
        /// <summary>
        /// The clear view switch. Which effect groups it hides is
        /// <see cref="_chosen"/>, and a group is only hidden while both are on.
        /// </summary>
        ///
        /// <seealso cref="Live"/>
        private static bool _on;

        /// <summary>
        /// This module has hidden the hero's vignette. Only its own off state is put
        /// back, never a state the game put there itself.
        /// </summary>
        private static bool _vignetteOurs;

        /// <summary>
        /// This module has hidden the game's own HUD panel through its HUD slide-out,
        /// and only that is put back, never a HUD the game itself had switched off.
        /// </summary>
        private static bool _hudOurs;

        /// <summary>
        /// This module has hidden the game's masks. The renderers this module has
        /// switched off are in <see cref="_maskRenderers"/>.
        /// </summary>
        private static bool _masksOurs;

        /// <summary>
        /// The game's own UseTestingAlphaInPlayMode and EditorTestingAlpha, what they
        /// were before this module pulled the mask alpha back to zero.
        /// </summary>
        private static bool _maskUseBefore;

        /// <summary>
        /// Read back into EditorTestingAlpha by SilksongMasksOn; like _maskUseBefore it only means
        /// something while _masksOurs holds.
        /// </summary>
        private static float _maskAlphaBefore;

        /// <summary>The name of the border object below the hero's vignette.</summary>
        private const string VignetteBorder = "Darkness Border";

        /// <summary>The name of the room's own vignette object.</summary>
        private const string RoomVignette = "Abyss_hero_follow_darkener";

        /// <summary>The shader the room's weather planes are drawn with.</summary>
        private const string WeatherShader = "Custom/Tiled Scrolling Fog";

        /// <summary>
        /// This module has switched the game's blurred background off. Only that is
        /// put back, never a blur the game had switched off itself.
        /// </summary>
        private static bool _blurOurs;

        /// <summary>
        /// This module has switched the game's own camera screen blur off, the
        /// CameraBlurPlane. Only that is put back, never a blur the game had switched
        /// off itself.
        /// </summary>
        private static bool _screenBlurOurs;

        /// <summary>
        /// The game's blurred background, only while <see cref="_blurOurs"/> holds, so
        /// the blur planes can be kept hidden while it is off.
        /// </summary>
        private static UnityEngine.Behaviour _blurOff;

        /// <summary>
        /// The game's camera screen blur, only while <see cref="_screenBlurOurs"/>
        /// holds, so <see cref="Hold"/> can keep it off.
        /// </summary>
        private static UnityEngine.Behaviour _screenBlurOff;

        /// <summary>Which effect groups are hidden, one per <see cref="ClearEffect"/>.</summary>
        ///
        /// <seealso cref="Apply"/>
        private static readonly bool[] _chosen = { true, true, true, false, true };

        /// <summary>The same length as <see cref="_chosen"/>, what each group is now.</summary>
        private static readonly bool[] _hidden = new bool[5];

        /// <summary>
        /// The renderers this module has switched off while the masks group is hidden.
        /// </summary>
        private static readonly List<Renderer> _maskRenderers = new List<Renderer>();

        /// <summary>
        /// The renderers below the hero vignette's border object this module has
        /// switched off.
        /// </summary>
        private static readonly List<Renderer> _vignetteBorder = new List<Renderer>();

        /// <summary>The renderers of the room's own vignette this module has switched off.</summary>
        private static readonly List<Renderer> _roomVignette = new List<Renderer>();

        /// <summary>The room's weather planes this module has switched off.</summary>
        private static readonly List<Renderer> _weather = new List<Renderer>();


        /// <summary>Clear view is on, whatever is chosen behind it right now.</summary>
        internal static bool On => _on;

        /// <summary>Clear view is on and a camera is in use.</summary>
        ///
        /// <seealso cref="CameraTracker.InUse"/>
        internal static bool Live => _on && CameraTracker.InUse;

        /// <summary>The group is not hidden right now.</summary>
        ///
        /// <param name="effect">Which group.</param>
        internal static bool Shown(ClearEffect effect)
        {
            // Reads the state Apply last set, not _chosen, so a chosen group still reads as shown
            // while clear view is off or no camera is in use.
            return !_hidden[(int)effect];
        }

        /// <summary>
        /// Switches clear view on or off.
        /// </summary>
        internal static void Toggle()
        {
            // Without a camera in use there is nothing to hide.
            if (!CameraTracker.InUse) return;

            // The switch flips first, so Apply reads the new value through Live and either hides
            // every chosen group or shows every hidden one.
            _on = !_on;
            Plugin.Logger.LogInfo($"[ClearView] Clear view {(_on ? "on" : "off")}.");
            Apply();
        }

        /// <summary>
        /// Chooses or leaves whether one group is hidden while clear view is on. Before
        /// clear view is on, or with no camera in use, this does nothing.
        /// </summary>
        ///
        /// <param name="effect">Which group.</param>
        internal static void ToggleEffect(ClearEffect effect)
        {
            // Live covers both the switch and the camera, so the choices can only change while
            // they can take effect right away.
            if (!Live) return;

            int i = (int)effect;
            // Flipping the choice alone changes nothing on screen; Apply then hides or shows just
            // this one group, because every other group already matches.
            _chosen[i] = !_chosen[i];

            Plugin.Logger.LogInfo($"[ClearView] {effect}: " +
                $"{(_chosen[i] ? "hidden with clear view" : "stays on the screen")}.");
            Apply();
        }

        /// <summary>
        /// Brings every group to where <see cref="_chosen"/> is and clear view is, and
        /// only over groups that are not there already, so nothing happens twice or with
        /// nothing left to change.
        /// </summary>
        internal static void Apply()
        {
            // Live is read once, so every group in this pass is judged against the same camera and
            // switch state.
            bool live = Live;

            for (int i = 0; i < _hidden.Length; i++)
            {
                // A group is wanted hidden only while clear view is live and the group is chosen.
                // For example, with clear view off every h is false, so each group still marked
                // hidden is shown and nothing else is touched.
                bool h = live && _chosen[i];
                // Skipping groups that already match keeps an off method from running twice in a
                // row, which would overwrite its saved records (such as the mask settings) with
                // this module's own values.
                if (h == _hidden[i]) continue;

                // The state is stored before the call, so a group whose change throws still counts
                // as at its new state and is only tried again once its wanted state flips back.
                _hidden[i] = h;
                try
                {
                    // Each group has its own try, so one group that throws does not stop the
                    // groups after it.
                    SetHidden((ClearEffect)i, h);
                }
                catch (Exception e)
                {
                    Plugin.Logger.LogError(
                        $"[ClearView] {(ClearEffect)i}: {(h ? "hide" : "show")} failed. {e}");
                }
            }
        }

        private static void SetHidden(ClearEffect effect, bool hide)
        {
            // Hollow Knight is left untouched.
            if (GameBridge.IsHK1)
            {
                // Apply has already updated _hidden, so on Hollow Knight the groups read as hidden
                // or shown while nothing on screen changes.
                return;
            }

            switch (effect)
            {
                case ClearEffect.Vignette:
                    SilksongVignette(hide);
                    break;
                case ClearEffect.Hud:
                    SilksongHud(hide);
                    break;
                case ClearEffect.Masks:
                    // Masks have separate off and on methods because showing must restore the
                    // saved mask settings, not just re-enable renderers.
                    if (hide) SilksongMasksOff(); else SilksongMasksOn();
                    break;
                case ClearEffect.Blur:
                    // Hiding takes the blurred background off before the screen blur,
                    // showing puts the screen blur back first.
                    if (hide)
                    {
                        // SilksongBlurOff switches the background blur off and then the screen
                        // blur.
                        SilksongBlurOff();
                    }
                    else
                    {
                        // The screen blur comes back before the background blur, the reverse of
                        // the order they were switched off in.
                        SilksongScreenBlurOn();
                        SilksongBackgroundBlurOn();
                    }
                    break;
                case ClearEffect.Weather:
                    // Weather is found again by shader on every hide, so each hide catches the
                    // planes of the rooms loaded at that moment.
                    if (hide) WeatherOff(); else WeatherOn();
                    break;
            }
        }

        /// <summary>
        /// Keeps the camera screen blur off while this module holds it off, switching it
        /// off again whenever something has switched it back on.
        /// </summary>
        internal static void Hold()
        {
            // Nothing is held unless this module switched the screen blur off itself, so a blur
            // the game switched off is never touched here.
            if (!_screenBlurOurs) return;

            var bo = _screenBlurOff;
            // The null check also covers a component Unity has destroyed, which compares equal to
            // null.
            if (bo != null && bo.enabled) bo.enabled = false;
        }

        /// <summary>Writes a line to the log, tagged with this module's prefix.</summary>
        /// <param name="text">The line, without the prefix.</param>
        private static void Log(string text)
        {
            // Every message from this module goes through here so its log lines share one tag.
            Plugin.Logger.LogInfo($"[ClearView] {text}");
        }


        // Silksong.

        /// <summary>
        /// The hero's vignette with its <c>Darkness Border</c> object, and the room's
        /// own vignette.
        /// </summary>
        ///
        /// <param name="hide"><c>true</c> to hide, <c>false</c> to show.</param>
        private static void SilksongVignette(bool hide)
        {
            // The room's own vignette leaves after the hero's and comes back before it.
            if (hide)
            {
                // The hero's vignette goes before the room's own vignette, and SilksongVignette
                // reverses that order when showing.
                SilksongHeroVignetteOff();
                RoomVignetteOff();
            }
            else
            {
                RoomVignetteOn();
                SilksongHeroVignetteOn();
            }
        }

        /// <summary>
        /// Hides the hero controller's own vignette and the renderers of its border.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SilksongHeroVignetteOff()
        {
            // Both a missing hero and a hero without a vignette end in the same null check.
            HeroController hc = GameBridge.Hero;
            var vignette = hc != null ? hc.vignette : null;
            if (vignette == null)
            {
                // This return also skips the border, which cannot be found without the vignette's
                // transform.
                Log("Vignette: the game has no vignette now, nothing written.");
                return;
            }
            else if (!vignette.enabled || !vignette.gameObject.activeInHierarchy)
            {
                // No return here: a vignette the game already hid is left alone, but the enabled
                // renderers of its border are still switched off and recorded below.
                Log("Vignette: already hidden, nothing written.");
            }
            else
            {
                // _vignetteOurs is only set where this module did the switching, so
                // SilksongHeroVignetteOn re-enables the vignette only in that case.
                vignette.enabled = false;
                _vignetteOurs = true;
                Log("Vignette: hidden.");
            }

            // Transform.Find looks for a direct child by name, so a border object deeper down is
            // not found.
            Transform border = vignette.transform.Find(VignetteBorder);
            if (border == null)
            {
                Log("Vignette: no 'Darkness Border' below it, its border is not hidden.");
                return;
            }

            // Renderers on inactive objects are not returned, and enabled ones are the only ones
            // recorded, so showing turns on exactly what was on before.
            foreach (var renderer in border.GetComponentsInChildren<Renderer>(false))
            {
                if (!renderer.enabled) continue;
                renderer.enabled = false;
                _vignetteBorder.Add(renderer);
            }
            Log($"Vignette: its border is hidden ({_vignetteBorder.Count} renderers off).");
        }

        /// <summary>Puts the hero controller's vignette back.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SilksongHeroVignetteOn()
        {
            // The border is put back whatever _vignetteOurs says, because the list only ever holds
            // renderers this module switched off.
            if (_vignetteBorder.Count > 0)
            {
                int restored = 0;
                foreach (var renderer in _vignetteBorder)
                {
                    // Unity's null comparison is true for a destroyed renderer, so its entry is
                    // skipped and left out of the count.
                    if (renderer == null) continue;   // Destroyed on a scene unload.

                    renderer.enabled = true;
                    restored++;
                }
                // Clearing the list keeps a later show from re-enabling renderers the game may
                // have switched off since.
                _vignetteBorder.Clear();
                Log($"Vignette: its border is shown again ({restored} renderers on).");
            }

            if (!_vignetteOurs)
            {
                Log("Vignette: left as it is. Its hidden state is not from clear view.");
                return;
            }
            // The flag is cleared before the vignette is looked up, so a vignette that is gone
            // does not leave a stale claim behind.
            _vignetteOurs = false;

            HeroController hc = GameBridge.Hero;
            var vignette = hc != null ? hc.vignette : null;
            if (vignette == null)
            {
                Log("Vignette: it is gone, nothing written.");
            }
            else
            {
                vignette.enabled = true;
                Log("Vignette: shown again.");
            }
        }

        /// <summary>
        /// Hides the room's own vignette, the active root objects named
        /// <c>Abyss_hero_follow_darkener</c> in every loaded scene. Only the renderers
        /// this module switches off are put back.
        /// </summary>
        private static void RoomVignetteOff()
        {
            // Every loaded scene is searched, because with additive loading the room's vignette
            // can sit in any of them.
            for (int s = 0; s < SceneManager.sceneCount; s++)
            {
                Scene scene = SceneManager.GetSceneAt(s);
                if (!scene.isLoaded) continue;
                foreach (GameObject root in scene.GetRootGameObjects())
                {
                    // Only active root objects with exactly this name count. A child object with
                    // this name, or an inactive root, is not touched.
                    if (root.name != RoomVignette || !root.activeInHierarchy) continue;
                    foreach (var renderer in root.GetComponentsInChildren<Renderer>(false))
                    {
                        if (!renderer.enabled) continue;
                        renderer.enabled = false;
                        _roomVignette.Add(renderer);
                    }
                }
            }

            // Nothing is logged when no renderer was switched off, because a room without its own
            // vignette is the usual case.
            if (_roomVignette.Count > 0)
            {
                Log($"Vignette: the room's own vignette is hidden ('{RoomVignette}', " +
                    $"{_roomVignette.Count} renderers off).");
            }
        }

        /// <summary>Puts back the renderers the room's own vignette was switched off of.</summary>
        private static void RoomVignetteOn()
        {
            // An empty list means this module hid nothing here, so there is nothing to log or
            // restore.
            if (_roomVignette.Count == 0) return;

            int restored = 0;
            foreach (var renderer in _roomVignette)
            {
                if (renderer == null) continue;  // Destroyed on a scene unload.

                renderer.enabled = true;
                restored++;
            }
            _roomVignette.Clear();
            Log($"Vignette: the room's own vignette is shown again ({restored} renderers on).");
        }

        /// <summary>Hides the room's weather, the <c>Custom/Tiled Scrolling Fog</c> planes.</summary>
        private static void WeatherOff()
        {
            // Every root of every loaded scene is searched for mesh renderers, so the cost grows
            // with the size of the loaded scenes.
            for (int s = 0; s < SceneManager.sceneCount; s++)
            {
                Scene scene = SceneManager.GetSceneAt(s);
                if (!scene.isLoaded) continue;
                foreach (GameObject root in scene.GetRootGameObjects())
                {
                    foreach (var renderer in root.GetComponentsInChildren<MeshRenderer>(false))
                    {
                        if (!renderer.enabled) continue;
                        // sharedMaterial is read so the check does not create a per-renderer
                        // material copy the way the material property does.
                        var material = renderer.sharedMaterial;
                        // A plane counts as weather only by its shader name, an exact ordinal
                        // match, so a renderer with no material or shader is skipped rather than
                        // failing.
                        if (material == null || material.shader == null
                                             || material.shader.name != WeatherShader) continue;
                        renderer.enabled = false;
                        _weather.Add(renderer);
                    }
                }
            }
            if (_weather.Count > 0)
            {
                Log($"Weather: hidden ({_weather.Count} planes off).");
            }
            else
            {
                Log("Weather: the room has no weather plane, nothing written.");
            }
        }

        /// <summary>Puts back the weather planes this module switched off.</summary>
        private static void WeatherOn()
        {
            // With nothing recorded there is nothing to restore or log, which also covers a room
            // with no weather planes.
            if (_weather.Count == 0) return;
            int restored = 0;
            foreach (var renderer in _weather)
            {
                // A destroyed plane compares equal to null and is skipped, so the count only
                // includes planes actually turned back on.
                if (renderer == null) continue;
                renderer.enabled = true;
                restored++;
            }
            _weather.Clear();
            Log($"Weather: shown again ({restored} planes on).");
        }

        /// <summary>
        /// Hides the game's own HUD with its own slide out, <c>HUDOut</c>, and only if
        /// the game's HUD is shown. Putting it back in is <c>HUDIn</c> again, and only
        /// where this module put it out.
        /// </summary>
        ///
        /// <param name="hide"><c>true</c> to hide, <c>false</c> to show.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SilksongHud(bool hide)
        {
            // SilentInstance is read rather than the instance itself, and the null checks below
            // cover a game with no cameras yet.
            GameCameras gc = GameCameras.SilentInstance;
            var fsm = gc != null ? gc.hudCanvasSlideOut : null;

            if (hide)
            {
                if (fsm == null)
                {
                    Log("HUD: the game has no HUD now, nothing written.");
                    return;
                }
                // A slide-out on an inactive object, or a HUD the game reports as hidden, is left
                // alone and not claimed, so showing later will not bring it in.
                if (!fsm.gameObject.activeInHierarchy || !gc.IsHudVisible)
                {
                    Log("HUD: already hidden, nothing written.");
                    return;
                }

                // The game's own slide-out is used rather than disabling objects, so the HUD
                // leaves the way it does during play.
                gc.HUDOut();
                _hudOurs = true;
                Log("HUD: out.");
            }
            else
            {
                if (!_hudOurs)
                {
                    Log("HUD: left as it is. Its hidden state is not from clear view.");
                    return;
                }
                // The claim is dropped before the check below, so a HUD that has gone is not slid
                // in on a later show.
                _hudOurs = false;

                if (fsm == null)
                {
                    Log("HUD: it is gone, nothing written.");
                    return;
                }
                // HUDIn goes through the same GameCameras instance read at the top, which the null
                // check on its slide-out has shown to exist.
                gc.HUDIn();
                Log("HUD: in again.");
            }
        }

        /// <summary>
        /// Hides the game's masks. First the game's own switch for them,
        /// <c>MaskerBase.UseTestingAlphaInPlayMode</c> with an alpha of zero; then the
        /// renderers of every active cover object (see <see cref="SilksongIsCover"/>)
        /// outside the game cameras' scene are switched off directly, leaving out
        /// renderers that carry a <see cref="BlurPlane"/>.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SilksongMasksOff()
        {
            GameCameras gc = GameCameras.SilentInstance;
            if (gc == null)
            {
                Log("Masks: the game has no cameras now, nothing written.");
                return;
            }

            // The game's own setting, kept so it can be put back as it was.
            _maskUseBefore = MaskerBase.UseTestingAlphaInPlayMode;
            // These two saves are only safe because Apply never runs the off method twice without
            // a show in between; a second save would store this module's own true and zero.
            _maskAlphaBefore = MaskerBase.EditorTestingAlpha;
            // The claim is set before any cover is found, so showing restores the mask settings
            // even when no cover renderer was switched off.
            _masksOurs = true;

            MaskerBase.UseTestingAlphaInPlayMode = true;
            MaskerBase.EditorTestingAlpha = 0f;
            // RefreshAll is called after both settings change so the maskers pick up the zero
            // alpha together.
            MaskerBase.RefreshAll();

            // The cover objects, each renderer recorded so it can be put back. The
            // scene of the game's cameras is left out.
            int gcScene = gc.gameObject.scene.handle;
            // Only active objects are returned, so covers that are not on screen now are neither
            // hidden nor recorded.
            var objects = UnityEngine.Object.FindObjectsByType<UnityEngine.Transform>(
                FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            int covers = 0;
            foreach (var transform in objects)
            {
                GameObject go = transform.gameObject;
                // A cover nested inside another cover is visited twice, but its renderers are
                // already off the second time, so the enabled check below records each one only
                // once.
                if (go.scene.handle == gcScene || !SilksongIsCover(go)) continue;

                covers++;
                foreach (var renderer in go.GetComponentsInChildren<Renderer>(false))
                {
                    // Blur planes are left to the blur group.
                    if (!renderer.enabled
                        || renderer.TryGetComponent<BlurPlane>(out _)) continue;
                    renderer.enabled = false;
                    _maskRenderers.Add(renderer);
                }
            }

            Log($"Masks: hidden (the game's mask switch; {_maskRenderers.Count} renderers off " +
                $"on {covers} cover objects).");
        }

        /// <summary>
        /// Whether an object is one of the game's cover objects: it carries a
        /// <c>MaskerBlackout</c> or <c>OverMaskerBase</c> component, or it is named
        /// <c>Mask</c>, starts with <c>msk_</c>, or contains <c>black_fader</c> or
        /// <c>haze</c>.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool SilksongIsCover(GameObject go)
        {
            // TryGetComponent checks only this object, not its children or parents.
            if (go.TryGetComponent<MaskerBlackout>(out _)
                || go.TryGetComponent<OverMaskerBase>(out _))
            {
                return true;
            }

            string name = go.name;
            // All name tests are ordinal and so case-sensitive. For example 'msk_door' and
            // 'fog_haze_01' count, 'Mask (1)' and 'Haze' do not.
            return name == "Mask" || name.StartsWith("msk_", StringComparison.Ordinal)
                || name.IndexOf("black_fader", StringComparison.Ordinal) >= 0
                || name.IndexOf("haze", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Puts the masks back where clear view took them: the game's own mask setting
        /// as it was before, and the renderers this module switched off one at a time.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SilksongMasksOn()
        {
            // Without the claim the saved settings may be stale or never set, so nothing is
            // written.
            if (!_masksOurs)
            {
                Log("Masks: left as they are. Their hidden state is not from clear view.");
                return;
            }
            _masksOurs = false;

            // The game's own setting and alpha come back exactly as saved, then RefreshAll applies
            // them.
            MaskerBase.UseTestingAlphaInPlayMode = _maskUseBefore;
            MaskerBase.EditorTestingAlpha = _maskAlphaBefore;
            MaskerBase.RefreshAll();

            int restored = 0;
            foreach (var renderer in _maskRenderers)
            {
                // Renderers destroyed by a scene unload compare equal to null and are skipped.
                if (renderer == null) continue;  // Destroyed on a scene unload.

                renderer.enabled = true;
                restored++;
            }
            // Clearing the list keeps the next hide from finding renderers left over from this
            // one.
            _maskRenderers.Clear();
            Log($"Masks: shown again ({restored} renderers on).");
        }

        /// <summary>
        /// Hides the game's camera blurs, the blurred background with its blur planes
        /// and the camera screen blur.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SilksongBlurOff()
        {
            // Neither blur can be found without the cameras, so both are skipped together.
            GameCameras gc = GameCameras.SilentInstance;
            if (gc == null)
            {
                Log("Blur: the game has no cameras now, nothing written.");
                return;
            }

            // Each half claims itself separately, so either can be switched off while the other
            // was already off.
            SilksongBackgroundBlurOff(gc);
            SilksongScreenBlurOff(gc);
        }

        /// <summary>
        /// Switches the game's camera screen blur off, the CameraBlurPlane below the
        /// game's cameras, if it is on.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SilksongScreenBlurOff(GameCameras gc)
        {
            // Inactive children are searched too, and only the first CameraBlurPlane found is
            // used.
            var first = gc.GetComponentInChildren<CameraBlurPlane>(true);
            if (first == null)
            {
                Log("Blur: the game has no screen blur component, nothing written.");
                return;
            }

            // The blur's settings are logged beside the switch.
            string state = $"size {CameraBlurPlane.Spacing:0.##}, " +
                $"vibrancy {CameraBlurPlane.Vibrancy:0.##}, " +
                $"mask {CameraBlurPlane.MaskLerp:0.##}, " +
                $"mask scale {CameraBlurPlane.MaskScale:0.##}";

            // A screen blur that is already off is not claimed, so showing will not switch on a
            // blur the game had off.
            if (!first.enabled)
            {
                Log($"Blur: the screen blur is not on ({state}), nothing written.");
                return;
            }

            first.enabled = false;
            // The reference is kept so Hold can switch this same component off again and showing
            // can find it.
            _screenBlurOff = first;
            _screenBlurOurs = true;
            Log($"Blur: the screen blur is off ({state}).");
        }

        /// <summary>
        /// Puts the game's camera screen blur back on where clear view took it off, as
        /// long as the game still wants a blur.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SilksongScreenBlurOn()
        {
            // Without the claim there is nothing of this module's to restore.
            if (!_screenBlurOurs) return;

            // Flag and reference are both cleared before any check, so a component that is gone
            // leaves no claim behind for Hold.
            _screenBlurOurs = false;
            var first = _screenBlurOff;
            _screenBlurOff = null;
            if (first == null)
            {
                Log("Blur: the screen blur component is gone, nothing written.");
                return;
            }
            // The blur only comes back if the game's settings still call for one. For example,
            // with Spacing and Vibrancy both at 0 it stays off; with Spacing 2 it is switched on.
            bool wants = CameraBlurPlane.Spacing > 0.0001f
                || CameraBlurPlane.Vibrancy > 0.0001f;
            first.enabled = wants;
            Log(wants ? "Blur: the screen blur is on again."
                : "Blur: the screen blur ended during the hide, it stays off.");
        }

        /// <summary>
        /// Switches the game's blurred background off, the
        /// <see cref="LightBlurredBackground"/> on the game's cameras, and keeps the
        /// blur planes hidden while it is off.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SilksongBackgroundBlurOff(GameCameras gc)
        {
            // Only a LightBlurredBackground on the GameCameras object itself is found, not one on
            // a child.
            var lbb = gc.GetComponent<LightBlurredBackground>();
            if (lbb == null)
            {
                Log("Blur: the game has no blurred background now, nothing written.");
                return;
            }
            // A background the game already switched off is not claimed, so showing will leave it
            // off.
            if (!lbb.enabled)
            {
                Log("Blur: already off, nothing written.");
                return;
            }

            lbb.enabled = false;
            _blurOff = lbb;
            _blurOurs = true;
            // Subscribing keeps planes that are added or changed while the background is off
            // hidden as well.
            BlurPlane.BlurPlanesChanged += SilksongHidePlanes;
            // The call right after subscribing hides the planes that already exist, which the
            // event alone would not reach.
            SilksongHidePlanes();
            Log($"Blur: off ({BlurPlane.BlurPlaneCount} blur planes hidden).");
        }

        /// <summary>
        /// Keeps the game's blur planes hidden while the background is off: it is
        /// called whenever the blur planes change, and hides each of them again.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SilksongHidePlanes()
        {
            // Once the background is cleared or re-enabled this does nothing, even if a call
            // arrives before the handler is removed.
            if (_blurOff == null || _blurOff.enabled) return;
            for (int i = 0; i < BlurPlane.BlurPlaneCount; i++)
            {
                // Every plane at the moment of the call is hidden, including any the event was
                // raised for.
                BlurPlane.GetBlurPlane(i).SetPlaneVisibility(false);
            }
        }

        /// <summary>Puts the game's blurred background back on, where clear view took it off.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SilksongBackgroundBlurOn()
        {
            // Only a background this module switched off is put back, so the game's own off state
            // is kept.
            if (!_blurOurs)
            {
                Log("Blur: left as it is. Its off state is not from clear view.");
                return;
            }
            _blurOurs = false;

            // Unsubscribing happens before the background is re-enabled, so the handler can no
            // longer hide planes once the blur is back.
            BlurPlane.BlurPlanesChanged -= SilksongHidePlanes;
            var lbb = _blurOff;
            _blurOff = null;

            if (lbb == null)
            {
                Log("Blur: its component is gone, nothing written.");
                return;
            }

            // The background is re-enabled first, and then CameraTracker.SyncBackground runs.
            lbb.enabled = true;
            CameraTracker.SyncBackground();
            Log("Blur: on again.");
        }
    }

    /// <summary>The effect groups Clear view hides, in the order of its buttons and of its flag arrays.</summary>
    internal enum ClearEffect { Hud, Vignette, Blur, Masks, Weather }
}
