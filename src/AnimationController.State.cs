/*
 * Holds the animation editor's static state: one entry per tracked animator, held playbacks, clip
 * coverage, thumbnail and reuse caches, and list-sort state. It also refreshes the batch extract
 * and compile buttons from the batch handler's live counters. RefreshBatch shows a progress view
 * while a batch runs. Otherwise it shows the idle buttons, whose counts come from a workspace
 * lookup that is throttled and cached. It then reports a finished run once, by comparing the
 * handler's run counter with the last one seen. NaturalOrder sorts names so that digit runs
 * compare by numeric value, and ClipRowRefs tags drawn clip rows with their coverage widget.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Stitchwork.GUI;
using Stitchwork.GUI.Kit;
using Stitchwork.Handlers;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.Handlers
{
    public static partial class AnimationController
    {
        public static string? SelectedAnimator { get; private set; } = null;
        private static bool Paused = false;
        private static bool FrameChangeRequested = false;
        private static bool Frozen = false;

        private sealed class AnimEntry
        {
            public string Name;
            public int Seq;
            public tk2dSpriteAnimator? Live;
            public bool Stale;
            public float LastSeenRealtime;

            public tk2dSpriteAnimationClip? Clip;
            public tk2dSpriteCollectionData? FrameColl;
            public int Frame;
            public int SpriteId;

            public string? ClipName;
            public string? CollName;
            public int FrameCount;
            public tk2dSpriteAnimation? Library;

            public tk2dSpriteAnimationClip? ViewClip;
            public int ViewFrame;

            public readonly Dictionary<tk2dSpriteAnimationClip, float> PlayedAt = new();
        }

        private static readonly Dictionary<string, AnimEntry> _entries = new();
        private static int _seqCounter = 0;

        private struct HeldPlay
        {
            public tk2dSpriteAnimator Animator;
            public tk2dSpriteAnimationClip Clip;
            public float Start;
            public float Fps;
        }

        private static readonly Dictionary<int, HeldPlay> _held = new();

        private sealed class ClipCoverage
        {
            public int Frames;
            public int Shared;
            public int SharedFromPack;
            public int PerClip;
            public readonly List<string> MissingShared = new();
        }

        private static string _clipSearch = "";
        private static int _lensSpriteId = -1;

        private static float _previewFps = 12f;

        /// <summary>
        /// Coverage results are keyed by library id, source and collection name, so one clip can
        /// hold separate results per collection.
        /// </summary>
        private static readonly Dictionary<(int lib, string src, string coll), ClipCoverage> _coverage = new();
        private static int _coverageIndexVersion = -1;

        private static readonly FieldInfo _windyLibField =
            AccessTools.Field(typeof(HeroAnimationController), "windyAnimLib");

        private static readonly Type? _heroConfigType =
            TypeLookup.Find("HeroControllerConfig");

        /// <summary>
        /// Stays null when the config type is not found, so every use of this field needs a null
        /// check.
        /// </summary>
        private static readonly FieldInfo? _heroConfigOverrideLib = _heroConfigType is null
            ? null
            : AccessTools.Field(_heroConfigType, "heroAnimOverrideLib");

        private static readonly List<tk2dSpriteAnimation> _configOverrideLibs = new();

        private static readonly Dictionary<int, string> _libDominantColl = new();
        private static int _dominantCollVersion = -1;

        private static int _spvCollId = 0;
        private static int _spvSpriteId = -1;
        private static int _spvFileVer = -1;
        private static readonly int[] QuadCorners = { 0, 1, 3, 2 };

        private static readonly Dictionary<(int coll, int tex), RenderTexture> _thumbCache = new();
        private static int _thumbFileVer = -1;

        private static string? _reuseCacheKey = null;
        private static int _reuseFrameCount = 0;
        private static int _reuseClipCount = 0;

        private static readonly List<(tk2dSpriteAnimationClip clip, List<int> slots)> _reuseSources = new();

        private static string? _anchorCacheKey = null;
        private static bool _anchorReplExists = false;
        private static string? _anchorCurrent = null;
        private static string? _anchorFilePath = null;
        private static string? _anchorPackSource = null;

        private static readonly Color ColStoppedText = GUIHelper.ColFaint;

        private static bool _pvStale = true;
        private static readonly List<AnimEntry> _lbObjectRows = new();
        private static ClipSort _sort = ClipSort.Recent;
        private static readonly List<tk2dSpriteAnimationClip> _lbClipRows = new();
        /// <summary>
        /// Ordinal comparison makes duplicate-name detection case-sensitive and independent of
        /// culture.
        /// </summary>
        private static readonly HashSet<string> _lbDupNames = new(StringComparer.Ordinal);

        private enum ClipSort
        {
            Recent,
            Name,
            Todo,
            Frames
        }

        /// <summary>
        /// Stopwatch.Frequency is ticks per second, so multiplying a tick count by this gives
        /// milliseconds; at 10,000,000 ticks per second one tick is 0.0001 ms.
        /// </summary>
        private static readonly double MsPerTick =
            1000.0 / System.Diagnostics.Stopwatch.Frequency;

        /// <summary>
        /// Index 1 holds null, so a lookup at that index gives no tag.
        /// </summary>
        private static readonly string[] AnchorTags =
            { "top-center", null, "left-center", "right-center", "center" };

        internal struct ReadyResult
        {
            public int Sprites;
            public int Existed;
            public int Frames;
            public List<string>? Folders;
        }

        private static readonly Dictionary<tk2dSpriteAnimationClip, string> _compileNotes = new();

        /// <summary>
        /// Starting at -99 makes the first refresh pass the two-second check, since any unscaled
        /// time minus -99 exceeds 2.
        /// </summary>
        private static float _btWsAt = -99f;
        private static int _btWsSize = -1;
        /// <summary>
        /// -1 marks that no refresh has run yet, so the first refresh takes the current run count
        /// without showing an outcome.
        /// </summary>
        private static int _btSeenRuns = -1;

        #region kit batch buttons fed by live handler state

        /// <summary>
        /// Called repeatedly to update the panel; while a batch runs it only updates the progress
        /// widgets and returns before the idle buttons, hint and outcome are touched.
        /// </summary>
        private static void RefreshBatch()
        {
            bool running = AnimCanvasBatch.IsRunning;
            _btIdle.SetActive(!running);
            _btRunning.SetActive(running);

            if (running)
            {
                int done = AnimCanvasBatch.Processed;
                // Clamping the divisor to 1 keeps the bar fraction finite when Total is 0, while
                // the title still shows the raw Total.
                int total = Math.Max(1, AnimCanvasBatch.Total);
                _btRunTitle.text = AnimCanvasBatch.Mode == AnimCanvasBatch.BatchMode.Extract
                    ? string.Format(Loc.T("Extracting {0}/{1}"), done, AnimCanvasBatch.Total)
                    : string.Format(Loc.T("Compiling {0}/{1}"), done, AnimCanvasBatch.Total);
                FitOrSet(_btRunClip, AnimCanvasBatch.CurrentClip, _btRunClip.rectTransform.rect.width);
                // The bar fills by moving its right anchor, so 3 of 12 processed gives an x of
                // 0.25.
                _btBar.anchorMax = new Vector2(Mathf.Clamp01((float)done / total), 1f);
                return;
            }

            // A null list is treated as empty, which gives zero counts and disabled buttons.
            var listed = _listedClips ?? new List<tk2dSpriteAnimationClip>();
            // Rechecked at most every two seconds, or sooner when the listed clips change.
            if (Time.unscaledTime - _btWsAt > 2f || _btWs == null || listed.Count != _btWsSize)
            {
                // The workspace lookup is reused between refreshes and redone only when the listed
                // count changes or the cache is older than two seconds.
                _btWs = AnimCanvasBatch.WithWorkspace(listed);
                _btWsSize = listed.Count;
                _btWsAt = Time.unscaledTime;
            }
            var withWs = _btWs.Count;
            // Clips with a workspace are compiled and the rest are extracted: 10 listed with 4
            // workspaces gives "Extract 6 clips" and "Compile 4 workspaces".
            int given = listed.Count - withWs;
            // Without rotate drawing, extract and as-rendered are disabled, the as-rendered button
            // is hidden and the rotate button is shown instead.
            bool canRotate = TexUtil.RotateDrawAvailable;

            _btExtract.SetLabel(string.Format(
                given == 1 ? Loc.T("Extract {0} clip") : Loc.T("Extract {0} clips"), given));
            _btExtract.Interactable = given > 0 && canRotate;

            _btCompile.SetLabel(string.Format(
                withWs == 1 ? Loc.T("Compile {0} workspace") : Loc.T("Compile {0} workspaces"), withWs));
            _btCompile.Interactable = withWs > 0;

            _btAsRendered.Interactable = given > 0 && canRotate;
            _btAsRendered.gameObject.SetActive(canRotate);
            _btRotate.gameObject.SetActive(!canRotate);

            string hint = Loc.T("The list above sets the scope: search narrows it.");
            // The skip notice appears only when some listed clips will be extracted, since
            // otherwise nothing would be skipped.
            if (withWs > 0 && given > 0)
            {
                hint += " " + string.Format(withWs == 1
                    ? Loc.T("{0} listed clip has a workspace and is skipped, so nothing is replaced.")
                    : Loc.T("{0} listed clips have a workspace and are skipped, so nothing is replaced."), withWs);
            }
            else if (withWs > 0 && given == 0)
                hint += " " + Loc.T("Every listed clip has a workspace.");
            _btHint.text = hint;

            // A run already counted before the first refresh shows no outcome.
            if (AnimCanvasBatch.Runs != _btSeenRuns)
            {
                bool first = _btSeenRuns < 0;
                _btSeenRuns = AnimCanvasBatch.Runs;
                // The outcome text is rebuilt only when the run counter changes, so it stays on
                // screen until the next run finishes.
                _btOutcomeText = first || AnimCanvasBatch.Runs == 0 ? null : BatchOutcome();
            }
            _btOutcome.gameObject.SetActive(_btOutcomeText != null);
            _btOutcome.text = _btOutcomeText ?? "";
        }

        /// <summary>
        /// Builds the text for the last finished run, checking for cancellation first so that a
        /// cancelled run never reports a plain success count.
        /// </summary>
        private static string? BatchOutcome()
        {
            bool extract = AnimCanvasBatch.Mode == AnimCanvasBatch.BatchMode.Extract;
            if (AnimCanvasBatch.Cancelled)
            {
                return string.Format(extract
                        ? Loc.T("Cancelled at {0}/{1}. The finished workspaces stay.")
                        : Loc.T("Cancelled at {0}/{1}. The clips already compiled stay compiled."),
                    AnimCanvasBatch.Processed, AnimCanvasBatch.Total);
            }
            if (!extract)
                return string.Format(Loc.T("{0} workspaces compiled back. The workspaces stay for more edits."), AnimCanvasBatch.Ok);

            string text = string.Format(AnimCanvasBatch.AsRendered
                    ? Loc.T("{0} workspaces extracted as rendered, each in its clip's _WIP folder.")
                    : Loc.T("{0} workspaces extracted, each in its clip's _WIP folder."),
                AnimCanvasBatch.Ok);
            // Only extract runs report skipped clips, because compile runs use the clips that have
            // workspaces.
            if (AnimCanvasBatch.KeptWithWorkspace > 0)
                text += " " + string.Format(Loc.T("{0} with a workspace skipped."), AnimCanvasBatch.KeptWithWorkspace);
            return text;
        }
        #endregion
    }

    /// <summary>
    /// Compares strings in natural order: a run of digits counts as one number, and the other
    /// characters compare one at a time, ignoring case.
    /// </summary>
    internal sealed class NaturalOrder : System.Collections.Generic.IComparer<string>
    {
        public static readonly NaturalOrder Instance = new NaturalOrder();

        public int Compare(string a, string b)
        {
            // If either string is null, ordinal comparison decides, which puts null before any
            // string.
            if (a == null || b == null) return string.CompareOrdinal(a, b);
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    int si = i, sj = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    // Leading zeros are dropped, so after trimming a shorter digit run is the
                    // smaller number: "frame9" sorts before "frame10" because 1 digit is fewer
                    // than 2.
                    string na = a.Substring(si, i - si).TrimStart('0');
                    string nb = b.Substring(sj, j - sj).TrimStart('0');
                    if (na.Length != nb.Length) return na.Length - nb.Length;
                    int c = string.CompareOrdinal(na, nb);
                    // Equal digit runs such as "007" and "7" compare as equal, and the loop goes
                    // on with the characters after them.
                    if (c != 0) return c;
                }
                else
                {
                    // Characters are upper-cased with the invariant culture, so "Idle" and "idle"
                    // compare equal here.
                    int c = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                    if (c != 0) return c;
                    i++; j++;
                }
            }
            // When one string runs out first, the comparison falls to how much is left, so "run"
            // sorts before "run2", and "a01" and "a1" compare equal.
            return (a.Length - i) - (b.Length - j);
        }
    }

    // Marks a virtualised clip row so the coverage pass can match what was drawn.
    internal sealed class ClipRowRefs : UnityEngine.MonoBehaviour
    {
        public Stitchwork.GUI.Kit.KitCoverage? Coverage;
    }
}
