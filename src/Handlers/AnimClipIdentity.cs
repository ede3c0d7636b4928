using System;
using System.Collections.Generic;
using HarmonyLib;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Stitchwork.Handlers
{
    /// <summary>
    /// What clip NAMES mean in a scene where several libraries hand out the
    /// same one.
    ///
    /// A clip's NAME does not identify it: the same name can be held by more
    /// than one library. Workspace entries are saved by name, so two entries
    /// sharing one would write to the same file.
    ///
    /// WorkspaceStem uses OBJECT IDENTITY to give colliding entries distinct
    /// stems, and only those: a name held by a single library keeps its plain
    /// stem.
    /// </summary>
    internal static class AnimClipIdentity
    {
        // ---------------------------------------------------------------
        // Index
        // ---------------------------------------------------------------

        // CLIP -> the library that owns it. Keyed by REFERENCE, because that is
        // the only thing that actually tells them apart.
        private static readonly Dictionary<tk2dSpriteAnimationClip, tk2dSpriteAnimation>
            _libOf = new Dictionary<tk2dSpriteAnimationClip, tk2dSpriteAnimation>();

        // (clip name, first sprite collection name) -> how many library clips
        // share that name, and how many of them sit in a library that is not
        // secondary.
        private static readonly Dictionary<(string, string), (int Copies, int Real)> _twins
            = new Dictionary<(string, string), (int, int)>();

        // Libraries referenced from the hero config's heroAnimOverrideLib and
        // the hero's windyAnimLib.
        private static readonly HashSet<tk2dSpriteAnimation> _secondary
            = new HashSet<tk2dSpriteAnimation>();

        /// <summary>
        /// Negative infinity makes the subtraction in Refresh positive infinity, so any age limit
        /// forces the first build.
        /// </summary>
        private static float _builtAt = float.NegativeInfinity;

        // heroAnimOverrideLib lives on the hero config, whose type is looked up
        // by name rather than referenced directly.
        private static readonly Type _heroConfigType = TypeLookup.Find("HeroControllerConfig");
        private static readonly System.Reflection.FieldInfo _overrideLibField =
            _heroConfigType != null
                ? AccessTools.Field(_heroConfigType, "heroAnimOverrideLib")
                : null;

        // The hero's windy library, resolved by name; absent -> null -> the
        // path simply never fires.
        private static readonly System.Reflection.FieldInfo _windyLibField =
            AccessTools.Field(typeof(HeroAnimationController), "windyAnimLib");

        /// <summary>
        /// Rebuild if the index is older than the given age.
        /// </summary>
        internal static void Refresh(float maxAgeSeconds)
        {
            // Age only, with no scene check. Built at 10.0 and called at 10.6 with a limit of 1,
            // 0.6 is under the limit and nothing is rebuilt.
            if (Time.realtimeSinceStartup - _builtAt < maxAgeSeconds) return;
            Rebuild();
        }

        // A scene change rebuilds, whatever the age limit says: the index must
        // describe the scene being looked at, not the one it was built in.
        private static int _builtScene;

        private static void RefreshForRoom()
        {
            int scene = SceneManager.GetActiveScene().handle;
            // NegativeInfinity is "never built", so the first use always rebuilds.
            if (!float.IsNegativeInfinity(_builtAt) && scene == _builtScene) return;
            Rebuild();
        }

        private static void Rebuild()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Stamped before the scans, so the time spent rebuilding counts toward the next age
            // check.
            _builtAt = Time.realtimeSinceStartup;
            _builtScene = SceneManager.GetActiveScene().handle;
            _libOf.Clear();
            _twins.Clear();
            _secondary.Clear();

            // The secondary libraries, found from the hero config's override
            // library and the hero's windy library rather than assumed.
            if (_overrideLibField != null)
            {
                // FindObjectsOfTypeAll also returns inactive objects and loaded assets, not only
                // those in the active scene.
                foreach (var cfg in Resources.FindObjectsOfTypeAll(_heroConfigType))
                {
                    if (cfg == null) continue;
                    var lib = _overrideLibField.GetValue(cfg) as tk2dSpriteAnimation;
                    if (lib != null) _secondary.Add(lib);
                }
            }
            if (_windyLibField != null)
            {
                foreach (var hc in Resources.FindObjectsOfTypeAll<HeroAnimationController>())
                {
                    if (hc == null) continue;
                    var lib = _windyLibField.GetValue(hc) as tk2dSpriteAnimation;
                    if (lib != null) _secondary.Add(lib);
                }
            }

            // The secondary set must be complete before this loop, because each clip's Real count
            // reads it.
            foreach (var lib in Resources.FindObjectsOfTypeAll<tk2dSpriteAnimation>())
            {
                if (lib == null || lib.clips == null) continue;
                bool secondary = _secondary.Contains(lib);
                foreach (var clip in lib.clips)
                {
                    if (clip == null || string.IsNullOrEmpty(clip.name)) continue;
                    // Recorded before the collection check, so clips with no vanilla frame still
                    // get a library but are never counted as twins. A clip object held by two
                    // libraries ends up mapped to the last one visited.
                    _libOf[clip] = lib;

                    var coll = FirstCollectionName(clip);
                    if (coll == null) continue;
                    // Lowercased, so names differing only in case count as twins. A clip sharing a
                    // name but drawing from another first collection is not a twin.
                    var key = (clip.name.ToLowerInvariant(), coll.ToLowerInvariant());
                    _twins.TryGetValue(key, out var c);
                    // An absent key leaves c at (0, 0), so the first copy stores (1, 1) or (1, 0).
                    _twins[key] = (c.Copies + 1, c.Real + (secondary ? 0 : 1));
                }
            }

            Plugin.Logger.LogDebug(
                $"[AnimIndex] {_libOf.Count} clip(s), {_secondary.Count} secondary librar(ies) " +
                $"in {sw.Elapsed.TotalMilliseconds:F1} ms.");
        }

        // ---------------------------------------------------------------
        // Vanilla frames
        // ---------------------------------------------------------------

        /// <summary>
        /// The frame's VANILLA collection and sprite, with a shadow replacement
        /// collection resolved back to the frame it replaced.
        /// </summary>
        internal static bool VanillaFrame(tk2dSpriteAnimationClip clip, int i,
            out tk2dSpriteCollectionData coll, out int spriteId)
        {
            coll = null;
            spriteId = -1;
            // The unsigned cast rejects a negative index in the same comparison as one past the
            // end.
            if (clip?.frames == null || (uint)i >= (uint)clip.frames.Length) return false;
            var f = clip.frames[i];
            if (f == null) return false;
            coll = f.spriteCollection;
            spriteId = f.spriteId;
            if (coll == null) return false;

            // A shadow frame whose original cannot be recovered counts as not vanilla. When it is
            // found, coll and spriteId are overwritten with the original's.
            if (AppliqueLoader.IsShadowCollection(coll)
                && !AppliqueLoader.TryGetReplacedFrame(clip, i, out coll, out spriteId))
                return false;

            // Checked after resolution, because callers index spriteDefinitions with spriteId
            // without checking again.
            return coll != null && coll.spriteDefinitions != null
                && spriteId >= 0 && spriteId < coll.spriteDefinitions.Length;
        }

        /// <summary>
        /// The first frame that resolves, not necessarily frame 0. Null makes HasTwin false and
        /// WorkspaceStem plain.
        /// </summary>
        internal static string FirstCollectionName(tk2dSpriteAnimationClip clip)
        {
            if (clip?.frames == null) return null;
            for (int i = 0; i < clip.frames.Length; i++)
                if (VanillaFrame(clip, i, out var c, out _)) return c.name;
            return null;
        }

        // ---------------------------------------------------------------
        // Spelling: sprite -> clip
        // ---------------------------------------------------------------

        /// <summary>
        /// Every vanilla sprite name the clip's frames use, compared without
        /// regard to case.
        /// </summary>
        internal static HashSet<string> SpriteNames(tk2dSpriteAnimationClip clip)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (clip?.frames == null) return set;
            for (int i = 0; i < clip.frames.Length; i++)
            {
                if (!VanillaFrame(clip, i, out var coll, out var sid)) continue;
                var def = coll.spriteDefinitions[sid];
                if (def != null && !string.IsNullOrEmpty(def.name)) set.Add(def.name);
            }
            return set;
        }

        /// <summary>
        /// Refreshed on a scene change only, so within one scene the index is never aged out here.
        /// </summary>
        internal static string LibraryName(tk2dSpriteAnimationClip clip)
        {
            RefreshForRoom();
            return clip != null && _libOf.TryGetValue(clip, out var lib) && lib != null
                ? lib.name : null;
        }

        /// <summary>
        /// The same question from the other end: which other known clips DRAW
        /// the given (collection, sprite) pairs, keyed by pair. Frames drawn
        /// through a shadow collection are skipped, and each clip is listed
        /// once per pair.
        /// </summary>
        internal static Dictionary<(string, string), List<tk2dSpriteAnimationClip>>
            OtherClipsDrawing(tk2dSpriteAnimationClip clip,
                HashSet<(string, string)> sprites)
        {
            var found = new Dictionary<(string, string), List<tk2dSpriteAnimationClip>>();
            // An empty request returns without touching the index.
            if (sprites.Count == 0) return found;
            // Refreshed by age only, so results can lag a scene change by up to one second.
            Refresh(1f);

            foreach (var other in _libOf.Keys)
            {
                if (other == clip || other.frames == null) continue;
                for (int i = 0; i < other.frames.Length; i++)
                {
                    var f = other.frames[i];
                    if (f == null || f.spriteCollection == null) continue;
                    // Frames drawn through a shadow collection are left out here rather than
                    // resolved back to their original.
                    if (AppliqueLoader.IsShadowCollection(f.spriteCollection)) continue;
                    if (!VanillaFrame(other, i, out var coll, out var sid)) continue;

                    var def = coll.spriteDefinitions[sid];
                    if (def == null || string.IsNullOrEmpty(def.name)) continue;

                    // Keys are lowercased, so the returned dictionary is keyed in lower case.
                    var key = (coll.name.ToLowerInvariant(), def.name.ToLowerInvariant());
                    if (!sprites.Contains(key)) continue;
                    if (!found.TryGetValue(key, out var list))
                        found[key] = list = new List<tk2dSpriteAnimationClip>();
                    // A clip drawing the same sprite in several frames is listed only once.
                    if (!list.Contains(other)) list.Add(other);
                }
            }
            return found;
        }

        // ---------------------------------------------------------------
        // Names
        // ---------------------------------------------------------------

        /// <summary>What a shared NAME is shown as: `Name (Library)`.</summary>
        internal static string DisplayName(tk2dSpriteAnimationClip clip)
            => HasTwin(clip) ? clip.name + " (" + LibraryName(clip) + ")" : clip.name;

        /// <summary>
        /// Copies includes secondary copies, so DisplayName tags every copy of a shared pair, even
        /// the one WorkspaceStem leaves plain.
        /// </summary>
        internal static bool HasTwin(tk2dSpriteAnimationClip clip)
        {
            if (clip == null) return false;
            RefreshForRoom();
            var coll = FirstCollectionName(clip);
            return coll != null
                && _twins.TryGetValue((clip.name.ToLowerInvariant(), coll.ToLowerInvariant()), out var c)
                && c.Copies > 1;
        }

        /// <summary>
        /// The name an entry is saved under.
        ///
        /// A clip whose (name, first collection) pair is held only once keeps
        /// its plain name. Where the pair is shared, the single copy in a
        /// non-secondary library keeps the plain name too; every other copy is
        /// saved as `Name (Library)`.
        /// </summary>
        internal static string WorkspaceStem(tk2dSpriteAnimationClip clip)
        {
            if (clip == null) return null;
            RefreshForRoom();
            var coll = FirstCollectionName(clip);
            if (coll == null
                || !_twins.TryGetValue((clip.name.ToLowerInvariant(), coll.ToLowerInvariant()), out var cnt)
                || cnt.Copies < 2) return clip.name;

            // The only copy outside the secondary libraries keeps the plain stem.
            _libOf.TryGetValue(clip, out var own);
            // Plain stem for the single non-secondary copy: with three copies of "Run", two in
            // secondary libraries, Copies is 3 and Real is 1, so only the third keeps "Run". With
            // Real at 2, every copy gets a suffix.
            if (!(own != null && _secondary.Contains(own)) && cnt.Real == 1)
                return clip.name;
            // A clip absent from the index has no library to append, so it falls back to the plain
            // name.
            if (own == null)
                return clip.name;

            return clip.name + " (" + own.name + ")";
        }
    }
}
