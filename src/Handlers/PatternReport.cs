/*
 * Builds a plain-text report of how much of Hornet's animation, voice and text a pack replaces,
 * writes it under the plugin's Patterns folder and returns a one-line summary. Write gathers
 * Hornet's animation libraries through HornetLibraries and walks each clip's frames. It asks
 * SpriteLoader which source wins each sprite and tallies the result into Clip objects, whose State
 * is derived from those counts. Line and Section turn the clips into the NEXT, starter, partial,
 * done and untouched sections. Voice and Text then append sections that test AudioHandler and
 * DialogueHandler results against the pack's folder. If no library is found, Write returns a
 * message and reportPath stays null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Stitchwork.Handlers;
using Stitchwork.Packs;
using Stitchwork.Util;
using UnityEngine;

namespace Stitchwork.Handlers;

/// <summary>
/// A pack's sprites laid out against the animations that show them, grouped by animation rather than by
/// atlas: every frame of every clip, with where that frame's sprite comes from.
/// </summary>
internal static class PatternReport
{
    /// <summary>The starter set: idle, running, landing and the attacks.</summary>
    private static readonly string[] Starter =
    [
        "Idle", "Idle Rest", "Turn", "TurnWalk", "Idle To Run", "Run", "Run To Idle",
        "Airborne", "Land", "Land To Run", "Slash", "SlashAlt", "SlashEffect", "SlashEffectAlt",
        "UpSlashEffect", "DownSlashEffect", "DashStabEffect", "DownSpike Antic", "DownSpike",
        "Downspike Recovery", "Downspike Recovery Land", "DownSpike Burst", "Idle Hurt",
    ];

    /// <summary>
    /// Looked up by reflection, so each may be null; HornetLibraries checks both fields before
    /// reading them.
    /// </summary>
    private static readonly System.Type ConfigType = TypeLookup.Find("HeroControllerConfig");
    private static readonly FieldInfo OverrideLib = ConfigType is null ? null : AccessTools.Field(ConfigType, "heroAnimOverrideLib");
    private static readonly FieldInfo WindyLib = AccessTools.Field(typeof(HeroAnimationController), "windyAnimLib");

    /// <summary>
    /// Listed here only as names; the value a clip gets comes from Clip.State, not from this order.
    /// </summary>
    private enum State { Done, OnSheet, Partial, Untouched }

    /// <summary>
    /// One animation clip's tallies, counted over its distinct sprites rather than its frames.
    /// </summary>
    private sealed class Clip
    {
        public string Name;
        public string Library;
        public int Sprites;
        /// <summary>
        /// Own counts sprites whose winning source is this pack; OwnSheet is the part of Own that
        /// came from a sheet, and Other counts sprites won by some other source.
        /// </summary>
        public int Own;
        public int OwnSheet;
        public int Other;
        /// <summary>
        /// Holds at most four "collection/sprite" names, covering both sprites won elsewhere and
        /// sprites with no winner.
        /// </summary>
        public readonly List<string> Missing = [];
        /// <summary>
        /// Because Own never exceeds Sprites, the checks run in this order. With Sprites 5: Own 0
        /// gives Untouched, Own 3 gives Partial, Own 5 with OwnSheet 1 gives OnSheet, and Own 5
        /// with OwnSheet 0 gives Done.
        /// </summary>
        public State State => Own == 0 ? State.Untouched : Own < Sprites ? State.Partial : OwnSheet > 0 ? State.OnSheet : State.Done;
    }

    /// <summary>Writes the pack's report and returns its summary line.</summary>
    public static string Write(PackInfo pack, out string reportPath)
    {
        reportPath = null;

        var libraries = HornetLibraries();
        if (libraries.Count == 0)
            return Loc.T("#pattern.no-hero", "Pattern coverage needs Hornet's animations, which load with a save. Load a save, then run the check again.");

        // Every clip each library has, its name, and for every frame its sprite where it has one.
        var clips = new List<Clip>();
        // The same clip object can sit in more than one library, and this set counts it only once.
        var seen = new HashSet<tk2dSpriteAnimationClip>();
        // The first library to use a clip name gets Library null; a later clip with that name
        // carries its library name, which Line appends in brackets.
        var namesSeen = new HashSet<string>(StringComparer.Ordinal);
        var spritesTotal = 0;
        var spritesOwned = 0;
        // Pack-wide set of (collection, sprite) pairs, so a sprite drawn by many clips adds to
        // spritesTotal and spritesOwned only once.
        var counted = new HashSet<(int collection, int sprite)>();

        foreach (var (library, libraryName) in libraries)
        {
            foreach (var wanted in library.clips)
            {
                if (wanted is null || string.IsNullOrEmpty(wanted.name) || wanted.frames is null || !seen.Add(wanted))
                    continue;

                var clip = new Clip { Name = wanted.name, Library = namesSeen.Add(wanted.name) ? null : libraryName };
                // Per clip, so a sprite repeated across a clip's frames counts once toward
                // Sprites.
                var frames = new HashSet<(int, int)>();

                foreach (var frame in wanted.frames)
                {
                    var collection = frame.spriteCollection;
                    // Frames with no collection, or a spriteId outside the definitions array, are
                    // passed over rather than indexed.
                    if (collection == null || collection.spriteDefinitions is null
                            || frame.spriteId < 0 || frame.spriteId >= collection.spriteDefinitions.Length)
                        continue;
                    var sprite = collection.spriteDefinitions[frame.spriteId];
                    if (string.IsNullOrEmpty(sprite.name) || !frames.Add((collection.GetInstanceID(), frame.spriteId)))
                        continue;

                    clip.Sprites++;
                    // spritesOwned below also depends on first, which keeps the totals counted per
                    // distinct sprite.
                    var first = counted.Add((collection.GetInstanceID(), frame.spriteId));
                    if (first)
                        spritesTotal++;

                    var winner = SpriteLoader.TryWinningSource(collection, sprite, out var source, out var onSheet);
                    if (winner && Owns(pack, source))
                    {
                        clip.Own++;
                        if (onSheet)
                            clip.OwnSheet++;
                        if (first)
                            spritesOwned++;
                    }
                    else
                    {
                        if (winner)
                            clip.Other++;
                        // Sprites won elsewhere and sprites with no winner both land here, up to
                        // the four-name cap.
                        if (clip.Missing.Count < 4)
                            clip.Missing.Add(collection.name + "/" + sprite.name);
                    }
                }

                // A clip with no countable sprite appears in no section and no count.
                if (clip.Sprites > 0)
                    clips.Add(clip);
            }
        }

        // Only clips with Library null go in, and their names are unique through namesSeen, so
        // ToDictionary cannot meet a duplicate key.
        var byName = clips.Where(static c => c.Library is null).ToDictionary(static c => c.Name, StringComparer.Ordinal);
        // Follows the order of Starter and drops names that no loaded library has, so
        // starter.Count can be below the array's length.
        var starter = Starter.Where(byName.ContainsKey).Select(n => byName[n]).ToList();
        // A clip on a sheet counts as done here and in the summary.
        var starterDone = starter.Count(static c => c.State is State.Done or State.OnSheet);

        var summary = string.Format(Loc.T("#pattern.summary", "Pattern: {0} of {1} of Hornet's sprites from this pack; {2} clips done, {3} partial, {4} untouched; the starter set {5} of {6} done."),
            spritesOwned, spritesTotal, Count(State.Done) + Count(State.OnSheet), Count(State.Partial), Count(State.Untouched), starterDone, starter.Count);

        var sb = new StringBuilder();
        sb.AppendLine(string.Format(Loc.T("#pattern.title", "Stitchwork Pattern report — {0}"), pack.Name));
        sb.AppendLine(pack.Path);
        sb.AppendLine($"{DateTime.Now:yyyy-MM-dd HH:mm}   Stitchwork 0.9.1");
        sb.AppendLine(string.Format(Loc.T("#pattern.libraries", "Libraries: {0}"), string.Join(", ", libraries.Select(static l => l.Name))));
        sb.AppendLine();
        sb.AppendLine(summary);
        sb.AppendLine(Loc.T("#pattern.legend", "A clip is done when every sprite it draws comes from this pack (\"on a sheet\" when some come from the\npack's sheets), partial when only some do, and untouched when none do. Sets of this pack count as the pack."));

        sb.AppendLine().AppendLine("═══ " + Loc.T("#pattern.next", "NEXT") + " ═══");
        // The counter is shared by both loops below, so NEXT lists at most ten clips. Unfinished
        // starter clips come first, then the other partial clips.
        var more = 0;
        foreach (var clip in starter.Where(static c => c.State is State.Partial or State.Untouched))
        {
            // The check runs before the increment. With twelve unfinished starter clips, ten are
            // written and more ends at 11, so the second loop's >= test stops at once. With three,
            // more is 3 and seven partial clips follow.
            if (more++ == 10)
                break;
            sb.AppendLine("  " + string.Format(Loc.T("#pattern.starter-mark", "{0}   (starter set)"), Line(clip)));
        }
        // Fewest missing sprites first, so the clips closest to done lead the list.
        foreach (var clip in clips.Where(c => c.State == State.Partial && !starter.Contains(c))
                     .OrderBy(static c => c.Sprites - c.Own).ThenBy(static c => c.Name))
        {
            if (more++ >= 10)
                break;
            sb.AppendLine("  " + Line(clip));
        }
        // more stays 0 only when neither loop wrote a line.
        if (more == 0)
            sb.AppendLine("  " + Loc.T("#pattern.next-none", "Every starter clip is done, and no clip is partial."));

        sb.AppendLine().AppendLine("═══ " + string.Format(Loc.T("#pattern.starter", "STARTER SET ({0} of {1} done)"), starterDone, starter.Count) + " ═══");
        foreach (var clip in starter)
            sb.AppendLine("  " + Line(clip));

        Section(sb, Loc.T("#pattern.partial", "PARTIAL: the closest to done first"), clips.Where(static c => c.State == State.Partial)
            .OrderBy(static c => c.Sprites - c.Own).ThenBy(static c => c.Name));
        Section(sb, Loc.T("#pattern.done", "DONE"), clips.Where(static c => c.State is State.Done or State.OnSheet).OrderBy(static c => c.Name));
        Section(sb, Loc.T("#pattern.untouched", "UNTOUCHED: the most sprites first"), clips.Where(static c => c.State == State.Untouched)
            .OrderByDescending(static c => c.Sprites).ThenBy(static c => c.Name));

        Voice(sb, pack);
        Text(sb, pack);

        // One folder per pack, named from its sanitized StableId; each run overwrites report.txt
        // there.
        var directory = Path.Combine(Plugin.BasePath, "Patterns", T2DUtil.SanitizeForFilesystem(pack.StableId));
        IOUtil.EnsureDirectoryExists(directory);
        reportPath = Path.Combine(directory, "report.txt");
        File.WriteAllText(IOUtil.LongSafe(reportPath), sb.ToString());

        return summary;

        // Counts clips by state on each call.
        int Count(State state) => clips.Count(c => c.State == state);
    }

    /// <summary>What part of the voice this pack speaks: which Hornet clips it replaces.</summary>
    private static void Voice(StringBuilder sb, PackInfo pack)
    {
        // The sweep runs before the Voice group's names are read.
        AudioGroups.Sweep();
        var known = AudioGroups.NamesIn(AudioGroups.Group.Voice);
        sb.AppendLine();
        if (known.Count == 0)
        {
            sb.AppendLine("═══ " + Loc.T("#pattern.voice", "SOUND: HORNET'S VOICE") + " ═══");
            sb.AppendLine("  " + Loc.T("#pattern.voice-none", "No voice clips are known yet: they load with a save. Run the check again in a game scene."));
            return;
        }

        // The trailing separator keeps a sibling folder that shares the pack's name as a prefix
        // from passing as inside the pack; the test ignores case.
        var root = pack.Path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        bool InPack(string file) => file.StartsWith(root, StringComparison.OrdinalIgnoreCase);

        var own = new List<string>();
        var foreign = new List<string>();
        var missing = new List<string>();
        foreach (var name in known)
        {
            // Every known voice name falls into exactly one list: no replacement, replaced from
            // this pack, or replaced from elsewhere.
            if (!AudioHandler.TryReplacementFile(name, out var file))
                missing.Add(name);
            else if (InPack(file))
                own.Add(name);
            else
                foreign.Add(name);
        }

        sb.AppendLine("═══ " + string.Format(Loc.T("#pattern.voice-count", "SOUND: HORNET'S VOICE ({0} of {1} from this pack)"), own.Count, known.Count) + " ═══");
        if (foreign.Count > 0)
            sb.AppendLine("  " + string.Format(Loc.T("#pattern.voice-other", "From another source ({0}): {1}"), foreign.Count, string.Join(", ", foreign)));
        if (missing.Count > 0)
            sb.AppendLine("  " + string.Format(Loc.T("#pattern.voice-missing", "Not replaced ({0}): {1}"), missing.Count, string.Join(", ", missing)));
        if (own.Count > 0)
            sb.AppendLine("  " + string.Format(Loc.T("#pattern.voice-own", "Replaced by this pack ({0}): {1}"), own.Count, string.Join(", ", own)));

        // Whole sets: a clip is played from a set, so only a set missing a piece still plays under this pack.
        var done = 0;
        // share is the fraction of a set's chance weight that still plays the game's own clip.
        var partial = new List<(string role, float share, int mine, int total)>();
        var counted = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (role, clips) in AudioGroups.PlayerSets())
        {
            // The first set seen under a role counts; later sets with the same role are skipped.
            if (!counted.Add(role))
                continue;
            var all = 0f;
            var left = 0f;
            var mine = 0;
            foreach (var (clip, chance) in clips)
            {
                all += chance;
                // The replacement lookup uses the name without "PATCHWORK_", while IsMuted gets
                // the name as given. A muted clip with no replacement is not left to the game.
                if (AudioHandler.TryReplacementFile(clip.Replace("PATCHWORK_", ""), out var file))
                {
                    if (InPack(file))
                        mine++;
                }
                else if (!AudioHandler.IsMuted(clip))
                    left += chance;
            }
            // Sets where this pack supplies no clip are left out, even if other sources fill them.
            if (mine == 0)
                continue;
            // When left is zero the set counts as done, and left / all is never computed, so a set
            // whose chances sum to zero does not divide by zero.
            if (left <= 0f)
                done++;
            else
                partial.Add((role, left / all, mine, clips.Count));
        }
        if (done + partial.Count > 0)
        {
            sb.AppendLine("  " + string.Format(Loc.T("#pattern.sets", "Sound sets this pack began: {0} done, {1} partial."), done, partial.Count));
            // The sets where the game's voice plays most often come first.
            foreach (var set in partial.OrderByDescending(static s => s.share).ThenBy(static s => s.role))
                sb.AppendLine("    " + string.Format(Loc.T("#pattern.set-partial", "{0}: {1} of {2} clips from this pack; the game's voice plays {3:P0} of the time"),
                    set.role, set.mine, set.total, set.share));
        }
    }

    /// <summary>The pack's text against the game's: lines that only copy the game's, and keys the game has no line for.</summary>
    private static void Text(StringBuilder sb, PackInfo pack)
    {
        var lang = DialogueHandler.CurrentLangCode;
        // The pack's own folder plus each set root, matching what Owns counts as the pack.
        var sources = new List<string> { pack.Path };
        if (pack.Rules is not null)
            sources.AddRange(pack.Rules.Sets.Select(static set => set.Root));

        var lines = 0;
        var sheets = 0;
        var copies = new List<string>();
        var unknown = new List<string>();
        var live = DialogueHandler.GameLanguageAlive;
        foreach (var source in sources)
        {
            // Expected layout is <source>/Text/<sheet>/<lang>.yml, where the folder name gives the
            // sheet passed to GameText.
            var root = Path.Combine(source, "Text");
            if (!Directory.Exists(root))
                continue;
            foreach (var directory in Directory.GetDirectories(root))
            {
                var file = Path.Combine(directory, lang + ".yml");
                if (!File.Exists(file))
                    continue;
                sheets++;
                var sheet = Path.GetFileName(directory);
                foreach (var (key, value) in DialogueHandler.ParseSheetFile(file))
                {
                    // Lines are counted even before the game's text is loaded; only the
                    // comparisons wait for it.
                    lines++;
                    if (!live)
                        continue;
                    var game = DialogueHandler.GameText(sheet, key);
                    // A null from GameText marks a key the game lacks. An exact ordinal match
                    // marks a line that changes nothing.
                    if (game is null)
                        unknown.Add(sheet + "/" + key);
                    else if (string.Equals(game, value, StringComparison.Ordinal))
                        copies.Add(sheet + "/" + key);
                }
            }
        }

        sb.AppendLine().AppendLine("═══ " + string.Format(Loc.T("#pattern.text", "TEXT ({0}): {1} lines in {2} sheets"), lang, lines, sheets) + " ═══");
        // With no lines there is nothing to compare, so the unloaded-text note is not shown.
        if (lines == 0)
        {
            sb.AppendLine("  " + string.Format(Loc.T("#pattern.text-none", "The pack has no text for {0}."), lang));
            return;
        }
        if (!live)
        {
            sb.AppendLine("  " + Loc.T("#pattern.text-wait", "The game's text was not loaded yet: run the check again in a game scene to find copies."));
            return;
        }
        // Each list shows at most thirty entries, with an ellipsis when more exist.
        sb.AppendLine("  " + (copies.Count == 0 ? Loc.T("#pattern.text-no-copies", "No line copies the game's text.")
            : string.Format(Loc.T("#pattern.text-copies", "{0} lines copy the game's text exactly (they change nothing): {1}"),
                copies.Count, string.Join(", ", copies.Take(30)) + (copies.Count > 30 ? ", …" : ""))));
        if (unknown.Count > 0)
            sb.AppendLine("  " + string.Format(Loc.T("#pattern.text-unknown", "{0} keys the game does not have (they never show, unless a mod reads them): {1}"),
                unknown.Count, string.Join(", ", unknown.Take(30)) + (unknown.Count > 30 ? ", …" : "")));
    }

    private static void Section(StringBuilder sb, string title, IEnumerable<Clip> clips)
    {
        // Materialized once so the heading can show the count before the lines.
        var list = clips.ToList();
        sb.AppendLine().AppendLine($"═══ {title} ({list.Count}) ═══");
        foreach (var clip in list)
            sb.AppendLine("  " + Line(clip));
    }

    private static string Line(Clip c)
    {
        // Only clips named after an earlier clip carry a library suffix, which keeps duplicate
        // names apart.
        var name = c.Library is null ? c.Name : c.Name + " (" + c.Library + ")";
        var state = c.State switch
        {
            State.Done => Loc.T("#pattern.state-done", "done"),
            State.OnSheet => Loc.T("#pattern.state-sheet", "done, on a sheet"),
            State.Partial => Loc.T("#pattern.state-partial", "partial"),
            _ => Loc.T("#pattern.state-untouched", "untouched"),
        };
        var line = string.Format(Loc.T("#pattern.clip", "{0}: {1} of {2} sprites, {3}"), name, c.Own, c.Sprites, state);
        if (c.Other > 0)
            line += string.Format(Loc.T("#pattern.clip-other", "; {0} from another source"), c.Other);
        // Missing names show only on partial clips. Example: Sprites 10 and Own 3 leave 7 missing;
        // four are listed, so "…" is added.
        if (c.State == State.Partial && c.Missing.Count > 0)
            line += string.Format(Loc.T("#pattern.clip-missing", "; missing {0}"),
                string.Join(", ", c.Missing) + (c.Sprites - c.Own > c.Missing.Count ? ", …" : ""));
        return line;
    }

    /// <summary>
    /// A source counts as the pack when it is the pack folder itself or lies under its Sets folder,
    /// with case ignored. A null source never counts.
    /// </summary>
    private static bool Owns(PackInfo pack, string source)
    {
        if (source is null)
            return false;
        if (string.Equals(source, pack.Path, StringComparison.OrdinalIgnoreCase))
            return true;
        var sets = Path.Combine(pack.Path, "Sets") + Path.DirectorySeparatorChar;
        return source.StartsWith(sets, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Hornet's animation libraries, each with its name.</summary>
    private static List<(tk2dSpriteAnimation Library, string Name)> HornetLibraries()
    {
        // Libraries come in a fixed order: the hero animator's library, the windy library, then
        // override libraries. Write walks them in this order, so clips from the animator's library
        // keep their names without a suffix.
        var list = new List<(tk2dSpriteAnimation Library, string Name)>();
        var hero = GameBridge.Hero;
        // Returns an empty list without a hero; Write reads that as the save not being loaded yet.
        if (hero == null)
            return list;
        var animator = hero.GetComponent<tk2dSpriteAnimator>();
        if (animator != null && animator.Library != null && animator.Library.clips is not null)
            list.Add((animator.Library, animator.Library.name));

        var controller = hero.GetComponent<HeroAnimationController>();
        if (controller != null && WindyLib is not null)
            if (WindyLib.GetValue(controller) is tk2dSpriteAnimation windy && windy != null && windy.clips is not null)
                list.Add((windy, windy.name));

        if (OverrideLib is not null)
            foreach (var config in Resources.FindObjectsOfTypeAll(ConfigType))
                if (config != null && OverrideLib.GetValue(config) is tk2dSpriteAnimation lib && lib != null
                    && lib.clips is not null && !list.Any(l => l.Library == lib))
                    list.Add((lib, lib.name));

        return list;
    }
}
