namespace Stitchwork.Handlers;

using System;
using System.Collections.Generic;
using System.IO;
using System.Collections;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Run the clip pipeline over a list of animation clips, reporting progress. Runs as a coroutine
/// on the plugin host, one clip per frame, so the game stays responsive. Stops on cancel or when
/// the active scene changes.
/// </summary>
public static class AnimCanvasBatch
{
    public enum BatchMode { Extract, Compile }

    /// <summary>
    /// All state is static, so only one batch runs at a time.
    /// </summary>
    private static bool _cancel;
    private static int _sceneAtStart;

    public static bool IsRunning { get; private set; }
    public static BatchMode Mode { get; private set; }
    public static int Total { get; private set; }
    public static int Processed { get; private set; }
    public static string CurrentClip { get; private set; } = "";
    public static float StartedAt { get; private set; }
    public static int Ok { get; private set; }
    public static int Skipped { get; private set; }
    public static int Failed { get; private set; }
    /// <summary>Last run was stopped before reaching the end — clips never touched, not failures.</summary>
    public static bool Cancelled { get; private set; }
    /// <summary>Whether the last extraction rendered the current visual state rather than vanilla.</summary>
    public static bool AsRendered { get; private set; }
    /// <summary>Clips a bulk extraction passed over because they already have a workspace.</summary>
    public static int KeptWithWorkspace { get; private set; }
    /// <summary>Finished runs this session. Not IsRunning: an immediate rerun is indistinguishable.</summary>
    public static int Runs { get; private set; }

    /// <summary>
    /// Extract every requested clip. Clips that already have a workspace are left untouched, so an
    /// interrupted write can't damage finished art. Repair a clip deliberately via its own
    /// "Extract Canvas" instead.
    /// </summary>
    public static void ExtractAll(List<tk2dSpriteAnimationClip>? clips, bool fromCurrentRender)
    {
        var fresh = WithoutWorkspace(clips);
        // Counted against the original list, so duplicate clips with a workspace each count.
        var kept = (clips?.Count ?? 0) - fresh.Count;
        if (kept > 0)
            Plugin.Logger.LogInfo($"[AnimBatch] Extract skips {kept} clip(s) that already have a workspace.");
        // This checks the filtered list, so when every clip already has a workspace nothing starts
        // and only the skip count is logged.
        if (!CanStart(fresh)) return;
        clips = fresh;

        // The check comes after CanStart but before Begin, so a refusal leaves the last run's
        // figures intact.
        if (!TexUtil.RotateDrawAvailable)
        {
            // Refusing up front beats N per-clip refusals later.
            Plugin.Logger.LogError("[AnimBatch] Canvas extract needs the Rotate shader (stitchwork.assetbundle) — unavailable this session.");
            return;
        }

        // StartCoroutine runs Run up to its first yield immediately, so the first clip is
        // processed there. Everything it reads must be set before this call.
        Begin(BatchMode.Extract, clips.Count);
        AsRendered = fromCurrentRender;
        KeptWithWorkspace = kept;
        Plugin.Instance.StartCoroutine(Run(clips, fromCurrentRender));
    }

    /// <summary>Clips among <paramref name="clips"/> that already have an extracted workspace.</summary>
    public static List<tk2dSpriteAnimationClip> WithWorkspace(List<tk2dSpriteAnimationClip>? clips)
    {
        var has = new List<tk2dSpriteAnimationClip>();
        if (clips == null) return has;
        foreach (var clip in clips)
        {
            var dir = AnimCanvasAuthoring.WipDirFor(clip);
            if (dir == null || !Directory.Exists(IOUtil.LongSafe(dir))) continue;
            // This must match the sidecar name ExtractClip writes, or finished clips look fresh.
            if (File.Exists(IOUtil.LongSafe(Path.Combine(dir, T2DUtil.SanitizeForFilesystem(clip.name) + "_sidecar.yml"))))
                has.Add(clip);
        }
        return has;
    }

    /// <summary><paramref name="clips"/> without their workspaces — the clips a bulk run still owes work to.</summary>
    public static List<tk2dSpriteAnimationClip> WithoutWorkspace(List<tk2dSpriteAnimationClip>? clips)
    {
        // Matching is by reference, so every duplicate of a clip with a workspace is dropped.
        var done = new HashSet<tk2dSpriteAnimationClip>(WithWorkspace(clips));
        var fresh = new List<tk2dSpriteAnimationClip>();
        if (clips != null) foreach (var c in clips) if (!done.Contains(c)) fresh.Add(c);
        return fresh;
    }

    public static void CompileAll(List<tk2dSpriteAnimationClip>? clips)
    {
        if (!CanStart(clips)) return;
        // Compile does not filter by workspace. Its outcomes decide between Ok and Skipped.
        Begin(BatchMode.Compile, clips.Count);
        AsRendered = false;
        KeptWithWorkspace = 0;
        Plugin.Instance.StartCoroutine(Run(clips, fromCurrentRender: false));
    }

    public static void Cancel() => _cancel = true;

    private static bool CanStart(List<tk2dSpriteAnimationClip>? clips) =>
        !IsRunning && !SceneTraverser.IsTraversing && clips is { Count: > 0 };

    private static void Begin(BatchMode mode, int total)
    {
        Mode = mode;
        Total = total;
        Processed = 0; Ok = 0; Skipped = 0; Failed = 0;
        CurrentClip = "";
        // A Cancel issued before a run starts is discarded here.
        _cancel = false;
        Cancelled = false;
        _sceneAtStart = SceneManager.GetActiveScene().handle;
        // Real time is unaffected by time scale, so the logged duration holds even while the game
        // is paused.
        StartedAt = Time.realtimeSinceStartup;
        IsRunning = true;
        Plugin.Logger.LogInfo($"[AnimBatch] {mode} started: {total} clips.");
    }

    private static IEnumerator Run(List<tk2dSpriteAnimationClip> clips, bool fromCurrentRender)
    {
        // Config is read once, so changes during a run apply only to the next run.
        var room = Plugin.Config.CanvasRoom;
        var mirror = Plugin.Config.CanvasMirror;
        foreach (var clip in clips)
        {
            // Cancel and scene changes are checked between clips, so the clip in progress always
            // finishes.
            if (_cancel)
            {
                Plugin.Logger.LogInfo($"[AnimBatch] Cancelled at {Processed}/{Total}.");
                Cancelled = true;
                break;
            }
            if (SceneManager.GetActiveScene().handle != _sceneAtStart)
            {
                // A clip belongs to the shared bundle and sprite collections, not the scene,
                // so stopping is safe — finishing against half-torn-down content is not.
                Plugin.Logger.LogWarning($"[AnimBatch] Scene changed — stopped at {Processed}/{Total}. Restart the batch in the new scene.");
                Cancelled = true;
                break;
            }

            // A null clip is passed on; both pipelines refuse it and it counts as skipped.
            CurrentClip = clip?.name ?? "?";
            try
            {
                if (Mode == BatchMode.Extract)
                {
                    var dir = AnimCanvasAuthoring.ExtractClip(clip, room, 0, fromCurrentRender, mirror);
                    // ExtractClip refuses some clips (missing collections, no geometry);
                    // those count as skipped, not OK.
                    if (dir != null) Ok++; else Skipped++;
                }
                else
                {
                    var outcomes = AnimCanvasCompile.CompileClip(clip, false);
                    // An empty outcome list or a refused compile counts as skipped, not OK.
                    if (outcomes.Count > 0 && !AnimCanvasCompile.IsRefused(outcomes)) Ok++; else Skipped++;
                }
            }
            catch (Exception e)
            {
                // One failing clip is logged and the batch moves on.
                Failed++;
                Plugin.Logger.LogError($"[AnimBatch] '{CurrentClip}' failed: {e}");
            }
            Processed++;
            // Yielding here processes one clip per frame.
            yield return null;
        }

        var minutes = (Time.realtimeSinceStartup - StartedAt) / 60f;
        Plugin.Logger.LogInfo($"[AnimBatch] {Mode} done: " +
                              $"{Ok} ok, {Skipped} skipped, {Failed} failed of {Total} ({minutes:F1} min).");
        if (Mode == BatchMode.Extract && Ok > 0)
            IOUtil.OpenPath(SpriteLoader.LoadPath);
        // Runs increases before IsRunning clears, so a watcher can tell back-to-back runs apart.
        Runs++;
        IsRunning = false;
    }
}
