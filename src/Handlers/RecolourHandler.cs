/*
 * Recolours the active scene from per-scene rule files and recolours sprites everywhere from
 * global rule files. LoadRules merges the active packs' files and the working folder's file into
 * one cached SceneRules. ApplyToScene then writes the new colours to SpriteRenderers,
 * ParticleSystems and the ambient lighting, storing each original value in _applied, _appliedPs or
 * the ambient fields. RestoreAll writes those originals back and empties the stores, and every
 * preview, rule edit, reload and scene unload runs it before applying again. The global rules
 * follow a separate path: TickGlobal alternates throttled searches with a walk capped at 0.5 ms
 * per tick, tracks each tint it writes, and EnforceGlobal checks every tracked renderer once per
 * frame to keep, move or release its tint.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using Stitchwork.Packs;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.SceneManagement;
using SceneObject = UnityEngine.Object;

namespace Stitchwork.Handlers
{
    // Recolouring: <pack>/Recolor/<scene>.txt rules, "oldhex -> newhex" with
    // an optional tolerance as third field ("oldhex -> newhex 0.10"); lines
    // that are not rules are ignored. Each pack's files load in activation
    // order; among packs the first rule for an OLD colour stays. The working
    // folder's Recolor/ loads last and wins over the packs. "particle: "
    // lines hold the particle rules, "group:" lines limit the renderer rules
    // to objects whose hierarchy path contains the group.
    //
    // Particle rules cover a scene's particle systems: the start colour, and
    // the colour-over-lifetime gradient when a particle system enables it
    // (white keys there stay as they are).
    //
    // Ambient: a scene's file may carry an "ambient: #RRGGBB" line, which
    // overrides the scene's ambient lighting. TryGetRootAmbient reads the
    // working folder's own line, for the editor.
    //
    // Every recolour snapshots the renderer's current colour, so RestoreAll
    // runs before rules are applied again (Reload, previews, scene unload).
    //
    // Global: _global.txt (packs and the working folder merged, the root
    // winning an equal OLD) applies to every SpriteRenderer and tk2d sprite.
    // The search for renderers is paced and the walk over the results is
    // time-budgeted, so no single frame carries a whole sweep.
    internal static class RecolourHandler
    {
        /// <summary>
        /// Prefers &lt;pack&gt;/Recolor and falls back to &lt;pack&gt;/Recolour only when that
        /// folder exists and Recolor does not. When neither exists it still returns the Recolor
        /// path; callers check File.Exists, so such a pack simply contributes no rules. The note is
        /// logged once per pack path, and the set ignores case.
        /// </summary>
        internal static string PackFolder(string packPath)
        {
            string dir = Path.Combine(packPath, Folder);
            if (Directory.Exists(dir)) return dir;
            string old = Path.Combine(packPath, OldFolder);
            if (!Directory.Exists(old)) return dir;
            // Content that predates the folder's rename: kept loading, with
            // a one-time note to the pack's author.
            if (_oldFolderNoted.Add(packPath))
                Plugin.Logger.LogInfo(
                    $"[Recolour] '{PackManager.GetPackName(packPath)}' keeps its color rules in " +
                    $"{OldFolder}/: they load from there. The pack's creator can rename the folder " +
                    $"to {Folder}/.");
            return old;
        }

        // Packs already told about their old folder name, one note each.
        private static readonly HashSet<string> _oldFolderNoted =
            new(StringComparer.OrdinalIgnoreCase);

        // Recolour/ -> Recolor/ in the working folder, once at startup, for
        // owners who kept their own files under the old name. A failed
        // rename (a file open elsewhere at that moment) is retried next
        // start.
        public static void AdoptOldFolder()
        {
            // Runs only when the old folder exists. If both folders exist nothing is merged: the
            // owner is warned and only Recolor/ loads.
            string old = Path.Combine(Plugin.BasePath, OldFolder);
            string current = Path.Combine(Plugin.BasePath, Folder);
            if (!Directory.Exists(old)) return;
            if (Directory.Exists(current))
            {
                Plugin.Logger.LogWarning(
                    "[Recolour] Recolour/ and Recolor/ both exist in the working folder: " +
                    "only Recolor/ loads. Move the files to keep into it.");
                return;
            }
            try
            {
                // Only IO and access errors are caught, leaving the old folder where it is; any
                // other exception propagates to the caller.
                Directory.Move(old, current);
                Plugin.Logger.LogInfo("[Recolour] Renamed the working folder's Recolour/ to Recolor/.");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Plugin.Logger.LogWarning(
                    $"[Recolour] Could not rename Recolour/ to Recolor/ ({e.Message}). Close the files, then rename it.");
            }
        }

        /// <summary>
        /// One global tint. From is the colour before the tint, and a release restores its RGB.
        /// Written is the colour last written, which shows whether the tint is still on screen.
        /// Rule is compared by reference against the effective list. SpriteRef (SpriteRenderer) or
        /// TkSpriteId (tk2d sprite) records the sprite at tint time, and a change of sprite
        /// releases the tint.
        /// </summary>
        private sealed class TrackedTint
        {
            public Color From;
            public Color Written;
            public Rule Rule;
            public Sprite SpriteRef;
            public int TkSpriteId;
        }

        /// <summary>
        /// A per-channel absolute difference on Unity's 0..1 scale: 0.05 is about 12.75 steps of
        /// 255, so #FF0000 and #F40000 (11 steps apart) match.
        /// </summary>
        public const float DefaultTolerance = 0.05f;
        public const string Folder = "Recolor";
        private const string OldFolder = "Recolour";

        /// <summary>
        /// Old and New carry alpha as well; a six-digit hex gives alpha 1. Tol is clamped to
        /// 0.001..0.5 when it is parsed from a file.
        /// </summary>
        private sealed class Rule
        {
            public Color Old;
            public Color New;
            public float Tol = DefaultTolerance;
            public string Source;   // pack path, null for the working folder and previews
        }

        // SpriteRenderer instanceId -> original colour, so restores are exact.
        private static readonly Dictionary<int, (SpriteRenderer sr, Color vanilla)> _applied = new();

        // Particle systems, same shape: the start colour and, separately, the
        // colour over lifetime's own value when a rule changed it.
        private static readonly Dictionary<int, (ParticleSystem ps, ParticleSystem.MinMaxGradient vanilla,
            ParticleSystem.MinMaxGradient? cv)> _appliedPs = new();

        public static bool ReloadRequested;

        /// <summary>
        /// The merged rules for _rulesScene, or null when no rule file exists for that scene in any
        /// pack or the working folder. Setting _rulesScene to null forces the next ApplyToScene to
        /// read the files again.
        /// </summary>
        private static SceneRules _rules;
        private static string _rulesScene;
        /// <summary>
        /// The editor's hover rule. It goes first in the effective renderer list and hides file
        /// rules with a near OLD colour.
        /// </summary>
        private static Rule _preview;
        private static Rule _previewParticle;
        /// <summary>
        /// When set, this wins over the scene file's ambient line.
        /// </summary>
        private static Color? _previewAmbient;

        // Ambient lighting. The snapshot is taken at the first application
        // after a restore, so vanilla comes from here.
        private static bool _ambientApplied;
        /// <summary>
        /// Meaningful only while _ambientApplied is true; RestoreAll writes these four back.
        /// </summary>
        private static Color _ambVanLight;
        private static Color _ambVanSky;
        private static Color _ambVanEquator;
        private static Color _ambVanGround;

        /// <summary>
        /// Counts scene-rule recolours only; globally tracked tints are counted by
        /// GlobalTrackedCount.
        /// </summary>
        public static int AppliedCount => _applied.Count + _appliedPs.Count;

        /// <summary>
        /// For example, scene "Town" maps to &lt;BasePath&gt;/Recolor/Town.txt. Every editor write
        /// and remove for a scene goes to this file only.
        /// </summary>
        public static string RootFileFor(string scene)
            => Path.Combine(Plugin.BasePath, Folder, scene + ".txt");

        // Per-scene-load state is gone with the scene: the first rule pass
        // of the next scene re-reads its own files. The global sweep starts
        // over.
        public static void OnSceneUnloaded()
        {
            // The restore runs first so the stored originals are written back while the renderers
            // still exist. The global tracked sets are not cleared here; EnforceGlobal drops
            // entries whose renderer has been destroyed.
            RestoreAll();
            _rules = null;
            _rulesScene = null;
            _preview = null;
            _previewParticle = null;
            ResetGlobalSweep();
        }

        // Objects under DontDestroyOnLoad are not the scene's own and get no
        // scene rules.
        internal static bool SceneOwned(GameObject go)
            => !string.Equals(go.scene.name, "DontDestroyOnLoad", StringComparison.Ordinal);

        /// <summary>
        /// RestoreAll must come first. ApplyToScene skips any renderer already in _applied, so
        /// without the restore nothing would change, and the new snapshots would hold our own
        /// colours instead of the originals.
        /// </summary>
        public static void Reload()
        {
            RestoreAll();
            _rules = null;
            _rulesScene = null;
            ApplyToScene();
            ReloadGlobal();
        }

        public static void ApplyToScene()
        {
            // The target is the active scene; an unnamed scene gets nothing.
            Scene s = SceneManager.GetActiveScene();
            string scene = s.name;
            if (string.IsNullOrEmpty(scene)) return;
            // The files are read only when the scene changes or the cache was reset, so repeated
            // calls for one scene reuse the parsed rules.
            if (!string.Equals(_rulesScene, scene, StringComparison.Ordinal))
            {
                _rules = LoadRules(scene);
                _rulesScene = scene;
            }
            List<Rule> eff = EffectiveRendererRules();
            if (eff.Count > 0)
                foreach (SpriteRenderer sr in SceneObject.FindObjectsByType<SpriteRenderer>(
                             FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    // A null check catches objects destroyed during the search. DontDestroyOnLoad
                    // objects are skipped.
                    if (sr == null || !SceneOwned(sr.gameObject)) continue;
                    int id = sr.GetInstanceID();
                    // Skipping keeps the first snapshot as the original; a second pass over a
                    // recoloured renderer would otherwise store our colour as its vanilla.
                    if (_applied.ContainsKey(id)) continue;   // ours, restore first
                    Color c = sr.color;
                    // The first rule in list order that matches wins, and the preview comes first.
                    // Example: colour (0.50,0.20,0.20,1) against OLD (0.53,0.20,0.20,1) with
                    // tolerance 0.05 gives differences of 0.03, so it matches.
                    foreach (Rule r in eff)
                        if (Match(c, r.Old, r.Tol))
                        {
                            // Groups are checked only after a colour match, so the hierarchy path
                            // is built only for candidates. A renderer outside every group breaks
                            // out of the loop, so later rules are not tried on it and it stays
                            // unchanged.
                            if (_rules != null && _rules.Groups.Count > 0
                                && !InGroups(sr.transform)) break;
                            // The original colour is recorded before the write, so RestoreAll can
                            // put back exactly the colour that was there.
                            _applied[id] = (sr, c);
                            sr.color = r.New;
                            break;
                        }
                }
            List<Rule> effPs = EffectiveParticleRules();
            if (effPs.Count > 0)
                foreach (ParticleSystem ps in SceneObject.FindObjectsByType<ParticleSystem>(
                             FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (ps == null || !SceneOwned(ps.gameObject)) continue;
                    int id = ps.GetInstanceID();
                    if (_appliedPs.ContainsKey(id)) continue;   // already recoloured

                    // Unity's module structs write through to the particle system, so assigning
                    // main.startColor below changes ps itself.
                    ParticleSystem.MainModule main = ps.main;
                    ParticleSystem.MinMaxGradient vanillaStart = main.startColor;

                    ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                    // The lifetime colour is read only from an enabled module, so a disabled
                    // module is never remapped or recorded.
                    bool hasCol = col.enabled;
                    ParticleSystem.MinMaxGradient vanillaCol = hasCol ? col.color : default;

                    // Only a gradient a rule changed is written; the snapshot
                    // keeps the colour over lifetime only then, so a restore
                    // leaves an untouched module alone.
                    ParticleSystem.MinMaxGradient nStart =
                        Remap(vanillaStart, effPs, false, out bool startChanged);
                    // Stays false when the module is disabled, because Remap is not called for it
                    // then.
                    bool colChanged = false;
                    ParticleSystem.MinMaxGradient nCol =
                        hasCol ? Remap(vanillaCol, effPs, true, out colChanged) : default;

                    // A system that no rule touched is not recorded, so a later pass with other
                    // rules (a preview, say) can still recolour it.
                    if (startChanged || colChanged)
                    {
                        // cv is null when only the start colour changed, and RestoreAll then
                        // leaves the lifetime module alone.
                        _appliedPs[id] = (ps, vanillaStart,
                            colChanged ? (ParticleSystem.MinMaxGradient?)vanillaCol : null);
                        if (startChanged) main.startColor = nStart;
                        if (colChanged) col.color = nCol;
                    }
                }
            // The ambient preview beats the file's ambient. When neither is set, the lighting is
            // not written at all.
            Color? c2 = _previewAmbient ?? _rules?.Ambient;
            if (c2.HasValue) ApplyAmbient(c2.Value);
        }

        // The vanilla lighting is captured at the first application after a
        // restore, so a later call never takes one of our own values for
        // vanilla.
        private static void ApplyAmbient(Color c)
        {
            // The flag is cleared only by RestoreAll. Repeated applications between two restores
            // therefore keep the first snapshot, and only the colour is written again.
            if (!_ambientApplied)
            {
                SnapshotAmbientVanilla();
                _ambientApplied = true;
            }
            ApplyAmbientValues(c);
        }

        private static void SnapshotAmbientVanilla()
        {
            // All four values are stored even though one colour is applied to all of them, so a
            // restore returns each to its own original.
            _ambVanLight = RenderSettings.ambientLight;
            _ambVanSky = RenderSettings.ambientSkyColor;
            _ambVanEquator = RenderSettings.ambientEquatorColor;
            _ambVanGround = RenderSettings.ambientGroundColor;
        }

        private static void ApplyAmbientValues(Color c)
        {
            // One colour on sky, equator and ground leaves a trilight setup with no gradient. The
            // three shader globals are written alongside RenderSettings.
            RenderSettings.ambientLight = c;
            RenderSettings.ambientSkyColor = c;
            RenderSettings.ambientEquatorColor = c;
            RenderSettings.ambientGroundColor = c;
            Shader.SetGlobalColor("unity_AmbientSky", c);
            Shader.SetGlobalColor("unity_AmbientEquator", c);
            Shader.SetGlobalColor("unity_AmbientGround", c);
        }

        // When something else changed the lighting, that value becomes the
        // vanilla to restore and the rule's colour is written again.
        public static void EnforceAmbient()
        {
            // Active only after an application. Only ambientLight is compared with the wanted
            // colour. Example: the game sets a grey ambient after our write; grey becomes the
            // stored original, our colour is written again, and a later RestoreAll brings back the
            // grey.
            if (!_ambientApplied) return;
            Color? c = _previewAmbient ?? _rules?.Ambient;
            if (!c.HasValue) return;
            Color want = c.Value;
            if (RenderSettings.ambientLight == want) return;
            SnapshotAmbientVanilla();
            ApplyAmbientValues(want);
        }

        private static void RestoreAll()
        {
            // Entries whose renderer was destroyed are skipped but still cleared with the rest.
            foreach ((SpriteRenderer sr, Color vanilla) in _applied.Values)
                if (sr != null) sr.color = vanilla;
            _applied.Clear();
            foreach ((ParticleSystem ps, ParticleSystem.MinMaxGradient start,
                      ParticleSystem.MinMaxGradient? col) in _appliedPs.Values)
                if (ps != null)
                {
                    ParticleSystem.MainModule main = ps.main;
                    // Writing through the module struct restores the system's start colour.
                    main.startColor = start;
                    // The colour over lifetime is snapshotted only when a rule
                    // changed it, so only then is it written back.
                    if (col.HasValue)
                    {
                        ParticleSystem.ColorOverLifetimeModule cm = ps.colorOverLifetime;
                        cm.color = col.Value;
                    }
                }
            _appliedPs.Clear();
            // Clearing the flag makes the next ApplyAmbient take a fresh snapshot of the lighting.
            if (_ambientApplied)
            {
                RenderSettings.ambientLight = _ambVanLight;
                RenderSettings.ambientSkyColor = _ambVanSky;
                RenderSettings.ambientEquatorColor = _ambVanEquator;
                RenderSettings.ambientGroundColor = _ambVanGround;
                Shader.SetGlobalColor("unity_AmbientSky", _ambVanSky);
                Shader.SetGlobalColor("unity_AmbientEquator", _ambVanEquator);
                Shader.SetGlobalColor("unity_AmbientGround", _ambVanGround);
                _ambientApplied = false;
            }
        }

        // Editor support: hover preview (applied over the file rules, which
        // stay on for the other rows) and rule writing.
        public static void SetPreview(Color oldC, Color newC, float tol = DefaultTolerance)
        {
            // Each call restores everything and reapplies. Files are not re-read because the scene
            // is unchanged, so hovering costs one full pass over the scene's renderers and
            // particle systems.
            _preview = new Rule { Old = oldC, New = newC, Tol = tol };
            RestoreAll();
            ApplyToScene();
        }

        // Also drops the global preview, so leaving the editor never leaves
        // one running.
        public static void ClearPreview()
        {
            // The global preview is cleared unconditionally. The scene restore and reapply run
            // only when a scene-level preview (renderer, particle or ambient) was active. Global
            // tints that came from the preview rule are released by the next EnforceGlobal, since
            // that rule is no longer in the effective list.
            ClearGlobalPreview();
            if (_preview == null && _previewParticle == null && !_previewAmbient.HasValue) return;
            _preview = null;
            _previewParticle = null;
            _previewAmbient = null;
            RestoreAll();
            ApplyToScene();
        }

        public static void SetParticlePreview(Color oldC, Color newC, float tol = DefaultTolerance)
        {
            // The same pattern as SetPreview, for EffectiveParticleRules.
            _previewParticle = new Rule { Old = oldC, New = newC, Tol = tol };
            RestoreAll();
            ApplyToScene();
        }

        public static Color? AmbientPreview => _previewAmbient;

        /// <summary>
        /// The restore puts back the original lighting; the reapply then uses the file's ambient
        /// line if there is one.
        /// </summary>
        public static void ClearAmbientPreview()
        {
            if (!_previewAmbient.HasValue) return;
            _previewAmbient = null;
            RestoreAll();
            ApplyToScene();
        }

        /// <summary>
        /// The restore before the reapply means the snapshot is taken from the scene's own
        /// lighting, not from an earlier preview.
        /// </summary>
        public static void SetAmbientPreview(Color c)
        {
            _previewAmbient = c;
            RestoreAll();
            ApplyToScene();
        }

        // The scene's vanilla ambient colour, no matter what is applied
        // right now: the snapshot while a rule is in effect, the live
        // colour otherwise.
        public static Color CurrentAmbientVanilla => _ambientApplied
            ? _ambVanLight : RenderSettings.ambientLight;

        /// <summary>
        /// Writes only the working folder's file, so after Reload the new rule wins over any pack
        /// rule for that OLD colour.
        /// </summary>
        public static void WriteRule(string scene, Color oldC, Color newC)
        {
            UpsertRuleLine(RootFileFor(scene), oldC, newC);
            _preview = null;
            Reload();
        }

        /// <summary>
        /// Does nothing when no matching line exists. A pack rule for the same colour applies again
        /// after the reload.
        /// </summary>
        public static void RemoveRule(string scene, Color oldC)
        {
            if (!RemoveRuleLine(RootFileFor(scene), oldC)) return;
            _preview = null;
            Reload();
        }

        // Particle rules are "particle: " lines in the same per-scene file.
        public static void WriteParticleRule(string scene, Color oldC, Color newC)
        {
            // Goes to the same per-scene file as a "particle: " line; renderer lines for the same
            // colour are left alone.
            UpsertRuleLine(RootFileFor(scene), oldC, newC, particle: true);
            _previewParticle = null;
            Reload();
        }

        public static void RemoveParticleRule(string scene, Color oldC)
        {
            if (!RemoveRuleLine(RootFileFor(scene), oldC, particle: true)) return;
            _previewParticle = null;
            Reload();
        }

        /// <summary>
        /// The line is written without a tolerance field, so it reloads with the default 0.05;
        /// replacing a line that had its own tolerance drops that tolerance. A matching line keeps
        /// its position. Every other line, including group and ambient lines, is written back
        /// unchanged. ToHex writes eight digits, so the alpha is saved too.
        /// </summary>
        private static void UpsertRuleLine(string file, Color oldC, Color newC,
            bool particle = false)
        {
            // The directory is created first, so the first rule for a scene also creates the
            // working folder's Recolor/.
            IOUtil.EnsureDirectoryExists(Path.GetDirectoryName(file));
            List<string> lines = File.Exists(file)
                ? new List<string>(File.ReadAllLines(IOUtil.LongSafe(file))) : new List<string>();
            string target = (particle ? "particle: " : "") + ToHex(oldC) + " -> " + ToHex(newC);
            int idx = FindRuleLine(lines, oldC, particle);
            if (idx >= 0) lines[idx] = target; else lines.Add(target);
            File.WriteAllLines(IOUtil.LongSafe(file), lines);
        }

        /// <summary>
        /// Removes only the first matching line. Returns false, and writes nothing, when the file
        /// or the line is missing.
        /// </summary>
        private static bool RemoveRuleLine(string file, Color oldC, bool particle = false)
        {
            if (!File.Exists(file)) return false;
            List<string> lines = new(File.ReadAllLines(IOUtil.LongSafe(file)));
            int idx = FindRuleLine(lines, oldC, particle);
            if (idx < 0) return false;
            lines.RemoveAt(idx);
            File.WriteAllLines(IOUtil.LongSafe(file), lines);
            return true;
        }

        /// <summary>
        /// Covers scene-rule recolours only; global tints are answered by TryGetGlobalFrom.
        /// </summary>
        public static bool TryGetVanilla(int rendererId, out Color vanilla)
        {
            if (_applied.TryGetValue(rendererId, out var rec))
            { vanilla = rec.vanilla; return true; }
            vanilla = default;
            return false;
        }

        /// <summary>
        /// Reads the working folder's file directly on each call, ignores pack files, and drops
        /// each rule's tolerance.
        /// </summary>
        public static List<(Color Old, Color New)> GetRootRules(string scene)
        {
            var result = new List<(Color, Color)>();
            string file = RootFileFor(scene);
            if (!File.Exists(file)) return result;
            foreach (string line in File.ReadAllLines(IOUtil.LongSafe(file)))
                if (TryParseRuleLine(line, out bool particle, out Rule r) && !particle)
                    result.Add((r.Old, r.New));
            return result;
        }

        // The working folder's own particle rules.
        public static List<(Color Old, Color New)> GetRootParticleRules(string scene)
        {
            var result = new List<(Color, Color)>();
            string file = RootFileFor(scene);
            if (!File.Exists(file)) return result;
            foreach (string line in File.ReadAllLines(IOUtil.LongSafe(file)))
                if (TryParseRuleLine(line, out bool particle, out Rule r) && particle)
                    result.Add((r.Old, r.New));
            return result;
        }

        // The line whose OLD matches, within the rule's tolerance (at least
        // the default), in the same list (particle or renderer).
        private static int FindRuleLine(List<string> lines, Color oldC, bool particle = false)
        {
            // Example: a line with tolerance 0.02 is still found for a colour 0.04 away, because
            // the search uses max(0.02, 0.05). The particle flag must be equal, so a renderer rule
            // and a particle rule for the same colour are separate lines.
            for (int i = 0; i < lines.Count; i++)
                if (TryParseRuleLine(lines[i], out bool p, out Rule r)
                    && p == particle
                    && Match(r.Old, oldC, Mathf.Max(r.Tol, DefaultTolerance))) return i;
            return -1;
        }

        // All distinct colours of a particle system, from its vanilla
        // snapshot when the scene is recoloured (live otherwise), empty for
        // a null ps.
        public static List<Color> ParticleColours(ParticleSystem ps)
        {
            // For the editor. Taking the stored original when the system is recoloured means the
            // editor always lists the colours the rules are written against.
            var list = new List<Color>();
            if (ps == null) return list;
            ParticleSystem.MinMaxGradient start;
            ParticleSystem.MinMaxGradient? col = null;
            // e.cv is null when the lifetime module was not changed; the live module is then read
            // below if it is enabled.
            if (_appliedPs.TryGetValue(ps.GetInstanceID(), out var e))
            { start = e.vanilla; col = e.cv; }
            else
                start = ps.main.startColor;
            // A disabled module contributes nothing to the screen, so it
            // adds no colours either.
            if (!col.HasValue && ps.colorOverLifetime.enabled) col = ps.colorOverLifetime.color;
            // Start colours are listed with white included, and lifetime colours with white left
            // out, mirroring how ApplyToScene remaps each of them.
            AddColours(list, start, false);
            if (col.HasValue) AddColours(list, col.Value, true);
            return list;
        }

        /// <summary>
        /// Add drops any colour within 0.05 of one already listed, so near-identical keys appear
        /// once.
        /// </summary>
        private static void AddColours(List<Color> list, ParticleSystem.MinMaxGradient g, bool skipWhite)
        {
            void Add(Color c)
            {
                if (skipWhite && IsWhite(c)) return;
                foreach (Color e in list)
                    if (Match(e, c, DefaultTolerance)) return;
                list.Add(c);
            }
            switch (g.mode)
            {
                // RandomColor keeps its colours in a gradient, so it is read like Gradient.
                case ParticleSystemGradientMode.Color: Add(g.color); break;
                case ParticleSystemGradientMode.TwoColors:
                    Add(g.colorMin);
                    Add(g.colorMax);
                    break;
                case ParticleSystemGradientMode.Gradient:
                case ParticleSystemGradientMode.RandomColor:
                    AddGradientColours(g.gradient, Add);
                    break;
                case ParticleSystemGradientMode.TwoGradients:
                    AddGradientColours(g.gradientMin, Add);
                    AddGradientColours(g.gradientMax, Add);
                    break;
            }
        }

        /// <summary>
        /// Alpha is forced to 1, so keys that differ only in alpha merge into one entry, matching
        /// MapGradient, which also ignores alpha.
        /// </summary>
        private static void AddGradientColours(Gradient gr, Action<Color> add)
        {
            if (gr == null) return;
            foreach (GradientColorKey k in gr.colorKeys)
                add(new Color(k.color.r, k.color.g, k.color.b, 1f));
        }

        /// <summary>
        /// Each channel must be at least 0.98 (about 250 of 255); alpha is ignored.
        /// </summary>
        private static bool IsWhite(Color c)
            => c.r >= 0.98f && c.g >= 0.98f && c.b >= 0.98f;

        /// <summary>
        /// Groups restrict only the Renderer rules, because InGroups is used only in the
        /// SpriteRenderer loop. Ambient is null when no file has a valid ambient line.
        /// </summary>
        private sealed class SceneRules
        {
            public readonly List<Rule> Renderer = new();
            public readonly List<Rule> Particle = new();
            public readonly List<string> Groups = new();
            public Color? Ambient;
        }

        /// <summary>
        /// Looked up by name through reflection. It is null when the running Unity has no such
        /// property, and MapGradient then skips copying it.
        /// </summary>
        private static readonly PropertyInfo GradientColorSpace =
            typeof(Gradient).GetProperty("colorSpace");

        /// <summary>
        /// With no preview, the cached list itself is returned and must not be modified. With a
        /// preview, a new list is built. Example: preview OLD #FF0000 (tolerance 0.05) against file
        /// rule #F80000 (tolerance 0.02): max is 0.05 and the red difference is 7/255, about 0.027,
        /// so the file rule is left out.
        /// </summary>
        private static List<Rule> EffectiveRendererRules()
        {
            if (_preview == null)
                return _rules == null ? new List<Rule>() : _rules.Renderer;
            var list = new List<Rule> { _preview };
            if (_rules != null)
                foreach (Rule r in _rules.Renderer)
                    if (!Match(r.Old, _preview.Old, Mathf.Max(r.Tol, _preview.Tol))) list.Add(r);
            return list;
        }

        /// <summary>
        /// Returns null only when no file exists anywhere; an existing file with no rules gives an
        /// empty SceneRules. The "recolour" conflicts are cleared first, so they describe this load
        /// only.
        /// </summary>
        private static SceneRules LoadRules(string scene)
        {
            // A rule already loaded for this OLD colour, within either rule's
            // tolerance.
            Rule FindNear(List<Rule> list, Rule r)
            {
                // Uses the larger of the two tolerances, so a broad rule captures a narrow one
                // either way round.
                foreach (Rule c in list)
                    if (Match(c.Old, r.Old, Mathf.Max(c.Tol, r.Tol))) return c;
                return null;
            }

            ConflictTracker.ClearTypes("recolour");
            SceneRules rules = null;
            string ambientSource = null;
            var renderer = new List<Rule>();
            var particle = new List<Rule>();

            // rules is created on the first file that exists, which is what separates "no files"
            // (null) from "no rules".
            void LoadFile(string file, string source, bool rootWins)
            {
                if (!File.Exists(file)) return;
                rules ??= new SceneRules();
                foreach (string raw in File.ReadAllLines(IOUtil.LongSafe(file)))
                {
                    string line = raw.Trim();
                    if (line.Length == 0) continue;

                    if (line.StartsWith("group:", StringComparison.OrdinalIgnoreCase))
                    {
                        // 6 is the length of "group:".
                        string g = line.Substring(6).Trim();
                        // Duplicates are removed case-sensitively, although InGroups matches
                        // case-insensitively.
                        if (g.Length > 0 && !rules.Groups.Contains(g)) rules.Groups.Add(g);
                        continue;
                    }

                    // "ambient: #RRGGBB" sets the scene's ambient lighting.
                    if (line.StartsWith("ambient:", StringComparison.OrdinalIgnoreCase))
                    {
                        // 8 is the length of "ambient:". A line whose colour does not parse is
                        // ignored.
                        if (TryParseHex(line.Substring(8).Trim(), out Color c))
                        {
                            // Among packs, the first ambient stays; the working folder replaces
                            // it. A conflict is recorded only when the colours differ byte for
                            // byte, so identical lines in several packs raise nothing.
                            if (rules.Ambient.HasValue == false || rootWins)
                            {
                                if (rules.Ambient.HasValue && !SameColour(rules.Ambient.Value, c))
                                    ConflictTracker.Record("recolour", scene + "/ambient",
                                        null, ambientSource, null, null, null);
                                rules.Ambient = c;
                                ambientSource = source;
                            }
                            else if (!SameColour(rules.Ambient.Value, c))
                                ConflictTracker.Record("recolour", scene + "/ambient",
                                    ambientSource, source, null, null, null);
                        }
                        continue;
                    }

                    // The source is kept for conflict records and is null for the working folder.
                    if (!TryParseRuleLine(line, out bool isParticle, out Rule r)) continue;
                    r.Source = source;
                    List<Rule> list = isParticle ? particle : renderer;
                    // Example: pack A has #FF0000 -> #00FF00 and pack B has #FE0000 -> #0000FF.
                    // The difference is 1/255, about 0.004, which is within 0.05, so B's rule is
                    // dropped and a conflict is recorded because the NEW colours differ.
                    Rule existing = FindNear(list, r);
                    if (existing == null) { list.Add(r); continue; }
                    if (rootWins)
                    {
                        // The root rule takes the pack rule's slot, keeping its place in the
                        // first-match order.
                        if (!SameColour(existing.New, r.New))
                            ConflictTracker.Record("recolour",
                                scene + "/" + ToHex(r.Old), null, existing.Source, null, null, null);
                        // Replaced in place: the pack's place keeps the
                        // working folder's decision.
                        list[list.IndexOf(existing)] = r;
                    }
                    else
                    {
                        if (!SameColour(existing.New, r.New))
                            ConflictTracker.Record("recolour",
                                scene + "/" + ToHex(r.Old), existing.Source, source, null, null, null);
                        // duplicate: first one kept
                    }
                }
            }

            // Pack rules first (activation order), then the root folder's
            // file, which wins over them.
            foreach (string packPath in PackManager.ActivePackPaths)
                LoadFile(Path.Combine(PackFolder(packPath), scene + ".txt"), packPath, false);
            // The root loads last with rootWins set, which is what lets it replace pack rules and
            // ambient lines.
            LoadFile(RootFileFor(scene), null, true);

            // No rule file existed, so _rules becomes null and ApplyToScene finds empty effective
            // lists.
            if (rules == null) return null;

            // The merged rule lists are copied into the result.
            rules.Renderer.AddRange(renderer);
            rules.Particle.AddRange(particle);
            // The log line is written only when something will be applied; a file holding only
            // group lines stays quiet.
            if (rules.Renderer.Count > 0 || rules.Particle.Count > 0 || rules.Ambient.HasValue)
            {
                string amb = rules.Ambient.HasValue
                    ? $", ambient {ToHex(rules.Ambient.Value)}"
                    : "";
                Plugin.Logger.LogInfo(
                    $"[Recolour] Scene '{scene}': {rules.Renderer.Count} renderer rule(s), " +
                    $"{rules.Particle.Count} particle rule(s), {rules.Groups.Count} group scope(s){amb}.");
            }
            return rules;
        }
        /// <summary>
        /// Example: "particle: #112233 -&gt; #445566 0.2". The 9-character prefix is stripped, the
        /// line splits at "-&gt;", and the right side "#445566 0.2" splits at its first space. The
        /// tail parses with the invariant culture to a tolerance of 0.2. A tolerance of "5" clamps
        /// to 0.5 and "0" to 0.001. A tail that does not parse, such as "0.1 x", keeps the default
        /// while the rule stays valid. Both colours must be 6- or 8-digit hex.
        /// </summary>
        private static bool TryParseRuleLine(string line, out bool particle, out Rule rule)
        {
            particle = false;
            rule = null;
            line = line.Trim();
            if (line.StartsWith("particle:", StringComparison.OrdinalIgnoreCase))
            {
                particle = true;
                line = line.Substring(9).Trim();
            }
            int a = line.IndexOf("->", StringComparison.Ordinal);
            if (a < 0) return false;
            string left = line.Substring(0, a).Trim();
            string right = line.Substring(a + 2).Trim();
            float tol = DefaultTolerance;
            int sp = right.IndexOf(' ');
            if (sp > 0)
            {
                string tail = right.Substring(sp + 1).Trim();
                right = right.Substring(0, sp).Trim();
                if (float.TryParse(tail, NumberStyles.Float, CultureInfo.InvariantCulture, out float t))
                    tol = Mathf.Clamp(t, 0.001f, 0.5f);
            }
            if (!TryParseHex(left, out Color cOld) || !TryParseHex(right, out Color cNew)) return false;
            rule = new Rule { Old = cOld, New = cNew, Tol = tol };
            return true;
        }
        /// <summary>
        /// Replaces the first ambient line, or inserts one at the top of the file, then reloads the
        /// scene and global rules.
        /// </summary>
        public static void WriteAmbientRule(string scene, Color c)
        {
            string file = RootFileFor(scene);
            IOUtil.EnsureDirectoryExists(Path.GetDirectoryName(file));
            List<string> lines = File.Exists(file)
                ? new List<string>(File.ReadAllLines(IOUtil.LongSafe(file))) : new List<string>();
            int idx = lines.FindIndex(l => l.TrimStart().StartsWith("ambient:", StringComparison.OrdinalIgnoreCase));
            string target = "ambient: " + ToHex(c);
            if (idx >= 0) lines[idx] = target; else lines.Insert(0, target);
            File.WriteAllLines(IOUtil.LongSafe(file), lines);
            _previewAmbient = null;
            Reload();
        }

        /// <summary>
        /// Removes every ambient line from the working folder's file; when there is none, nothing
        /// is written or reloaded. After the reload, a pack's ambient line can apply.
        /// </summary>
        public static void RemoveAmbientRule(string scene)
        {
            string file = RootFileFor(scene);
            if (!File.Exists(file)) return;
            List<string> lines = new(File.ReadAllLines(IOUtil.LongSafe(file)));
            if (lines.RemoveAll(l => l.TrimStart().StartsWith("ambient:", StringComparison.OrdinalIgnoreCase)) == 0) return;
            File.WriteAllLines(IOUtil.LongSafe(file), lines);
            _previewAmbient = null;
            Reload();
        }

        /// <summary>
        /// Reads only the working folder's file and returns the first ambient line that parses;
        /// pack files are not consulted.
        /// </summary>
        public static bool TryGetRootAmbient(string scene, out Color c)
        {
            c = default;
            string file = RootFileFor(scene);
            if (!File.Exists(file)) return false;
            foreach (string raw in File.ReadAllLines(IOUtil.LongSafe(file)))
            {
                string line = raw.Trim();
                if (!line.StartsWith("ambient:", StringComparison.OrdinalIgnoreCase)) continue;
                if (TryParseHex(line.Substring(8).Trim(), out c)) return true;
            }
            return false;
        }

        /// <summary>
        /// Mirrors EffectiveRendererRules: the cached list when there is no preview, otherwise a
        /// new list with the preview first.
        /// </summary>
        private static List<Rule> EffectiveParticleRules()
        {
            if (_previewParticle == null)
                return _rules == null ? new List<Rule>() : _rules.Particle;
            var list = new List<Rule> { _previewParticle };
            if (_rules != null)
                foreach (Rule r in _rules.Particle)
                    if (!Match(r.Old, _previewParticle.Old,
                        Mathf.Max(r.Tol, _previewParticle.Tol))) list.Add(r);
            return list;
        }

        // Only the colours are remapped: a single colour, the two "Between"
        // colours, or a gradient's colour keys. An unchanged input comes
        // back as it was.
        private static ParticleSystem.MinMaxGradient Remap(
            ParticleSystem.MinMaxGradient g, List<Rule> rules,
            bool skipWhite, out bool changed)
        {
            // changed is set to true by MapColour or MapGradient whenever any component matched.
            // The new MinMaxGradient is built from the remapped parts.
            changed = false;
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color:
                {
                    Color c = MapColour(g.color, rules, skipWhite, ref changed);
                    if (!changed) return g;
                    return new ParticleSystem.MinMaxGradient(c);
                }
                // Either colour matching is enough; the other is passed through as it was.
                case ParticleSystemGradientMode.TwoColors:
                {
                    Color a = MapColour(g.colorMin, rules, skipWhite, ref changed);
                    Color b = MapColour(g.colorMax, rules, skipWhite, ref changed);
                    if (!changed) return g;
                    return new ParticleSystem.MinMaxGradient(a, b);
                }
                case ParticleSystemGradientMode.Gradient:
                case ParticleSystemGradientMode.RandomColor:
                {
                    Gradient gr = MapGradient(g.gradient, rules, skipWhite, ref changed);
                    if (!changed) return g;
                    // This constructor sets the Gradient mode, so the original mode is set again
                    // to keep RandomColor.
                    var n = new ParticleSystem.MinMaxGradient(gr);
                    n.mode = g.mode;
                    return n;
                }
                case ParticleSystemGradientMode.TwoGradients:
                {
                    Gradient a = MapGradient(g.gradientMin, rules, skipWhite, ref changed);
                    Gradient b = MapGradient(g.gradientMax, rules, skipWhite, ref changed);
                    if (!changed) return g;
                    return new ParticleSystem.MinMaxGradient(a, b);
                }

                // Anything unknown passes through unchanged.
                default:
                    return g;
            }
        }

        /// <summary>
        /// Returns the first matching rule's NEW colour, alpha included. Match compares alpha too,
        /// so a start colour with alpha 0.5 does not match a six-digit rule (alpha 1) at tolerance
        /// 0.05.
        /// </summary>
        private static Color MapColour(Color c, List<Rule> rules, bool skipWhite, ref bool changed)
        {
            if (skipWhite && IsWhite(c)) return c;
            foreach (Rule r in rules)
                if (Match(c, r.Old, r.Tol)) { changed = true; return r.New; }
            return c;
        }

        // Key-by-key so alpha keys and the blend mode survive.
        private static Gradient MapGradient(
            Gradient g, List<Rule> rules, bool skipWhite, ref bool changed)
        {
            // A null gradient passes through. The result is a new Gradient, built only when at
            // least one key changed.
            if (g == null) return null;
            GradientColorKey[] keys = g.colorKeys;
            bool any = false;
            for (int i = 0; i < keys.Length; i++)
            {
                Color c = keys[i].color;
                if (skipWhite && IsWhite(c)) continue;
                var flat = new Color(c.r, c.g, c.b, 1f);   // rules ignore alpha
                foreach (Rule r in rules)
                {
                    if (!Match(flat, new Color(r.Old.r, r.Old.g, r.Old.b, 1f), r.Tol))
                        continue;
                    // The rule's RGB replaces the key's; alpha stays in the separate alpha keys,
                    // which are copied unchanged.
                    keys[i].color = new Color(r.New.r, r.New.g, r.New.b, 1f);
                    any = true;
                    break;
                }
            }
            if (!any) return g;
            changed = true;
            // The blend mode, the colour space (when available) and the original alpha keys are
            // carried over to the new gradient.
            var n = new Gradient { mode = g.mode };
            if (GradientColorSpace != null) GradientColorSpace.SetValue(n,
                GradientColorSpace.GetValue(g));
            n.SetKeys(keys, g.alphaKeys);
            return n;
        }
        // ---- Global recolouring ----

        public static string GlobalFile => Path.Combine(Plugin.BasePath, Folder, "_global.txt");

        /// <summary>
        /// Counts SpriteRenderers and tk2d sprites that carry a global tint right now.
        /// </summary>
        public static int GlobalTrackedCount => _trackedSr.Count + _trackedTk.Count;

        // The effective global list: the preview first, then the loaded
        // rules it does not cover; rebuilt only when marked dirty.
        private static readonly List<Rule> _effGlobal = new();
        /// <summary>
        /// Starts dirty so the first call builds the list. The rebuild reuses the same list object,
        /// and a Rule's presence in it is checked by reference. After ReloadGlobal, every tracked
        /// tint points at a Rule object that no longer exists, so EnforceGlobal releases it and the
        /// walk tints the renderer again under the new rules.
        /// </summary>
        private static bool _effGlobalDirty = true;

        // Global rules from the pack folders and the working folder
        // (root wins on conflict).
        private static List<Rule> EffectiveGlobalRules()
        {
            // Loading is lazy: the first caller after a reload triggers the file read.
            if (_globalRules == null)
            {
                LoadGlobalRules();
                _effGlobalDirty = true;
            }
            if (!_effGlobalDirty) return _effGlobal;
            _effGlobalDirty = false;
            _effGlobal.Clear();
            if (_globalPreview != null) _effGlobal.Add(_globalPreview);
            foreach (Rule r in _globalRules)
                if (_globalPreview == null
                    || !Match(r.Old, _globalPreview.Old,
                        Mathf.Max(r.Tol, _globalPreview.Tol))) _effGlobal.Add(r);
            return _effGlobal;
        }

        /// <summary>
        /// Null means the files must be read again on next use.
        /// </summary>
        private static List<Rule> _globalRules;
        private static Rule _globalPreview;

        // A preview lands on the next ticks, which search without waiting.
        public static void SetGlobalPreview(Color oldC, Color newC,
            float tol = DefaultTolerance)
        {
            // Each call creates a new Rule object. Tints written under the previous preview
            // therefore fail the membership check in EnforceGlobal and are released, and the fresh
            // search tints them again.
            _globalPreview = new Rule { Old = oldC, New = newC, Tol = tol };
            _effGlobalDirty = true;
            SearchGlobalNow();
        }

        public static void ClearGlobalPreview()
        {
            // The search is not restarted; the next EnforceGlobal releases tints that used the
            // preview rule.
            if (_globalPreview == null) return;
            _globalPreview = null;
            _effGlobalDirty = true;
        }

        public static void WriteGlobalRule(Color oldC, Color newC)
        {
            // Writes the working folder's _global.txt, so after the reload the rule wins over pack
            // rules.
            UpsertRuleLine(GlobalFile, oldC, newC);
            _globalPreview = null;
            ReloadGlobal();
        }

        public static void RemoveGlobalRule(Color oldC)
        {
            // Does nothing when no matching line exists.
            if (!RemoveRuleLine(GlobalFile, oldC)) return;
            _globalPreview = null;
            ReloadGlobal();
        }

        // The loaded global rule for an OLD colour, for remove-vs-default
        // checks.
        public static bool TryGetGlobalRule(Color oldC, out Color newC)
        {
            // Returns the first loaded rule within max(rule tolerance, 0.05). The preview is not
            // consulted.
            newC = default;
            if (_globalRules == null) LoadGlobalRules();
            foreach (Rule r in _globalRules)
                if (Match(r.Old, oldC, Mathf.Max(r.Tol, DefaultTolerance)))
                {
                    newC = r.New;
                    return true;
                }
            return false;
        }

        // Vanilla tint for a globally tracked sprite (SpriteRenderer or tk2d
        // sprite), false when we never tinted it.
        public static bool TryGetGlobalFrom(int rendererId, out Color from)
        {
            // The id is the instance id of the SpriteRenderer, or of the tk2dBaseSprite component
            // rather than its MeshRenderer.
            if (_trackedSr.TryGetValue(rendererId, out var rec)) { from = rec.rec.From; return true; }
            if (_trackedTk.TryGetValue(rendererId, out var tkRec)) { from = tkRec.rec.From; return true; }
            from = default;
            return false;
        }

        public static void ReloadGlobal()
        {
            // The rules reload on next use, and both searches run on the next ticks.
            _globalRules = null;
            _effGlobalDirty = true;
            SearchGlobalNow();
        }

        /// <summary>
        /// The same merge as LoadRules without groups or ambient. Particle lines are skipped, and
        /// lines without "-&gt;" fail to parse.
        /// </summary>
        private static void LoadGlobalRules()
        {
            void LoadFile(string file, string source, bool rootWins)
            {
                if (!File.Exists(file)) return;
                foreach (string raw in File.ReadAllLines(IOUtil.LongSafe(file)))
                {
                    string line = raw.Trim();
                    if (line.Length == 0) continue;
                    if (!TryParseRuleLine(line, out bool particle, out Rule r) || particle)
                        continue;
                    r.Source = source;
                    Rule existing = null;
                    foreach (Rule e in _globalRules)
                        if (Match(e.Old, r.Old, Mathf.Max(e.Tol, r.Tol))) { existing = e; break; }
                    if (existing == null) { _globalRules.Add(r); continue; }
                    if (rootWins)
                    {
                        if (!SameColour(existing.New, r.New))
                            ConflictTracker.Record("recolour-global", "_global/" + ToHex(r.Old),
                                null, existing.Source, null, null, null);
                        // Replacing in place keeps the pack rule's position in the first-match
                        // order.
                        _globalRules[_globalRules.IndexOf(existing)] = r;
                    }
                    else if (!SameColour(existing.New, r.New))
                        ConflictTracker.Record("recolour-global", "_global/" + ToHex(r.Old),
                            existing.Source, source, null, null, null);
                }
            }
            // Global conflicts are cleared separately from the per-scene ones, so each load
            // reports only its own.
            ConflictTracker.ClearTypes("recolour-global");
            _globalRules = new List<Rule>();
            foreach (string packPath in PackManager.ActivePackPaths)
                LoadFile(Path.Combine(PackFolder(packPath), "_global.txt"), packPath, false);
            LoadFile(GlobalFile, null, true);
            if (_globalRules.Count > 0)
                Plugin.Logger.LogInfo($"[Recolour] Global: {_globalRules.Count} volatile rule(s) loaded.");
        }

        /// <summary>
        /// Returns the first match in list order, and the preview is first.
        /// </summary>
        private static Rule MatchGlobalRule(List<Rule> rules, Color c)
        {
            foreach (Rule r in rules)
                if (Match(c, r.Old, r.Tol)) return r;
            return null;
        }

        /// <summary>
        /// The last search results. A search runs only when its walk index has reached the array's
        /// length, so a walk is never cut short by a new search.
        /// </summary>
        private static SpriteRenderer[] _globalSr = Array.Empty<SpriteRenderer>();
        private static MeshRenderer[] _globalMesh = Array.Empty<MeshRenderer>();
        private static int _globalSrNext, _globalTkNext;
        /// <summary>
        /// The earliest realtime at which each search may run again.
        /// </summary>
        private static float _nextSrSearch, _nextTkSearch;

        // Times the walk against its frame budget.
        private static readonly Stopwatch _globalWalkClock = new();

        // Minimum wait between two searches of the same renderer type.
        private const float GlobalSearchSeconds = 0.25f;

        // Each tick does one thing: a sprite search, a tk2d mesh search, or
        // a budgeted walk over the last results. An unfinished walk keeps
        // its arrays and goes on next tick.
        public static void TickGlobal()
        {
            // With no rules, every tint still on screen is released and the arrays are dropped, so
            // no searching or walking happens.
            List<Rule> eff = EffectiveGlobalRules();
            if (eff.Count == 0)
            {
                if (GlobalTrackedCount > 0) ReleaseAllGlobal();
                if (_globalSr.Length > 0 || _globalMesh.Length > 0) ResetGlobalSweep();
                return;
            }
            float now = Time.realtimeSinceStartup;
            TickSweepLine(now);
            // A sprite search takes priority when both are due. Example: after ResetGlobalSweep
            // the first tick runs the sprite search. The mesh search waits until 0.125 s have
            // passed, and until then the ticks walk the sprites. After SearchGlobalNow, tick one
            // searches sprites, tick two searches meshes, and tick three walks.
            if (_globalSrNext >= _globalSr.Length && now >= _nextSrSearch)
            {
                long s = Stopwatch.GetTimestamp();
                _globalSr = SceneObject.FindObjectsByType<SpriteRenderer>(
                    FindObjectsInactive.Include, FindObjectsSortMode.None);
                // Only the Find call is timed for the sweep line.
                _sweepSr.Add(s);
                _globalSrNext = 0;
                _nextSrSearch = now + GlobalSearchSeconds;
            }
            else if (_globalTkNext >= _globalMesh.Length && now >= _nextTkSearch)
            {
                long s = Stopwatch.GetTimestamp();
                _globalMesh = SceneObject.FindObjectsByType<MeshRenderer>(
                    FindObjectsInactive.Include, FindObjectsSortMode.None);
                _sweepTk.Add(s);
                _globalTkNext = 0;
                _nextTkSearch = now + GlobalSearchSeconds;
            }
            else
            {
                // The clock restarts each tick, so the budget counts from the start of this walk.
                _globalWalkClock.Restart();
                WalkGlobal(eff);
                _sweepWalkMs += _globalWalkClock.Elapsed.TotalMilliseconds;
            }
        }

        // Wall-clock frame budget for the walk, half a millisecond; the
        // clock is read once every 32 renderers.
        private const double GlobalWalkBudgetMs = 0.5;

        /// <summary>
        /// The clock is read when the index is a multiple of 32, so at most 31 renderers run past
        /// the budget. Sprites are walked first; meshes start only after the sprite array is
        /// finished in the same tick. A walk stopped by the budget keeps its indices and resumes
        /// there.
        /// </summary>
        private static void WalkGlobal(List<Rule> rules)
        {
            while (_globalSrNext < _globalSr.Length)
            {
                if ((_globalSrNext & 31) == 0
                    && _globalWalkClock.Elapsed.TotalMilliseconds >= GlobalWalkBudgetMs) return;
                SpriteRenderer sr = _globalSr[_globalSrNext++];
                if (sr == null) continue;
                Rule m = MatchGlobalRule(rules, sr.color);
                if (m == null) continue;
                int id = sr.GetInstanceID();
                // A renderer recoloured by a scene rule is left to that rule. One already tracked
                // is handled by EnforceGlobal.
                if (_trackedSr.ContainsKey(id) || _applied.ContainsKey(id)) continue;
                _trackedSr[id] = (sr, new TrackedTint {
                    From = sr.color, Written = m.New, Rule = m, SpriteRef = sr.sprite });
                sr.color = m.New;
            }
            while (_globalTkNext < _globalMesh.Length)
            {
                if ((_globalTkNext & 31) == 0
                    && _globalWalkClock.Elapsed.TotalMilliseconds >= GlobalWalkBudgetMs) return;
                MeshRenderer mr = _globalMesh[_globalTkNext++];
                if (mr == null) continue;
                // Only MeshRenderers that carry a tk2dBaseSprite are considered; the colour is
                // read and written through that component.
                if (!mr.TryGetComponent<tk2dBaseSprite>(out tk2dBaseSprite tk)) continue;
                Rule m = MatchGlobalRule(rules, tk.color);
                if (m == null) continue;
                int id = tk.GetInstanceID();
                // Scene rules touch only SpriteRenderers, so _applied is not checked here.
                if (_trackedTk.ContainsKey(id)) continue;
                _trackedTk[id] = (tk, new TrackedTint {
                    From = tk.color, Written = m.New, Rule = m, TkSpriteId = tk.spriteId });
                tk.color = m.New;
            }
        }

        // Sweep cost line, verbose log only.
        private const float SweepLineSeconds = 5f;
        /// <summary>
        /// Structs, so assigning default resets them; Add mutates the static field directly.
        /// </summary>
        private static SearchCost _sweepSr;
        private static SearchCost _sweepTk;
        private static double _sweepWalkMs;
        private static float _nextSweepLine;

        // Count, total and worst duration of the searches since the last
        // sweep line.
        private struct SearchCost
        {
            public int Count;
            public double Ms;
            public double Worst;

            /// <summary>
            /// Example: a Frequency of 10,000,000 and 25,000 elapsed ticks give 2.5 ms.
            /// </summary>
            public void Add(long startTimestamp)
            {
                double ms = (Stopwatch.GetTimestamp() - startTimestamp) * 1000d / Stopwatch.Frequency;
                Count++;
                Ms += ms;
                if (ms > Worst) Worst = ms;
            }

            /// <summary>
            /// Example output: "3 x 1.2 (worst 2.0) ms, 540 found", where found is the size of the
            /// current result array.
            /// </summary>
            public string Text(int found)
                => $"{Count} x {(Count > 0 ? Ms / Count : 0d):F1} (worst {Worst:F1}) ms, {found} found";
        }

        // Every 5 s: searches done and how long they took, the walk's time,
        // the tracked set's size. Verbose only, so the default log is
        // unchanged; the totals start over either way.
        private static void TickSweepLine(float now)
        {
            // Called from every TickGlobal that has rules, logging or not, so the totals always
            // cover at most the last 5 s.
            if (now < _nextSweepLine) return;
            _nextSweepLine = now + SweepLineSeconds;
            if (Log.VerboseEnabled
                && (_sweepSr.Count + _sweepTk.Count) > 0)
                Log.Verbose(
                    $"[Recolour] sweep, {SweepLineSeconds:F0} s: renderer search {_sweepSr.Text(_globalSr.Length)}; "
                    + $"mesh search {_sweepTk.Text(_globalMesh.Length)}; "
                    + $"walk {_sweepWalkMs:F1} ms; tracked {GlobalTrackedCount}");
            _sweepSr = default;
            _sweepTk = default;
            _sweepWalkMs = 0;
        }

        /// <summary>
        /// The sprite search is due at once and the mesh search half a throttle later (0.125 s), so
        /// the two do not land on consecutive ticks. Tracked tints are kept.
        /// </summary>
        private static void ResetGlobalSweep()
        {
            _globalSr = Array.Empty<SpriteRenderer>();
            _globalMesh = Array.Empty<MeshRenderer>();
            _globalSrNext = _globalTkNext = 0;
            _nextSrSearch = 0f;
            _nextTkSearch = Time.realtimeSinceStartup + GlobalSearchSeconds / 2;
        }

        // Preview / edit moments must not wait out the throttle: the next
        // ticks rescan both without waiting.
        private static void SearchGlobalNow()
        {
            // Both searches become due now, so they run on the next two ticks.
            ResetGlobalSweep();
            _nextTkSearch = 0f;
        }

        // The tint owns RGB only: an alpha move keeps the tint, so a fade
        // does not release it.
        private static bool SameRGB(Color a, Color b)
            => Mathf.Approximately(a.r, b.r) && Mathf.Approximately(a.g, b.g)
                && Mathf.Approximately(a.b, b.b);

        // A release writes the vanilla RGB but keeps the alpha the renderer
        // shows right now, so a running fade is not reset.
        private static Color WithAlphaOf(Color rgb, Color alphaSrc)
            => new(rgb.r, rgb.g, rgb.b, alphaSrc.a);

        // Once per frame. Cheap per frame (a few colour compares); finding
        // new renderers is left to TickGlobal.
        public static void EnforceGlobal()
        {
            // Per tracked renderer: destroyed is dropped; a missing rule or changed sprite
            // releases the tint; an alpha-only change updates Written; a new colour that matches a
            // rule is tinted again; any other colour is dropped and left as the game set it.
            // Example: after writing (1,0,0,1), a fade to alpha 0.4 only records (1,0,0,0.4) as
            // Written.
            if (GlobalTrackedCount == 0) return;
            List<Rule> rules = EffectiveGlobalRules();
            List<int> destroyed = null;
            foreach (var kv in _trackedSr)
            {
                SpriteRenderer sr = kv.Value.sr;
                TrackedTint rec = kv.Value.rec;
                // Keys are collected and removed after the loop, because a Dictionary cannot be
                // changed while it is being enumerated.
                if (sr == null) { (destroyed ??= new List<int>()).Add(kv.Key); continue; }
                // Membership uses reference equality, so a reloaded or replaced rule releases the
                // tint even when its colours are unchanged.
                if (!rules.Contains(rec.Rule)
                    || sr.sprite != rec.SpriteRef)
                {
                    // The rule is gone or the sprite changed: the vanilla RGB
                    // goes back only if our tint is still showing.
                    if (SameRGB(sr.color, rec.Written))
                        sr.color = WithAlphaOf(rec.From, sr.color);
                    (destroyed ??= new List<int>()).Add(kv.Key);
                    continue;
                }
                Color cs = sr.color;
                if (SameRGB(cs, rec.Written))
                { if (cs != rec.Written) rec.Written = cs; continue; }  // only the alpha moved
                // The game wrote a different colour. If it matches a rule, that colour becomes the
                // new From and the renderer is tinted again.
                Rule hit = MatchGlobalRule(rules, cs);
                if (hit != null) { rec.From = cs; rec.Written = hit.New; rec.Rule = hit;
                    sr.color = hit.New; }
                else (destroyed ??= new List<int>()).Add(kv.Key);
            }
            if (destroyed != null)
            {
                foreach (int id in destroyed) _trackedSr.Remove(id);
                destroyed.Clear();   // reused for tk2d sprites below
            }
            foreach (var kv in _trackedTk)
            {
                tk2dBaseSprite tk = kv.Value.tk;
                TrackedTint rec = kv.Value.rec;
                if (tk == null) { (destroyed ??= new List<int>()).Add(kv.Key); continue; }
                // The same checks as for SpriteRenderers, with the tk2d sprite id standing in for
                // the sprite reference.
                if (!rules.Contains(rec.Rule)
                    || tk.spriteId != rec.TkSpriteId)
                {
                    if (SameRGB(tk.color, rec.Written))
                        tk.color = WithAlphaOf(rec.From, tk.color);
                    (destroyed ??= new List<int>()).Add(kv.Key);
                    continue;
                }
                Color cs = tk.color;
                if (SameRGB(cs, rec.Written))
                { if (cs != rec.Written) rec.Written = cs; continue; }  // only the alpha moved
                Rule hit = MatchGlobalRule(rules, cs);
                if (hit != null) { rec.From = cs; rec.Written = hit.New; rec.Rule = hit;
                    tk.color = hit.New; }
                else (destroyed ??= new List<int>()).Add(kv.Key);
            }
            if (destroyed != null)
                foreach (int id in destroyed) _trackedTk.Remove(id);
        }

        // No global rules left: every tint still showing gets its vanilla
        // RGB back.
        private static void ReleaseAllGlobal()
        {
            // A tint the game has since overwritten is left as it is; only tints still on screen
            // get their vanilla RGB back, with the current alpha.
            foreach (var kv in _trackedSr)
            {
                SpriteRenderer sr = kv.Value.sr;
                TrackedTint rec = kv.Value.rec;
                if (sr != null && SameRGB(sr.color, rec.Written))
                    sr.color = WithAlphaOf(rec.From, sr.color);
            }
            _trackedSr.Clear();
            foreach (var kv in _trackedTk)
            {
                tk2dBaseSprite tk = kv.Value.tk;
                TrackedTint rec = kv.Value.rec;
                if (tk != null && SameRGB(tk.color, rec.Written))
                    tk.color = WithAlphaOf(rec.From, tk.color);
            }
            _trackedTk.Clear();
        }

        private static readonly Dictionary<int, (SpriteRenderer sr, TrackedTint rec)>
            _trackedSr = new();
        private static readonly Dictionary<int, (tk2dBaseSprite tk, TrackedTint rec)>
            _trackedTk = new();

        // Parses "#RRGGBB" or "#RRGGBBAA" (no '#' accepted too).
        public static bool TryParseHex(string s, out Color c)
        {
            // Example: "#336699" parses to 0x336699 and becomes 0x336699FF. That gives r 0x33/255
            // = 0.2, g 0.4, b 0.6 and a 1. Any length other than 6 or 8 digits, or a non-hex
            // character, fails.
            c = default;
            if (string.IsNullOrEmpty(s)) return false;
            if (s[0] == '#') s = s.Substring(1);
            if (s.Length != 6 && s.Length != 8) return false;
            if (!uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v))
                return false;
            // Six digits get an alpha of FF by shifting left one byte.
            if (s.Length == 6) v = (v << 8) | 0xFFu;
            c = new Color(
                (v >> 24 & 0xFFu) / 255f,
                (v >> 16 & 0xFFu) / 255f,
                (v >> 8  & 0xFFu) / 255f,
                (v       & 0xFFu) / 255f);
            return true;
        }

        // Upper-case #RRGGBBAA, from the same byte key SameColour compares.
        public static string ToHex(Color c)
        {
            (byte r, byte g, byte b, byte a) = Key(c);
            // Example: (0.2, 0.4, 0.6, 1) gives "#336699FF". Channels outside 0..1 are clamped
            // first.
            return $"#{r:X2}{g:X2}{b:X2}{a:X2}";
        }

        /// <summary>
        /// Each bound is inclusive, all four channels must pass, and alpha counts.
        /// </summary>
        public static bool Match(Color a, Color b, float tol)
            => Mathf.Abs(a.r - b.r) <= tol
               && Mathf.Abs(a.g - b.g) <= tol
               && Mathf.Abs(a.b - b.b) <= tol
               && Mathf.Abs(a.a - b.a) <= tol;

        // Colour to RGBA bytes, for exact comparisons and hex output.
        private static (byte r, byte g, byte b, byte a) Key(Color c)
            => ((byte)Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255f),
                (byte)Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255f),
                (byte)Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255f),
                (byte)Mathf.RoundToInt(Mathf.Clamp01(c.a) * 255f));

        /// <summary>
        /// Compares 8-bit values, so 0.2 and 0.2001 are equal here, while a difference of one step
        /// is not.
        /// </summary>
        private static bool SameColour(Color a, Color b)
        { var ka = Key(a); var kb = Key(b); return ka == kb; }

        // '/'-separated hierarchy path up to the root, matched
        // case-insensitively against each group as a substring.
        private static bool InGroups(Transform t)
        {
            // Example: an object at Root/Trees/Oak matches the group "trees". This runs only when
            // _rules is set and has groups.
            string path = t.name;
            for (Transform p = t.parent; p != null; p = p.parent) path = p.name + "/" + path;
            foreach (string g in _rules.Groups)
                if (path.IndexOf(g, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
    }
}
