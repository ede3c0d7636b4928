using System;
using System.IO;
using Stitchwork.GUI.Kit;
using Stitchwork.Handlers;
using Stitchwork.Util;
using UnityEngine;

namespace Stitchwork.GUI.Pillars;

/// Hidden drivers for the Audio Kit panels. This file does NO IMGUI drawing;
/// the drivers only trigger periodic refreshes of the paginated views
/// (Browser / Log) while their content is visible.
internal sealed class AudioLogDriver : KitPanelDriver
{
    private float _next;
    private void OnEnable()
    {
        // Zero lets the next Update refresh at once instead of waiting out the interval.
        _next = 0f;
    }

    private void Update()
    {
        // Unscaled time keeps refreshes going while the game's time scale is zero.
        if (ContentHidden || Time.unscaledTime < _next)
        {
            return;
        }

        // Refreshes at most four times a second while visible.
        _next = Time.unscaledTime + 0.25f;
        AudioPanels.RefreshLog();
    }
}

internal sealed class AudioBrowserDriver : KitPanelDriver
{
    private float _next;
    private void OnEnable()
    {
        _next = 0f;   // force a refresh on the next update (2 Hz budget)
    }

    // Leaving the window ends any in-progress source preview.
    private void OnDisable()
    {
        AudioPillar.StopPreview();
    }

    private void Update()
    {
        if (ContentHidden || Time.unscaledTime < _next)
        {
            return;
        }

        _next = Time.unscaledTime + 0.5f;
        AudioPanels.RefreshBrowser();
    }
}

public static class AudioPillar
{
    private const float ScanCooldown = 3f;

    // Status text of the last dump/preview action.
    private static string _dumpStatus;

    // Last-scan disk file count — refreshed at most every few seconds,
    // not per-frame.
    private static int _diskFileCount;
    /// <summary>
    /// Starting far in the past makes the first EnsureScanned call always scan, since the elapsed
    /// time is then at least 999 seconds.
    /// </summary>
    private static float _lastScanTime = -999f;

    internal static void OpenSoundFolder(AudioClipEntry entry)
    {
        string soundFolder = AudioHandler.SoundFolder;
        // Create the sounds folder on demand so the reveal works before
        // anything has been dumped.
        IOUtil.EnsureDirectoryExists(soundFolder);

        string existingPath = null;
        // The first existing file wins, so .ogg is revealed before .wav and the others when
        // several exist.
        string[] exts = { ".ogg", ".wav", ".mp3", ".aiff", ".aif" };
        foreach (string ext in exts)
        {
            string candidate = Path.Combine(soundFolder, entry.ClipName + ext);
            if (File.Exists(candidate))
            {
                existingPath = candidate;
                break;
            }
        }

        if (existingPath != null)
        {
            IOUtil.RevealPath(existingPath);
        }
        else
        {
            // With no matching file on disk, the folder itself is opened.
            IOUtil.OpenPath(soundFolder);
        }
    }

    // ----- Per-clip Preview -----

    /// Preview the live vanilla clip, unconverted — the clip `Dump` captures.
    /// Playback runs through `AudioDumper.Preview`.
    internal static void PreviewVanilla(AudioClipEntry entry)
    {
        AudioClip live = AudioHandler.FindVanillaClipForDump(entry.ClipName);
        if (live == null)
        {
            _dumpStatus = Loc.T("no clip in memory to preview (load the scene that uses it)");
            return;
        }

        AudioDumper.Preview(live);
        // Preview state changes only after playback starts; a missing clip returns early and keeps
        // the previous state.
        PreviewClip = entry.ClipName;
        PreviewIsModded = false;
        _dumpStatus = null;
    }

    /// Preview the resident modded clip that replaces this vanilla clip.
    internal static void PreviewModded(AudioClipEntry entry)
    {
        AudioClip modded = AudioHandler.GetReplacementClipForPreview(entry.ClipName);
        if (modded == null)
        {
            _dumpStatus = Loc.T("modded clip not loaded yet — press again in a moment (loading)");
            return;
        }

        AudioDumper.Preview(modded);
        PreviewClip = entry.ClipName;
        PreviewIsModded = true;
        _dumpStatus = null;
    }

    // ----- Preview state -----

    /// Clip the running preview plays; null when idle.
    internal static string PreviewClip { get; private set; }

    /// Whether the current/last preview played the modded clip (vs. vanilla).
    internal static bool PreviewIsModded { get; private set; }

    /// True when a preview is playing for this exact clip flavor.
    internal static bool Previewing(string clip, bool modded)
    {
        // A tracked PreviewClip alone is not enough: it stays set after playback ends, so
        // PreviewPlaying is checked too. Clip names compare case-insensitively.
        return PreviewClip != null
               && PreviewIsModded == modded
               && AudioDumper.PreviewPlaying
               && string.Equals(PreviewClip, clip, StringComparison.OrdinalIgnoreCase);
    }

    /// Stop any running preview.
    internal static void StopPreview()
    {
        AudioDumper.StopPreview();
        // Status is cleared only when a preview was tracked, so stopping with nothing playing (for
        // example on window close) keeps a pending dump message.
        if (PreviewClip != null)
        {
            PreviewClip = null;
            _dumpStatus = null;
        }
    }

    // ----- Auto clip ripper (AudioDumper) -----

    /// Capture the resident vanilla clip offline (it must be in memory —
    /// load the scene that uses it).
    internal static void DumpClip(AudioClipEntry entry)
    {
        AudioClip live = AudioHandler.FindVanillaClipForDump(entry.ClipName);
        if (live == null)
        {
            _dumpStatus = Loc.T("no vanilla clip in memory for that name (load the scene that uses it)");
            return;
        }

        _dumpStatus = string.Format(Loc.T("Capturing '{0}' (~{1}s, silent)…"), entry.ClipName, live.length.ToString("0.0"));
        // The capture callback runs later, once capture finishes, and reports with the name copied
        // here.
        string clipName = entry.ClipName;
        Plugin.Instance.StartCoroutine(AudioDumper.CaptureClipAsync(live, (ok, message) =>
        {
            _dumpStatus = ok ? string.Format(Loc.T("Dumped → {0}"), message) : message;
            // Echo the result into BepInEx's own log so dump activity is
            // discoverable in bug reports.
            if (ok)
            {
                Plugin.Logger.LogInfo($"[AudioDumper] {clipName} → {message}");
            }
            else
            {
                Plugin.Logger.LogWarning($"[AudioDumper] {clipName}: {message}");
            }
        }));
    }

    internal static string Status
    {
        get => _dumpStatus;
        set => _dumpStatus = value;
    }

    internal static int DiskFileCount => _diskFileCount;

    // Refresh the cached on-disk file count only if the cooldown has elapsed.
    // Cheap enough to call from an OnGUI path: it queries the replacement count
    // at most once every few seconds, not per-frame.
    internal static void EnsureScanned()
    {
        // Real time keeps advancing while the game is paused or time scale is zero, so the count
        // still refreshes then.
        if (Time.realtimeSinceStartup - _lastScanTime < ScanCooldown)
        {
            return;
        }

        _lastScanTime = Time.realtimeSinceStartup;
        _diskFileCount = AudioHandler.ReplacementCount;
    }
}
