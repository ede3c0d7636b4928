/*
 * Recolours sprite renderers, particle start colours and ambient lighting from per-scene rule
 * files, plus a global rule set that follows sprite renderers and tk2d sprites across scenes.
 * Scene rules are merged from active packs and then the root file, cached per scene name, and
 * applied by ApplyToScene. Each change records the object's pre-rule colour so RestoreAll can undo
 * it before any reapply. Global rules run separately: TickGlobal finds objects in time-boxed
 * slices and EnforceGlobal keeps tracked tints in step as the game changes colours. Editor calls
 * rewrite the root files and then reload, and previews layer one unsaved rule over the loaded
 * ones.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Stitchwork.Packs;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Stitchwork.Handlers;

/// <summary>
/// Recolour: per scene, swaps sprite renderer tints, particle colours and lighting.
/// Hex RGBA terms with an optional per pair tolerance suffix.
///
///   # comment
///   group: Prince_Skin/Head          (renderer rules count when the object is in a listed group,
///                                     matched case insensitive on its hierarchy path; no groups = every object)
///   B0B0C8 -> 75E6FA                 (tint change)
///   B0B0C8 -> 75E6FA 0.1             (with colour tolerance, default 0.05)
///   particle: FF00FF -> 00FF00       (particle system start colour)
///   ambient: 7F3FA0                  (scene tint; per area lighting)
///
/// Root file Stitchwork/Recolor/[scene].txt is the user's live file and wins conflicts over pack
/// files (which sit in &lt;pack&gt;/Recolor/[scene].txt). The legacy Recolour/ folder loads as-is.
///
/// Each renderer and particle system is recoloured once and its original colour is recorded, so
/// a reload or a scene change restores it before the rules apply again.
/// </summary>
public static class RecolourHandler
{
    /// <summary>
    /// Per-channel distance on the 0..1 scale, so 0.05 is about 12.75 steps of 255: B0 matches from
    /// A4 to BC.
    /// </summary>
    public const float DefaultTolerance = 0.05f;

    public const string Folder = "Recolor";

    /// <summary>
    /// Rules for _rulesScene, or null when no file exists for that scene; ApplyToScene reloads only
    /// when the active scene name differs.
    /// </summary>
    private static SceneRules _rules;
    private static string _rulesScene;
    /// <summary>
    /// Unsaved renderer rule layered ahead of the file rules by EffectiveRendererRules.
    /// </summary>
    private static Rule _preview;
    private static Color? _previewAmbient;
    /// <summary>
    /// True while RenderSettings holds a rule colour; the four _ambVan fields are only meaningful
    /// while it is set.
    /// </summary>
    private static bool _ambientApplied;
    private static Color _ambVanLight;
    private static Color _ambVanSky;
    private static Color _ambVanEquator;
    private static Color _ambVanGround;

    /// <summary>
    /// Keyed by instance id; the value keeps the object and its colour from before the rule, which
    /// RestoreAll writes back and TryGetVanilla reports.
    /// </summary>
    private static readonly Dictionary<int, (SpriteRenderer Renderer, Color Vanilla)> _applied = [];
    private static readonly Dictionary<int, (ParticleSystem Particles, Color Vanilla)> _appliedPs = [];

    // Pack rules load from Recolor/, falling back to the older Recolour/ name; the fallback is
    // noted once per pack.
    internal static string PackFolder(string packPath)
    {
        // When neither folder exists the new-name path is returned, and LoadFile skips it because
        // it is missing.
        string path = Path.Combine(packPath, Folder);
        if (Directory.Exists(path))
            return path;
        string legacy = Path.Combine(packPath, OldFolder);
        if (!Directory.Exists(legacy))
            return path;
        // The set is case-insensitive on the pack path, so the note logs once per pack for the
        // life of the process.
        if (_oldFolderNoted.Add(packPath))
            Plugin.Logger.LogInfo($"[Recolour] '{PackManager.GetPackName(packPath)}' keeps its color rules in {OldFolder}/: they load from there. The pack's creator can rename the folder to {Folder}/.");
        return legacy;
    }

    private static readonly HashSet<string> _oldFolderNoted = new(StringComparer.OrdinalIgnoreCase);

    private const string OldFolder = "Recolour";

    // Renames the working folder's Recolour/ to Recolor/ once; if both exist only Recolor/ loads.
    public static void AdoptOldFolder()
    {
        string oldPath = Path.Combine(Plugin.BasePath, OldFolder);
        string path = Path.Combine(Plugin.BasePath, Folder);
        if (!Directory.Exists(oldPath))
            return;
        // A rename onto an existing folder would fail, so the old folder is left in place and only
        // reported.
        if (Directory.Exists(path))
        {
            Plugin.Logger.LogWarning($"[Recolour] {OldFolder}/ and {Folder}/ both exist in the working folder: only {Folder}/ loads. Move the files to keep into it.");
            return;
        }
        try
        {
            // A locked file inside the folder makes the move throw; that is caught and reported
            // rather than stopping startup.
            Directory.Move(oldPath, path);
            Plugin.Logger.LogInfo($"[Recolour] Renamed the working folder's {OldFolder}/ to {Folder}/.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Plugin.Logger.LogWarning($"[Recolour] Could not rename {OldFolder}/ to {Folder}/ ({e.Message}). Close the files, then rename it.");
        }
    }

    public static bool ReloadRequested;

    /// <summary>
    /// Counts scene-rule recolours only; global tracking has its own GlobalTrackedCount.
    /// </summary>
    public static int AppliedCount => _applied.Count + _appliedPs.Count;

    public static string RootFileFor(string scene) => Path.Combine(Plugin.BasePath, Folder, scene + ".txt");

    // Records restore before the scene goes, and the rules drop so the next scene reads fresh.
    public static void OnSceneUnloaded()
    {
        // Restores run while the objects still exist, since records for destroyed objects are
        // skipped.
        RestoreAll();
        _rules = null;
        _rulesScene = null;
        _preview = null;
        // The found arrays may hold objects destroyed with the scene, so the global sweep starts
        // over.
        ResetGlobalSweep();
    }

    // Persistent objects under DontDestroyOnLoad carry into every scene, the main menu included,
    // so scene rules leave them alone.
    internal static bool SceneOwned(GameObject go) => go.scene.name != "DontDestroyOnLoad";

    public static void Reload()
    {
        // Originals must come back before the rules are dropped, or the records would be cleared
        // with the recoloured colours still on the objects.
        RestoreAll();
        _rules = null;
        _rulesScene = null;
        ApplyToScene();
        ReloadGlobal();
    }

    public static void ApplyToScene()
    {
        // An empty name means no usable scene, so nothing is loaded or applied.
        Scene active = SceneManager.GetActiveScene();
        var scene = active.name;
        if (string.IsNullOrEmpty(scene))
            return;
        if (!string.Equals(_rulesScene, scene, StringComparison.Ordinal))
        {
            _rules = LoadRules(scene);
            _rulesScene = scene;
        }
        // With no file rules and no preview the list is empty and the renderer search is skipped.
        var renderer = EffectiveRendererRules();
        if (renderer.Count > 0)
            foreach (var sr in UnityEngine.Object.FindObjectsByType<SpriteRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (sr != null && SceneOwned(sr.gameObject))
                {
                    var id = sr.GetInstanceID();
                    // An object already recorded keeps its first recolour; without this skip a
                    // second pass could match the new colour and chain rules.
                    if (_applied.ContainsKey(id))
                        continue;
                    var c = sr.color;
                    foreach (var rule in renderer)
                    {
                        // Rules are tried in list order and the first colour match wins, so a
                        // preview, which sits first, beats an overlapping file rule.
                        if (!Match(c, rule.Old, rule.Tol))
                            continue;
                        // Groups scope objects, not single rules: once the colour matches but the
                        // object is outside every group, no later rule is tried.
                        if (_rules is { Groups.Count: > 0 } && !InGroups(sr.transform))
                            break;
                        _applied[id] = (sr, c);
                        sr.color = rule.New;
                        break;
                    }
                }
        // Particle rules ignore groups and apply to any scene-owned particle system.
        if (_rules is { Particle.Count: > 0 })
            foreach (var ps in UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (ps != null && SceneOwned(ps.gameObject))
                {
                    var id = ps.GetInstanceID();
                    if (_appliedPs.ContainsKey(id))
                        continue;
                    var main = ps.main;
                    var grad = main.startColor;
                    // Only a single start colour can be matched and recorded; gradient and random
                    // modes are left unchanged.
                    if (grad.mode != ParticleSystemGradientMode.Color)
                        continue;
                    var c = grad.color;
                    foreach (var rule in _rules.Particle)
                        if (Match(c, rule.Old, rule.Tol))
                        {
                            _appliedPs[id] = (ps, c);
                            // The assignment goes through the copied main module, which writes
                            // straight to the particle system.
                            main.startColor = new ParticleSystem.MinMaxGradient(rule.New);
                            break;
                        }
                }
        // A previewed ambient colour takes priority over the file's ambient line.
        var amb = _previewAmbient ?? _rules?.Ambient;
        if (amb.HasValue)
            ApplyAmbient(amb.Value);
    }

    // The vanilla lighting is snapshotted on the first write so RestoreAll can put it back.
    private static void ApplyAmbient(Color c)
    {
        if (!_ambientApplied)
        {
            // Only the first write snapshots, so later calls with a different colour keep the true
            // vanilla values for RestoreAll.
            SnapshotAmbientVanilla();
            _ambientApplied = true;
        }
        ApplyAmbientValues(c);
    }

    private static void SnapshotAmbientVanilla()
    {
        _ambVanLight = RenderSettings.ambientLight;
        _ambVanSky = RenderSettings.ambientSkyColor;
        _ambVanEquator = RenderSettings.ambientEquatorColor;
        _ambVanGround = RenderSettings.ambientGroundColor;
    }

    /// <summary>
    /// The same colour goes to the flat ambient and all three gradient slots, and to the shader
    /// globals so materials see it without a lighting update.
    /// </summary>
    private static void ApplyAmbientValues(Color c)
    {
        RenderSettings.ambientLight = c;
        RenderSettings.ambientSkyColor = c;
        RenderSettings.ambientEquatorColor = c;
        RenderSettings.ambientGroundColor = c;
        Shader.SetGlobalColor("unity_AmbientSky", c);
        Shader.SetGlobalColor("unity_AmbientEquator", c);
        Shader.SetGlobalColor("unity_AmbientGround", c);
    }

    // The game may set the lighting back, so re-pin whenever something has changed it, taking
    // the new values as vanilla.
    public static void EnforceAmbient()
    {
        if (!_ambientApplied)
            return;
        var c = _previewAmbient ?? _rules?.Ambient;
        if (!c.HasValue)
            return;
        var t = c.Value;
        // Only the flat ambient is compared; while it still holds the target the other slots are
        // assumed intact.
        if (RenderSettings.ambientLight == t)
            return;
        // The values the game set become the new vanilla, so a later restore returns the game's
        // latest lighting rather than the scene's first.
        SnapshotAmbientVanilla();
        ApplyAmbientValues(t);
    }

    private static void RestoreAll()
    {
        // Entries whose object has been destroyed compare equal to null and are skipped, then
        // cleared with the rest.
        foreach (var (sr, c) in _applied.Values)
            if (sr != null)
                sr.color = c;
        _applied.Clear();
        foreach (var (ps, c) in _appliedPs.Values)
            if (ps != null)
            {
                var main = ps.main;
                main.startColor = new ParticleSystem.MinMaxGradient(c);
            }
        _appliedPs.Clear();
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

    // Preview: one volatile rule over the current scene, dropped when anything changes.
    public static void SetPreview(Color oldC, Color newC, float tol = DefaultTolerance)
    {
        // The preview takes effect at once: restoring first lets the new rule match vanilla
        // colours instead of colours a previous rule already wrote.
        _preview = new Rule { Old = oldC, New = newC, Tol = tol };
        RestoreAll();
        ApplyToScene();
    }

    public static void ClearPreview()
    {
        // The global preview is cleared even when there is no scene preview to drop.
        ClearGlobalPreview();
        if (_preview == null && _previewAmbient == null)
            return;
        _preview = null;
        _previewAmbient = null;
        RestoreAll();
        ApplyToScene();
    }

    public static Color? AmbientPreview => _previewAmbient;

    public static void ClearAmbientPreview()
    {
        if (_previewAmbient == null)
            return;
        _previewAmbient = null;
        RestoreAll();
        ApplyToScene();
    }

    public static void SetAmbientPreview(Color c)
    {
        _previewAmbient = c;
        RestoreAll();
        ApplyToScene();
    }

    /// <summary>
    /// While a rule colour is applied the live setting is the rule's, so the snapshot is returned
    /// instead.
    /// </summary>
    public static Color CurrentAmbientVanilla => _ambientApplied ? _ambVanLight : RenderSettings.ambientLight;

    public static void WriteRule(string scene, Color oldC, Color newC)
    {
        // The written line has no tolerance suffix, so it loads with the default 0.05, and a
        // replaced line loses any suffix it had.
        UpsertRuleLine(RootFileFor(scene), oldC, newC);
        _preview = null;
        // Dropping the preview first means the reload shows the saved rule, not the unsaved one.
        Reload();
    }

    // Takes out the first rule in the root file whose old colour is within a hair of this one
    // (the file rounds to 8-bit hex, so exact float equality would miss what just got written).
    public static void RemoveRule(string scene, Color oldC)
    {
        if (!RemoveRuleLine(RootFileFor(scene), oldC))
            return;
        _preview = null;
        Reload();
    }

    private static void UpsertRuleLine(string file, Color oldC, Color newC)
    {
        // Existing lines, comments included, are kept; only the matching rule line is replaced,
        // otherwise the new rule is appended.
        IOUtil.EnsureDirectoryExists(Path.GetDirectoryName(file));
        var lines = File.Exists(file)
            ? new List<string>(File.ReadAllLines(IOUtil.LongSafe(file)))
            : new List<string>();
        var rule = ToHex(oldC) + " -> " + ToHex(newC);
        var at = FindRuleLine(lines, oldC);
        if (at >= 0)
            lines[at] = rule;
        else
            lines.Add(rule);
        File.WriteAllLines(IOUtil.LongSafe(file), lines);
    }

    /// <summary>
    /// Returns false when there is no file or no matching line, so callers skip the reload.
    /// </summary>
    private static bool RemoveRuleLine(string file, Color oldC)
    {
        if (!File.Exists(file))
            return false;
        var lines = new List<string>(File.ReadAllLines(IOUtil.LongSafe(file)));
        var at = FindRuleLine(lines, oldC);
        if (at < 0)
            return false;
        lines.RemoveAt(at);
        File.WriteAllLines(IOUtil.LongSafe(file), lines);
        return true;
    }

    // The colour a renderer had before a scene rule changed it, so the editor opens on what the
    // player saw rather than the recolour already applied.
    public static bool TryGetVanilla(int rendererId, out Color vanilla)
    {
        // Only scene-rule records are looked up; a globally tracked object is found through
        // TryGetGlobalFrom.
        if (_applied.TryGetValue(rendererId, out var rec))
        {
            vanilla = rec.Vanilla;
            return true;
        }
        vanilla = default;
        return false;
    }

    // The root file's tint rules, old colour and written colour; particle lines are left out.
    public static List<(Color Old, Color New)> GetRootRules(string scene)
    {
        var result = new List<(Color Old, Color New)>();
        var file = RootFileFor(scene);
        if (!File.Exists(file))
            return result;
        foreach (var raw in File.ReadAllLines(IOUtil.LongSafe(file)))
            if (TryParseRuleLine(raw, out var particle, out var rule) && !particle)
                result.Add((rule.Old, rule.New));
        return result;
    }

    // The rule line whose old colour matches (within a hair of the file's own 8-bit rounding).
    private static int FindRuleLine(List<string> lines, Color oldC)
    {
        // Particle lines are passed over, so a particle rule with the same old colour is never
        // replaced or removed here.
        for (int i = 0; i < lines.Count; i++)
            if (TryParseRuleLine(lines[i], out var particle, out var rule)
                && !particle
                && Match(rule.Old, oldC, Mathf.Max(rule.Tol, DefaultTolerance)))
                return i;
        return -1;
    }

    public static void WriteAmbientRule(string scene, Color c)
    {
        var file = RootFileFor(scene);
        IOUtil.EnsureDirectoryExists(Path.GetDirectoryName(file));
        var lines = File.Exists(file)
            ? new List<string>(File.ReadAllLines(IOUtil.LongSafe(file)))
            : new List<string>();
        // Only the first ambient line is replaced; with none, the entry goes at the top of the
        // file.
        var idx = lines.FindIndex(l => l.TrimStart().StartsWith("ambient:", StringComparison.OrdinalIgnoreCase));
        var entry = "ambient: " + ToHex(c);
        if (idx >= 0)
            lines[idx] = entry;
        else
            lines.Insert(0, entry);
        File.WriteAllLines(IOUtil.LongSafe(file), lines);
        // The preview is dropped before the reload so the saved colour is what gets applied.
        _previewAmbient = null;
        Reload();
    }

    public static void RemoveAmbientRule(string scene)
    {
        var file = RootFileFor(scene);
        if (!File.Exists(file))
            return;
        var lines = new List<string>(File.ReadAllLines(IOUtil.LongSafe(file)));
        // Every ambient line is removed, and the file is left untouched when there were none.
        if (lines.RemoveAll(l => l.TrimStart().StartsWith("ambient:", StringComparison.OrdinalIgnoreCase)) == 0)
            return;
        File.WriteAllLines(IOUtil.LongSafe(file), lines);
        _previewAmbient = null;
        Reload();
    }

    public static bool TryGetRootAmbient(string scene, out Color c)
    {
        c = default;
        var file = RootFileFor(scene);
        if (!File.Exists(file))
            return false;
        foreach (var raw in File.ReadAllLines(IOUtil.LongSafe(file)))
        {
            var t = raw.Trim();
            if (!t.StartsWith("ambient:", StringComparison.OrdinalIgnoreCase))
                continue;
            // The first ambient line with valid hex wins; an unreadable one is skipped and the
            // search goes on.
            if (TryParseHex(t[8..].Trim(), out c))
                return true;
        }
        return false;
    }

    /// <summary>
    /// One old-to-new mapping with its tolerance; Source is the pack path, or null for the root
    /// file, and names the side in conflict records.
    /// </summary>
    private sealed class Rule
    {
        public Color Old;
        public Color New;
        public float Tol = DefaultTolerance;
        public string Source;
    }

    /// <summary>
    /// Groups are merged from every loaded file and gate all renderer rules of the scene.
    /// </summary>
    private sealed class SceneRules
    {
        public readonly List<Rule> Renderer = [];
        public readonly List<Rule> Particle = [];
        public readonly List<string> Groups = [];
        public Color? Ambient;
    }

    // The preview rule first, then the file rules it does not overlap.
    private static List<Rule> EffectiveRendererRules()
    {
        // With no preview the loaded list itself is returned, or an empty list when the scene has
        // no rules.
        if (_preview == null)
            return _rules?.Renderer ?? [];
        var list = new List<Rule> { _preview };
        if (_rules != null)
            foreach (var rule in _rules.Renderer)
                if (!Match(rule.Old, _preview.Old, Mathf.Max(rule.Tol, _preview.Tol)))
                    list.Add(rule);
        return list;
    }

    private static SceneRules LoadRules(string scene)
    {
        // Conflicts are cleared per load, so only those of the scene just read are reported.
        ConflictTracker.ClearTypes("recolour");
        SceneRules rules = null;
        string ambientSource = null;
        var renderer = new List<Rule>();
        var particle = new List<Rule>();

        // A wider tolerance band covers the same colour, so two entries near enough to the same
        // old colour are one rule; a matching old colour with a different new colour is a conflict.
        Rule FindNear(List<Rule> list, Rule r)
        {
            foreach (var x in list)
                if (Match(x.Old, r.Old, Mathf.Max(x.Tol, r.Tol)))
                    return x;
            return null;
        }

        void LoadFile(string file, string source, bool rootWins)
        {
            if (!File.Exists(file))
                return;
            // Created only once some file exists, so a scene with no files yields null and
            // ApplyToScene has nothing to apply.
            rules ??= new SceneRules();
            foreach (var raw in File.ReadAllLines(IOUtil.LongSafe(file)))
            {
                var line = raw.Trim();
                if (line.Length == 0)
                    continue;
                if (line.StartsWith("group:", StringComparison.OrdinalIgnoreCase))
                {
                    // group: is six characters long; a duplicate group string is added once.
                    var g = line[6..].Trim();
                    if (g.Length > 0 && !rules.Groups.Contains(g))
                        rules.Groups.Add(g);
                    continue;
                }
                if (line.StartsWith("ambient:", StringComparison.OrdinalIgnoreCase))
                {
                    if (!TryParseHex(line[8..].Trim(), out var c))
                        continue;
                    // Packs keep the first ambient they see; the root file overrides any pack
                    // value and records a conflict only when the colours differ.
                    if (rules.Ambient == null || rootWins)
                    {
                        if (rules.Ambient != null && !SameColour(rules.Ambient.Value, c))
                            ConflictTracker.Record("recolour", scene + "/ambient", null, ambientSource, null, null, null);
                        rules.Ambient = c;
                        ambientSource = source;
                    }
                    else if (!SameColour(rules.Ambient.Value, c))
                        ConflictTracker.Record("recolour", scene + "/ambient", ambientSource, source, null, null, null);
                    continue;
                }
                if (!TryParseRuleLine(line, out var isParticle, out var rule))
                    continue;
                rule.Source = source;
                var dest = isParticle ? particle : renderer;
                // Particle and renderer rules are merged separately, so the same old colour can
                // have a tint rule and a particle rule.
                var existing = FindNear(dest, rule);
                if (existing == null)
                    dest.Add(rule);
                else if (rootWins)
                {
                    if (!SameColour(existing.New, rule.New))
                        ConflictTracker.Record("recolour", scene + "/" + ToHex(rule.Old), null, existing.Source, null, null, null);
                    // The root rule takes the earlier entry's position, keeping list order and
                    // therefore first-match priority.
                    dest[dest.IndexOf(existing)] = rule;
                }
                else if (!SameColour(existing.New, rule.New))
                    ConflictTracker.Record("recolour", scene + "/" + ToHex(rule.Old), existing.Source, source, null, null, null);
            }
        }

        // Packs load first in active-pack order without override, so among packs the earliest
        // wins; the root file loads last with override.
        foreach (var pack in PackManager.ActivePackPaths)
            LoadFile(Path.Combine(PackFolder(pack), scene + ".txt"), pack, false);
        LoadFile(RootFileFor(scene), null, true);

        if (rules == null)
            return null;
        // Rules are gathered in local lists and only added once every file has been read.
        rules.Renderer.AddRange(renderer);
        rules.Particle.AddRange(particle);
        if (rules.Renderer.Count > 0 || rules.Particle.Count > 0 || rules.Ambient != null)
            Plugin.Logger.LogInfo(
                $"[Recolour] Scene '{scene}': {rules.Renderer.Count} renderer rule(s), " +
                $"{rules.Particle.Count} particle rule(s), {rules.Groups.Count} group scope(s)" +
                (rules.Ambient != null ? $", ambient {ToHex(rules.Ambient.Value)}" : "") + ".");
        return rules;
    }

    // old -> new [tolerance], optional particle: prefix
    private static bool TryParseRuleLine(string line, out bool particle, out Rule rule)
    {
        particle = false;
        rule = null;
        line = line.Trim();
        if (line.StartsWith("particle:", StringComparison.OrdinalIgnoreCase))
        {
            particle = true;
            // particle: is nine characters long.
            line = line[9..].Trim();
        }
        var arrow = line.IndexOf("->", StringComparison.Ordinal);
        if (arrow < 0)
            return false;
        var oldHex = line[..arrow].Trim();
        var rest = line[(arrow + 2)..].Trim();
        float tol = DefaultTolerance;
        // Everything after the first space following the arrow is tolerance text, so B0B0C8 ->
        // 75E6FA 0.1 gives the colour 75E6FA and tolerance 0.1.
        var sp = rest.IndexOf(' ');
        if (sp > 0)
        {
            var tolStr = rest[(sp + 1)..].Trim();
            rest = rest[..sp].Trim();
            // Unparsable tolerance text leaves the default, and parsed values are clamped to
            // 0.001..0.5, so 0.9 becomes 0.5.
            if (float.TryParse(tolStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var t))
                tol = Mathf.Clamp(t, 0.001f, 0.5f);
        }
        // Either colour failing to parse rejects the whole line.
        if (!TryParseHex(oldHex, out var o) || !TryParseHex(rest, out var n))
            return false;
        rule = new Rule { Old = o, New = n, Tol = tol };
        return true;
    }

    private static bool SameColour(Color a, Color b)
    {
        // Equal once rounded to the file's 8-bit hex.
        var (ar, ag, ab, aa) = Key(a);
        var (br, bg, bb, ba) = Key(b);
        return ar == br && ag == bg && ab == bb && aa == ba;
    }

    private static bool InGroups(Transform t)
    {
        // Builds the full hierarchy path from the root down, such as Root/Prince_Skin/Head,
        // without the scene name.
        var path = t.name;
        for (var p = t.parent; p != null; p = p.parent)
            path = p.name + "/" + path;
        foreach (var g in _rules.Groups)
            if (path.IndexOf(g, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        return false;
    }

    #region Global: a per renderer object watch across every scene

    // A renderer or tk2d sprite a global rule has tinted.
    private sealed class TrackedTint
    {
        public Color From;       // vanilla, restored when the match drops
        public Color Written;    // the colour last left on the object
        public Rule Rule;         // the rule that matched
        public Sprite SpriteRef;  // a sprite swap drops the match
        public int TkSpriteId;    // tk2d sprite id; a change drops the match
    }

    /// <summary>
    /// Keyed by instance id; entries are added by TickGlobal and removed by EnforceGlobal or
    /// ReleaseAllGlobal.
    /// </summary>
    private static readonly Dictionary<int, (SpriteRenderer Obj, TrackedTint Rec)> _trackedSr = [];
    private static readonly Dictionary<int, (tk2dBaseSprite Obj, TrackedTint Rec)> _trackedTk = [];

    private static List<Rule> _globalRules;
    private static Rule _globalPreview;

    /// <summary>
    /// Minimum gap between two object searches of the same type.
    /// </summary>
    private const float GlobalSearchSeconds = 0.25f;
    /// <summary>
    /// Wall-clock budget for one walk slice; the clock is checked every 32 objects, so a slice can
    /// run a little over.
    /// </summary>
    private const double GlobalWalkBudgetMs = 0.5;

    private static SpriteRenderer[] _globalSr = [];
    private static tk2dBaseSprite[] _globalTk = [];
    private static int _globalSrNext;
    private static int _globalTkNext;
    private static float _nextSrSearch;
    private static float _nextTkSearch;
    private static readonly Stopwatch _globalWalkClock = new();

    public static string GlobalFile => Path.Combine(Plugin.BasePath, Folder, "_global.txt");

    public static int GlobalTrackedCount => _trackedSr.Count + _trackedTk.Count;

    // Preview and load-order merge of the global file, rebuilt on change only.
    private static readonly List<Rule> _effGlobal = [];
    private static bool _effGlobalDirty = true;

    private static List<Rule> EffectiveGlobalRules()
    {
        if (_globalRules == null)
        {
            // A null rule list means a reload was requested, so the merged list must also be
            // rebuilt.
            LoadGlobalRules();
            _effGlobalDirty = true;
        }
        if (_effGlobalDirty)
        {
            _effGlobalDirty = false;
            _effGlobal.Clear();
            if (_globalPreview != null)
                _effGlobal.Add(_globalPreview);
            foreach (var r in _globalRules)
                if (_globalPreview == null || !Match(r.Old, _globalPreview.Old, Mathf.Max(r.Tol, _globalPreview.Tol)))
                    _effGlobal.Add(r);
        }
        return _effGlobal;
    }

    private static void LoadGlobalRules()
    {
        ConflictTracker.ClearTypes("recolour-global");
        // Global files hold no groups or ambient: those lines have no arrow, fail to parse and are
        // dropped.
        _globalRules = [];

        void LoadFile(string file, string source, bool rootWins)
        {
            if (!File.Exists(file))
                return;
            foreach (var raw in File.ReadAllLines(IOUtil.LongSafe(file)))
            {
                var line = raw.Trim();
                if (line.Length == 0)
                    continue;
                // Global rules are tint rules only; particle lines are skipped.
                if (!TryParseRuleLine(line, out var particle, out var rule) || particle)
                    continue;
                rule.Source = source;
                Rule existing = null;
                // Same nearness test as the scene loader: the wider of the two tolerances decides
                // whether two lines are one rule.
                foreach (var r in _globalRules)
                    if (Match(r.Old, rule.Old, Mathf.Max(r.Tol, rule.Tol)))
                    {
                        existing = r;
                        break;
                    }
                if (existing == null)
                    _globalRules.Add(rule);
                else if (rootWins)
                {
                    if (!SameColour(existing.New, rule.New))
                        ConflictTracker.Record("recolour-global", "_global/" + ToHex(rule.Old), null, existing.Source, null, null, null);
                    _globalRules[_globalRules.IndexOf(existing)] = rule;
                }
                else if (!SameColour(existing.New, rule.New))
                    ConflictTracker.Record("recolour-global", "_global/" + ToHex(rule.Old), existing.Source, source, null, null, null);
            }
        }

        // Pack _global.txt files load first, the earliest pack winning, then the root _global.txt
        // overrides them.
        foreach (var pack in PackManager.ActivePackPaths)
            LoadFile(Path.Combine(PackFolder(pack), "_global.txt"), pack, false);
        LoadFile(GlobalFile, null, true);
        if (_globalRules.Count > 0)
            Plugin.Logger.LogInfo($"[Recolour] Global: {_globalRules.Count} volatile rule(s) loaded.");
    }

    /// <summary>
    /// First match in list order, so the global preview, kept first in the merged list, wins over
    /// file rules.
    /// </summary>
    private static Rule MatchGlobalRule(List<Rule> rules, Color c)
    {
        foreach (var r in rules)
            if (Match(c, r.Old, r.Tol))
                return r;
        return null;
    }

    // Once per frame: searches for sprite renderers and tk2d sprites at most every
    // GlobalSearchSeconds, then walks the found set in slices of GlobalWalkBudgetMs, tinting and
    // tracking what a global rule matches.
    public static void TickGlobal()
    {
        var rules = EffectiveGlobalRules();
        if (rules.Count == 0)
        {
            // With no rules every tracked object gets its vanilla colour back and the found arrays
            // are dropped.
            if (GlobalTrackedCount > 0)
                ReleaseAllGlobal();
            if (_globalSr.Length > 0 || _globalTk.Length > 0)
                ResetGlobalSweep();
            return;
        }
        float now = Time.realtimeSinceStartup;
        // A search is only allowed once the previous walk has reached its end, so a walk is never
        // cut off by a new search.
        bool atEnd = _globalSrNext >= _globalSr.Length;
        bool atTkEnd = _globalTkNext >= _globalTk.Length;
        if (atEnd && now >= _nextSrSearch)
        {
            _globalSr = UnityEngine.Object.FindObjectsByType<SpriteRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            _globalSrNext = 0;
            _nextSrSearch = now + GlobalSearchSeconds;
            // Each call either searches or walks, so the heavy search calls stay on their own
            // frames.
            return;
        }
        if (atTkEnd && now >= _nextTkSearch)
        {
            _globalTk = UnityEngine.Object.FindObjectsByType<tk2dBaseSprite>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            _globalTkNext = 0;
            _nextTkSearch = now + GlobalSearchSeconds;
            return;
        }
        _globalWalkClock.Restart();
        while (_globalSrNext < _globalSr.Length)
        {
            // (index & 31) == 0 checks the clock once every 32 entries, keeping the Stopwatch
            // reads cheap.
            if ((_globalSrNext & 31) == 0 && _globalWalkClock.Elapsed.TotalMilliseconds >= GlobalWalkBudgetMs)
                return;
            var sr = _globalSr[_globalSrNext++];
            if (sr == null)
                continue;
            var id = sr.GetInstanceID();
            // Objects already recoloured by a scene rule are skipped, so scene rules take
            // precedence.
            if (_trackedSr.ContainsKey(id) || _applied.ContainsKey(id))
                continue;
            var hit = MatchGlobalRule(rules, sr.color);
            if (hit != null)
            {
                // SpriteRef records the sprite at match time; EnforceGlobal drops the tint if the
                // sprite changes.
                _trackedSr[id] = (sr, new TrackedTint { From = sr.color, Written = hit.New, Rule = hit, SpriteRef = sr.sprite });
                sr.color = hit.New;
            }
        }
        while (_globalTkNext < _globalTk.Length)
        {
            if ((_globalTkNext & 31) == 0 && _globalWalkClock.Elapsed.TotalMilliseconds >= GlobalWalkBudgetMs)
                return;
            var tk = _globalTk[_globalTkNext++];
            if (tk == null)
                continue;
            var id = tk.GetInstanceID();
            // Only already tracked sprites are skipped here; scene records hold sprite renderers,
            // not tk2d sprites.
            if (_trackedTk.ContainsKey(id))
                continue;
            var hit = MatchGlobalRule(rules, tk.color);
            if (hit != null)
            {
                _trackedTk[id] = (tk, new TrackedTint { From = tk.color, Written = hit.New, Rule = hit, TkSpriteId = tk.spriteId });
                tk.color = hit.New;
            }
        }
    }

    private static void ResetGlobalSweep()
    {
        _globalSr = [];
        _globalTk = [];
        _globalSrNext = _globalTkNext = 0;
        _nextSrSearch = 0;
        // The sprite renderer search is due at once and the tk2d one half the interval later, so
        // the two searches fall on different frames.
        _nextTkSearch = Time.realtimeSinceStartup + GlobalSearchSeconds / 2f;
    }

    // Edits restart both searches at once.
    private static void SearchGlobalNow()
    {
        ResetGlobalSweep();
        // Both searches are due at once, though each tick still runs only one of them.
        _nextTkSearch = 0;
    }

    private static bool SameRGB(Color a, Color b) =>
        Mathf.Approximately(a.r, b.r) && Mathf.Approximately(a.g, b.g) && Mathf.Approximately(a.b, b.b);

    // Object alpha is often the live visibility signal, so a restore keeps the object's own alpha.
    private static Color WithAlphaOf(Color rgb, Color alphaSrc) => new(rgb.r, rgb.g, rgb.b, alphaSrc.a);

    public static void EnforceGlobal()
    {
        // Without tracked objects there is nothing to check, and the rule list is not loaded.
        if (GlobalTrackedCount == 0)
            return;
        var rules = EffectiveGlobalRules();
        List<int> drop = null;
        foreach (var kv in _trackedSr)
        {
            var (obj, rec) = kv.Value;
            if (obj == null)
            {
                (drop ??= []).Add(kv.Key);
                continue;
            }
            // Contains compares Rule references, so after a reload builds new Rule objects every
            // record falls here and is released, to be matched again by the next sweep.
            if (!rules.Contains(rec.Rule) || obj.sprite != rec.SpriteRef)
            {
                // The vanilla colour is written back only if the object still shows the rule's
                // RGB; a colour the game has set since is left alone.
                if (SameRGB(obj.color, rec.Written))
                    obj.color = WithAlphaOf(rec.From, obj.color);
                (drop ??= []).Add(kv.Key);
                continue;
            }
            // A colour still on the written RGB only follows its alpha; a new colour is matched again.
            var cur = obj.color;
            if (SameRGB(cur, rec.Written))
            {
                if (cur != rec.Written)
                    rec.Written = cur;
            }
            else
            {
                // The game has set a new colour, so the current colour becomes the new vanilla and
                // is checked against the rules again.
                var hop = MatchGlobalRule(rules, cur);
                if (hop != null)
                {
                    rec.From = cur;
                    rec.Written = hop.New;
                    rec.Rule = hop;
                    obj.color = hop.New;
                }
                else
                    (drop ??= []).Add(kv.Key);
            }
        }
        if (drop != null)
        {
            foreach (var id in drop)
                _trackedSr.Remove(id);
            // The list is cleared and reused for the tk2d loop.
            drop.Clear();
        }
        foreach (var kv in _trackedTk)
        {
            var (obj, rec) = kv.Value;
            if (obj == null)
            {
                (drop ??= []).Add(kv.Key);
                continue;
            }
            // A change of sprite id counts as a different sprite and releases the tint, as a
            // sprite swap does for renderers.
            if (!rules.Contains(rec.Rule) || obj.spriteId != rec.TkSpriteId)
            {
                if (SameRGB(obj.color, rec.Written))
                    obj.color = WithAlphaOf(rec.From, obj.color);
                (drop ??= []).Add(kv.Key);
                continue;
            }
            var cur = obj.color;
            if (SameRGB(cur, rec.Written))
            {
                if (cur != rec.Written)
                    rec.Written = cur;
            }
            else
            {
                var hop = MatchGlobalRule(rules, cur);
                if (hop != null)
                {
                    rec.From = cur;
                    rec.Written = hop.New;
                    rec.Rule = hop;
                    obj.color = hop.New;
                }
                else
                    (drop ??= []).Add(kv.Key);
            }
        }
        if (drop != null)
            foreach (var id in drop)
                _trackedTk.Remove(id);
    }

    private static void ReleaseAllGlobal()
    {
        // As in EnforceGlobal, only objects still showing the written RGB are restored.
        foreach (var (obj, rec) in _trackedSr.Values)
            if (obj != null && SameRGB(obj.color, rec.Written))
                obj.color = WithAlphaOf(rec.From, obj.color);
        _trackedSr.Clear();
        foreach (var (obj, rec) in _trackedTk.Values)
            if (obj != null && SameRGB(obj.color, rec.Written))
                obj.color = WithAlphaOf(rec.From, obj.color);
        _trackedTk.Clear();
    }

    public static void SetGlobalPreview(Color oldC, Color newC, float tol = DefaultTolerance)
    {
        _globalPreview = new Rule { Old = oldC, New = newC, Tol = tol };
        _effGlobalDirty = true;
        // The searches restart so objects matching the new preview are found without waiting out
        // the interval.
        SearchGlobalNow();
    }

    public static void ClearGlobalPreview()
    {
        // Tracked tints from the preview are released by EnforceGlobal once the rule leaves the
        // merged list.
        if (_globalPreview == null)
            return;
        _globalPreview = null;
        _effGlobalDirty = true;
    }

    public static void WriteGlobalRule(Color oldC, Color newC)
    {
        // Writes the root _global.txt only; pack global files are never edited.
        UpsertRuleLine(GlobalFile, oldC, newC);
        _globalPreview = null;
        ReloadGlobal();
    }

    public static void RemoveGlobalRule(Color oldC)
    {
        if (!RemoveRuleLine(GlobalFile, oldC))
            return;
        _globalPreview = null;
        ReloadGlobal();
    }

    public static bool TryGetGlobalRule(Color oldC, out Color newC)
    {
        newC = default;
        // Loads on demand, so this works before the first tick.
        if (_globalRules == null)
            LoadGlobalRules();
        foreach (var r in _globalRules)
            if (Match(r.Old, oldC, Mathf.Max(r.Tol, DefaultTolerance)))
            {
                newC = r.New;
                return true;
            }
        return false;
    }

    public static bool TryGetGlobalFrom(int rendererId, out Color from)
    {
        // Sprite renderers are checked before tk2d sprites, both keyed by instance id.
        if (_trackedSr.TryGetValue(rendererId, out var sr))
        {
            from = sr.Rec.From;
            return true;
        }
        if (_trackedTk.TryGetValue(rendererId, out var tk))
        {
            from = tk.Rec.From;
            return true;
        }
        from = default;
        return false;
    }

    public static void ReloadGlobal()
    {
        // The rules reload lazily on the next EffectiveGlobalRules call, and the sweep restarts so
        // matches are found at once.
        _globalRules = null;
        _effGlobalDirty = true;
        SearchGlobalNow();
    }

    #endregion

    #region Parsing

    // RRGGBB or RRGGBBAA, with or without a leading #
    public static bool TryParseHex(string s, out Color c)
    {
        c = default;
        if (string.IsNullOrEmpty(s))
            return false;
        if (s[0] == '#')
            s = s[1..];
        if (s.Length != 6 && s.Length != 8)
            return false;
        // Non-hex characters make parsing fail, and the whole line is rejected.
        if (!uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v))
            return false;
        // Six digits get a full alpha byte: B0B0C8 becomes 0xB0B0C8FF, giving r 176/255, about
        // 0.690, and alpha 1.
        if (s.Length == 6)
            v = (v << 8) | 0xFF;
        c = new Color(((v >> 24) & 0xFF) / 255f, ((v >> 16) & 0xFF) / 255f, ((v >> 8) & 0xFF) / 255f, (v & 0xFF) / 255f);
        return true;
    }

    public static string ToHex(Color c)
    {
        // Always writes eight digits with alpha, so #B0B0C8FF rather than the six-digit form.
        var (r, g, b, a) = Key(c);
        return $"#{r:X2}{g:X2}{b:X2}{a:X2}";
    }

    /// <summary>
    /// Inclusive on all four channels including alpha, so a faded copy of a colour can fall outside
    /// the tolerance.
    /// </summary>
    public static bool Match(Color a, Color b, float tol) =>
        Mathf.Abs(a.r - b.r) <= tol && Mathf.Abs(a.g - b.g) <= tol
                                    && Mathf.Abs(a.b - b.b) <= tol && Mathf.Abs(a.a - b.a) <= tol;

    // 8 bit per channel, as the file writes it.
    private static (byte r, byte g, byte b, byte a) Key(Color c) =>
        ((byte)Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255f),
         (byte)Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255f),
         (byte)Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255f),
         (byte)Mathf.RoundToInt(Mathf.Clamp01(c.a) * 255f));

    #endregion
}
