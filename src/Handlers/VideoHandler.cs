/*
 * Video replacement: the files in Videos/ of the working folder and of the enabled packs (the
 * working folder first, then the packs in order), indexed by file name without extension, stand
 * for the game's cinematic of that name. NoteTwin pairs two references that show the same scene
 * (a normal and a 30 fps cut), so a file for one also serves the other. The index is read on
 * first use and again on Reload; ReloadVideos asks the reload coordinator for one. The playback
 * patch runs after the game's cinematic player has started its clip: it logs the cinematic for
 * the Video tab, sets frame dropping on every cinematic, and points one with a file at that file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Stitchwork.Packs;
using UnityEngine;
using UnityEngine.Video;

namespace Stitchwork.Handlers;

internal static class VideoHandler
{
    /// <summary>Lower case, with the dot, matched exactly.</summary>
    public static readonly string[] SupportedExtensions = { ".mp4", ".webm", ".mov", ".m4v" };

    /// <summary>Set when a video file changed; the reload coordinator clears it and reloads.</summary>
    public static volatile bool ReloadVideos;

    public static string VideoLoadPath => Path.Combine(Plugin.BasePath, "Videos");

    private static Dictionary<string, string> _files;
    private static readonly Dictionary<string, string> _twins = new(StringComparer.OrdinalIgnoreCase);
    private static readonly SortedSet<string> _seen = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Each cinematic name with a file, and the file that replaces it.</summary>
    public static IReadOnlyDictionary<string, string> VideoFileMap => Files;

    /// <summary>The cinematic names met so far: played, paired or given a file.</summary>
    public static IEnumerable<string> KnownCinematics => _seen.Concat(Files.Keys).Distinct(StringComparer.OrdinalIgnoreCase);

    private static Dictionary<string, string> Files => _files ??= Index();

    public static void Reload()
    {
        _files = Index();
        Plugin.Logger.LogInfo($"[Video] {_files.Count} replacement video(s).");
    }

    private static Dictionary<string, string> Index()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string root in new[] { VideoLoadPath }.Concat(PackManager.ActivePackPaths.Select(p => Path.Combine(p, "Videos"))))
        {
            if (!Directory.Exists(root)) continue;
            foreach (string file in Directory.GetFiles(root))
                if (SupportedExtensions.Contains(Path.GetExtension(file).ToLowerInvariant()))
                    map.TryAdd(Path.GetFileNameWithoutExtension(file), file);
        }
        return map;
    }

    public static bool HasReplacement(string name) => Find(name) != null;

    /// <summary>The file that replaces this cinematic, its own or its twin's; null when none does.</summary>
    public static string FindFor(CinematicVideoReference video)
    {
        if (video == null || string.IsNullOrEmpty(video.VideoFileName)) return null;
        _seen.Add(video.VideoFileName);
        return Find(video.VideoFileName);
    }

    private static string Find(string name)
    {
        if (name == null) return null;
        if (Files.TryGetValue(name, out string file)) return file;
        return _twins.TryGetValue(name, out string twin) && Files.TryGetValue(twin, out file) ? file : null;
    }

    /// <summary>Two references to one scene: a file for either serves both.</summary>
    public static void NoteTwin(CinematicVideoReference a, CinematicVideoReference b)
    {
        string x = a?.VideoFileName, y = b?.VideoFileName;
        if (string.IsNullOrEmpty(x) || string.IsNullOrEmpty(y)) return;
        _twins[x] = y;
        _twins[y] = x;
        _seen.Add(x);
        _seen.Add(y);
    }

    /// <summary>Hooks the game's cinematic start.</summary>
    internal static void PatchPlayback(Harmony harmony) =>
        harmony.Patch(AccessTools.Method(typeof(CinematicPlayer), nameof(CinematicPlayer.Play)),
            postfix: new HarmonyMethod(typeof(VideoHandler), nameof(PlayPostfix)));

    /// <summary>
    /// Every cinematic drops frames or slows down as VideoSkipFrameOnDrop says; one with a file
    /// plays the file instead of the game's clip, its sound sent directly or through the player's
    /// audio source as VideoAudioDirect says.
    /// </summary>
    private static void PlayPostfix(CinematicPlayer __instance)
    {
        var player = __instance.GetComponent<VideoPlayer>();
        if (player == null) return;
        player.skipOnDrop = Plugin.Config.VideoSkipFrameOnDrop;
        string name = __instance.videoClip != null ? __instance.videoClip.VideoFileName : __instance.name;
        string file = FindFor(__instance.videoClip);
        GUI.Pillars.VideoPillar.LogCinematic(name, file != null);
        if (file == null) return;
        player.Stop();
        player.source = VideoSource.Url;
        player.url = file;
        if (Plugin.Config.VideoAudioDirect) player.audioOutputMode = VideoAudioOutputMode.Direct;
        else
        {
            var audio = __instance.GetComponent<AudioSource>();
            player.audioOutputMode = VideoAudioOutputMode.AudioSource;
            player.SetTargetAudioSource(0, audio != null ? audio : __instance.gameObject.AddComponent<AudioSource>());
        }
        player.Play();
        Plugin.Logger.LogInfo($"[Video] '{name}' plays {file}.");
    }
}
