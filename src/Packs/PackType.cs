using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Stitchwork.Handlers;

namespace Stitchwork.Packs
{
    public class PackInfo
    {
        private string _effAuthor;
        private bool _effAuthorComputed;
        public string Path { get; }
        public string Name { get; }
        public string Author { get; }
        public string EffectiveAuthor
        {
            get
            {
                // A separate flag is needed because null is a valid cached result; a plain null
                // check would recompute on every read when no author is found.
                if (!_effAuthorComputed) { _effAuthor = ComputeEffectiveAuthor(); _effAuthorComputed = true; }
                return _effAuthor;
            }
        }
        private string ComputeEffectiveAuthor()
        {
            if (!string.IsNullOrEmpty(Author)) return Author;

            // Customizer packs never take an author from their folder name.
            if (Source == PackSource.Customizer) return null;

            string parent = System.IO.Path.GetFileName(
                System.IO.Path.GetDirectoryName(Path)) ?? "";
            if (string.IsNullOrEmpty(parent)) return null;

            // Example: folder "abc-My_Pack" gives "abc"; "Pack-2" gives null because a digit
            // follows the dash; "-Pack" and "Pack-" give null.
            int dash = parent.IndexOf('-');
            if (dash <= 0 || dash >= parent.Length - 1) return null; // no separator / nothing after it

            // a digit right after the first '-' marks a numeric suffix, not an author
            if (char.IsDigit(parent[dash + 1])) return null;

            // otherwise the text before the first '-' is taken as the author
            return parent.Substring(0, dash);
        }

        private string _displayName;
        public string DisplayName
        {
            get { return _displayName ?? (_displayName = ComputeDisplayName()); }
        }
        private string ComputeDisplayName()
        {
            // An explicit Author, or no author taken from the folder, leaves Name as it is.
            if (!string.IsNullOrEmpty(Author) || EffectiveAuthor == null) return Name;

            string parent = System.IO.Path.GetFileName(
                System.IO.Path.GetDirectoryName(Path)) ?? "";
            // The folder prefix is stripped only when Name is the folder name itself, ignoring
            // case.
            if (!string.Equals(Name, parent, StringComparison.OrdinalIgnoreCase)) return Name;

            // EffectiveAuthor here is the text before the first '-' of this same folder, so
            // skipping its length plus one drops "author-". Example: "abc-My_Pack" becomes "My
            // Pack".
            return parent.Substring(EffectiveAuthor.Length + 1).Replace('_', ' ');
        }
        public string Version { get; }
        public string Description { get; }
        public string CoverField { get; }
        public PackSource Source { get; }

        private string _stableId;
        public string StableId
        {
            get
            {
                // Caching is sound because Author and Name are get-only. Example: author "abc",
                // name "My Pack" gives "abc/My Pack"; with no author it is just the name.
                return _stableId ?? (_stableId = SanitizeId(string.IsNullOrEmpty(Author) ? Name : Author + "/" + Name));
            }
        }
        // `|` / tab / newlines would break the id format
        private static string SanitizeId(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace('|', '_').Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
        }
        public PackStats Stats { get; set; }

        public PackInfo(string path, string name, PackSource source, string author = null,
                        string version = null, string description = null, string coverField = null)
        {
            Path = path;
            Name = name;
            Source = source;
            Author = author;
            Version = version;
            Description = description;
            CoverField = coverField;
        }

        /// <summary>
        /// Clone passes itself as the state. In CloneWith, metadata, Stats and Rules come from this
        /// pack, and Stats and Rules are shared, not copied. The enabled flag, reload trigger,
        /// conditions and set states come from the given pack, and conditions and set states are
        /// deep-copied so edits to the copy leave the source alone.
        /// </summary>
        public PackInfo Clone() =>
            CloneWith(this);

        // create a new object with this pack's metadata but the given pack's state applied
        public PackInfo CloneWith(PackInfo state) => new PackInfo(Path, Name, Source,
                                  Author, Version, Description, CoverField)
        {
            IsEnabled = state.IsEnabled,
            Stats = Stats,
            Conditions = state.Conditions.Select(c => c.Clone()).ToList(),
            ReloadTrigger = state.ReloadTrigger,
            Rules = Rules,
            // user-declared set switches are deep-copied from the given state
            SetStates = state.SetStates.ToDictionary(
                kv => kv.Key, kv => kv.Value.Clone(), StringComparer.OrdinalIgnoreCase),
        };

        public ReloadTrigger ReloadTrigger { get; set; }

        // true when the pack carries at least one condition
        public bool HasConditions => Conditions.Count > 0;

        // static rule set from pack.json — null when the pack has none
        internal PackRules Rules { get; set; }
        /// <summary>
        /// False both when there is no pack.json rule set and when it declares no sets.
        /// </summary>
        internal bool HasSets => Rules != null && Rules.Sets.Count > 0;

        // true when the set has no user state, or it is switched on and its conditions hold here & now
        internal bool UserAllows(string set, string sceneName, IReadOnlyList<PackInfo> allPacks)
            => !SetStates.TryGetValue(set, out SetUserState st)
            || (!st.Off && EvaluateDnf(st.Conditions, sceneName, allPacks));

        // a stable key over every non-default set state — pack conditions feed their triggers,
        // so an edit must reload
        internal string SetStatesKey() => string.Join("\n", SetStates
            .Where(kv => !kv.Value.IsDefault).OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
            .Select(kv => $"{kv.Key}|{kv.Value.Off}|{string.Join("\t", kv.Value.Conditions.Select(c => c.Serialize()))}"));
        // conditions
        public List<PackCondition> Conditions { get; set; } = new List<PackCondition>();
        // user state of each declared set on this pack, keyed by set name
        public Dictionary<string, SetUserState> SetStates { get; set; } =
            new Dictionary<string, SetUserState>(StringComparer.OrdinalIgnoreCase);
        // is this pack currently contributing?
        public bool IsEnabled { get; set; }

        public bool EvaluateConditions(string sceneName, IReadOnlyList<PackInfo> allPacks)
            => EvaluateDnf(Conditions, sceneName, allPacks);

        // disjunction-of-conjunctions: chained conditions are ANDed together; a condition whose
        // JoinNext is Or closes its group, and any group that holds makes the result true
        internal static bool EvaluateDnf(List<PackCondition> conditions, string sceneName, IReadOnlyList<PackInfo> allPacks)
        {
            // A pack or set with no conditions always applies.
            if (conditions.Count == 0) return true;
            bool group = true, any = false;
            for (int i = 0; i < conditions.Count; i++)
            {
                // Compound & does not short-circuit, so every condition is evaluated even after
                // its group has already failed.
                group &= conditions[i].Evaluate(sceneName, allPacks);
                // The last condition always closes the final group, whatever its JoinNext.
                // Example: [A And, B Or, C] evaluates as (A && B) || C.
                if (i == conditions.Count - 1 || conditions[i].JoinNext == LogicJoin.Or)
                {
                    if (group) any = true;
                    // The next group starts from true.
                    group = true;
                }
            }
            return any;
        }
    }

    // state of one declared set ON THIS PACK — keyed by name in PackInfo.SetStates
    public sealed class SetUserState
    {
        public bool Off { get; set; } // manual switch off
        // conditions under which the set applies
        public List<PackCondition> Conditions { get; set; } = new List<PackCondition>();
        /// <summary>
        /// A default state allows the set just as a missing entry does, which is why SetStatesKey
        /// leaves it out.
        /// </summary>
        public bool IsDefault => !Off && Conditions.Count == 0;
        /// <summary>
        /// Conditions are deep-copied so editing the copy never changes this state.
        /// </summary>
        public SetUserState Clone() => new SetUserState
            { Off = Off, Conditions = Conditions.Select(c => c.Clone()).ToList() };
    }

    // locations of pack content
    public static class PackLayout
    {
        private static string _customizerRoot;

        // content roots a pack may use (also the set that makes a folder count as resource content)
        public static readonly string[] ContentRoots =
            { "Sprites", "Spritesheets", "Sounds", "Videos", "Text", "Fonts", "Recolor" };

        // case-insensitive set of registered marker roots (full paths)
        private static readonly HashSet<string> _markerRoots =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // "CustomKnight" skin files → native sheet paths inside a pack:
        // (loose file name, relative path under the pack)
        public static readonly (string file, string relPath)[] CustomKnightMap = new[]
        {
            ("Knight.png",    "Spritesheets/Knight(Hollownest)/atlas0.png"),
            ("Hud.png",       "Spritesheets/HUD Cln(Hollownest)/atlas0.png"),
            ("Geo.png",       "Spritesheets/Geo(Hollownest)/atlas0.png"),
            ("Hatchling.png", "Spritesheets/Knight Hatchling Cln(Hollownest)/atlas0.png"),
            ("Wraiths.png",   "Spritesheets/Spell Effects 2(Hollownest)/atlas0.png"),
            ("Grimm.png",     "Spritesheets/Grimmchild Cln(Hollownest)/atlas0.png"),
            ("VoidSpells.png","Spritesheets/Spell Effects Neutral(Hollownest)/atlas0.png"),
            ("Unn.png",       "Spritesheets/Knight Slug Cln(Hollownest)/atlas0.png"),
            ("VS.png",        "Spritesheets/Spell Effects(Hollownest)/atlas0.png"),
            ("Baldur.png",    "Spritesheets/Charm Blocker Cln(Hollownest)/atlas0.png"),
            ("Shield.png",    "Spritesheets/Orbit Shield Cln(Hollownest)/atlas0.png"),
            ("Weaver.png",    "Spritesheets/Weaverling Cln(Hollownest)/atlas0.png"),
            ("Liquid.png",    "Spritesheets/HUD_Soulorb_fills(Hollownest)/atlas0.png"),
            ("Sprint.png",    "Spritesheets/Knight Dream Gate Cln(Hollownest)/atlas0.png"),
            ("OrbFull.png",   "Sprites/T2D/soul_orb_glow0000.png"),
        };

        // where Customizer puts user skins; cached
        public static string CustomizerRoot => _customizerRoot ?? (_customizerRoot = System.IO.Path.Combine(UnityEngine.Application.dataPath, "Mods", "Customizer"));
        // optional custom startup root for ordinary packs; Customizer paths stay untouched
        public static string GlobalPacksRoot
        {
            get
            {
                string override_ = Plugin.Config.GlobalPacksPath;
                // Whitespace-only counts as unset. The override is read on every access rather
                // than cached, so a config change takes effect on the next read.
                if (!string.IsNullOrWhiteSpace(override_)) return override_.Trim();
                return DefaultGlobalPacksRoot;
            }
        }

        private static string _globalPacksRoot;
        /// <summary>
        /// Uses the folder above dataPath, or dataPath itself when it has no parent. Cached after
        /// the first read.
        /// </summary>
        public static string DefaultGlobalPacksRoot
            => _globalPacksRoot ?? (_globalPacksRoot = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(UnityEngine.Application.dataPath) ?? UnityEngine.Application.dataPath, "Packs"));

        public static void ClearMarkerRoots() => _markerRoots.Clear();

        /// <summary>
        /// Roots are stored as full paths so relative and absolute forms of the same folder match.
        /// </summary>
        public static void RegisterMarkerRoot(string packPath) => _markerRoots.Add(System.IO.Path.GetFullPath(packPath));

        /// <summary>
        /// Null or empty returns false before GetFullPath, which would throw on them.
        /// </summary>
        public static bool IsMarkerRoot(string packPath) => !string.IsNullOrEmpty(packPath)
            && _markerRoots.Contains(System.IO.Path.GetFullPath(packPath));

        // a Customizer pack is a registered marker root or lives under the Customizer root
        private static string _customizerRootFull;
        public static bool IsCustomizerPack(string packPath)
        {
            if (string.IsNullOrEmpty(packPath)) return false;
            string full = System.IO.Path.GetFullPath(packPath);
            if (_markerRoots.Contains(full)) return true;
            // The full Customizer root is resolved once and then matched as a case-insensitive
            // prefix.
            string root = _customizerRootFull ?? (_customizerRootFull = System.IO.Path.GetFullPath(CustomizerRoot));
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                && (full.Length == root.Length || full[root.Length] == System.IO.Path.DirectorySeparatorChar
                    || full[root.Length] == System.IO.Path.AltDirectorySeparatorChar);
        }

        public static bool LooksLikeCustomizerSkin(string dir)
        {
            // This check comes first, so a folder with any .dll is rejected even if it has
            // cinematic content.
            if (Directory.EnumerateFiles(dir, "*.dll").Any()) return false; // a folder shipping code is never a skin
            // A cinematic skin qualifies without active.txt.
            if (HasCinematicFolder(dir)) return true; // cinematic skin
            if (!File.Exists(System.IO.Path.Combine(dir, "active.txt"))) return false; // Customizer skins keep their declaring marker
            // a Texture2D folder with images, or any subfolder with atlas images
            return Directory.EnumerateDirectories(dir).Any(sub =>
                       string.Equals(System.IO.Path.GetFileName(sub), "Texture2D", StringComparison.OrdinalIgnoreCase)
                           ? Directory.EnumerateFiles(sub, "*.png").Any()
                           : Directory.EnumerateFiles(sub, "atlas*.png").Any())
                || Directory.EnumerateFiles(dir, "sactx-*.png").Any() // loose atlas skins
                || Directory.EnumerateFiles(dir, "atlas*.png").Any();
        }
        /// <summary>
        /// The extension is lowercased, with its leading dot, before it is looked up in
        /// SupportedExtensions.
        /// </summary>
        public static bool HasCinematicFolder(string dir) =>
            Directory.EnumerateDirectories(dir).Any(sub =>
                (string.Equals(System.IO.Path.GetFileName(sub), "VideoClip", StringComparison.OrdinalIgnoreCase)
                 || string.Equals(System.IO.Path.GetFileName(sub), "Video", StringComparison.OrdinalIgnoreCase))
                && Directory.EnumerateFiles(sub).Any(f => Array.IndexOf(VideoHandler.SupportedExtensions, System.IO.Path.GetExtension(f).ToLowerInvariant()) >= 0));

        // a loose "Knight.png"-format skin folder (a CustomKnight skin)
        public static bool LooksLikeCustomKnightSkin(string dir)
        {
            // Knight.png must sit directly in the folder, matched ignoring case.
            if (!Directory.EnumerateFiles(dir, "*.png")
                .Any(f => string.Equals(System.IO.Path.GetFileName(f), "Knight.png", StringComparison.OrdinalIgnoreCase)))
                return false;
            // native code, a Customizer marker or content folders rule out the CustomKnight format
            if (Directory.EnumerateFiles(dir, "*.dll").Any()) return false;
            // active.txt marks a Customizer skin, so its presence rules this format out.
            if (File.Exists(System.IO.Path.Combine(dir, "active.txt"))) return false;
            // Any native content root folder means an ordinary pack, not a CustomKnight skin.
            foreach (var r in ContentRoots)
                if (Directory.Exists(System.IO.Path.Combine(dir, r))) return false;
            return true;
        }
        // packaging artwork names (icon, logo, library_*) — never content
        public static bool IsPackagingAsset(string filePath)
        {
            // Only the name without extension is compared, so "icon.png" and "ICON.jpg" both
            // match, as does "library_hero.png".
            string n = System.IO.Path.GetFileNameWithoutExtension(filePath);
            return n.Equals("icon", StringComparison.OrdinalIgnoreCase) || n.Equals("logo", StringComparison.OrdinalIgnoreCase)
                || n.StartsWith("library_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Customizer packs use a flat layout, while ordinary packs nest sheets under Spritesheets.
        /// </summary>
        public static string SheetsRoot(string packPath) =>
            IsCustomizerPack(packPath)
                ? packPath // Customizer sheet files live directly under the pack folder
                : System.IO.Path.Combine(packPath, "Spritesheets");

        public static string T2DSheetsRoot(string packPath) =>
            IsCustomizerPack(packPath)
                ? System.IO.Path.Combine(packPath, "Texture2D") // Customizer's own T2D asset folder
                : System.IO.Path.Combine(packPath, "Spritesheets", "T2D");

        public static string VideosRoot(string packPath) =>
            IsCustomizerPack(packPath)
                ? packPath // Customizer video folders live directly under the pack folder
                : System.IO.Path.Combine(packPath, "Videos");
    }
}
