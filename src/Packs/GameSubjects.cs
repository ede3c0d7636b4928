/*
 * Defines the fixed list of game subjects a rule can name and turns a rule's text into a check
 * against a save. Text such as "masks >= 5" or "boss Lace1" is split into a subject id and the
 * rest, parsed by TryParse into a Leaf, and cached by Parsed so each distinct string is parsed
 * only once. Matches then reads the Leaf's player-data field or the subject's Read delegate
 * through IRuleState and tests it as a flag or as a comparison. Format writes the form TryParse
 * reads back, and Describe walks All to summarise a save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Stitchwork.Util;

namespace Stitchwork.Packs
{
    /// <summary>The game subjects a rule can be tested against.</summary>
    internal static class GameSubjects
    {
        /// <summary>
        /// The order matters: each two-character operator comes before its one-character prefix, so
        /// "&gt;= 5" is taken as "&gt;=" and not as "&gt;" with a target of "= 5".
        /// </summary>
        private static readonly string[] Ops = { ">=", "<=", "!=", "==", ">", "<" };

        /// <summary>
        /// Optional hook that lists the accepted targets of a Choice subject; when it is unset or
        /// returns null, TryParse accepts any target.
        /// </summary>
        public static Func<GameSubject, IEnumerable<string>> ChoiceKeys;

        /// <summary>
        /// Each entry gives the rule key, the player-data field read for it, the English label and
        /// the journal text key. Lace appears twice under one journal name, so the note tells the
        /// two fights apart.
        /// </summary>
        private static readonly SubjectValue[] Bosses =
        {
            Boss("MossMother",        "defeatedMossMother",          "Moss Mother",              "NAME_MOSSBONE_MOTHER"),
            Boss("BellBeast",         "defeatedBellBeast",           "Bell Beast",               "NAME_BONE_BEAST"),
            Boss("Lace1",             "defeatedLace1",               "Lace",                     "NAME_LACE",
                 Loc.Key("first fight", null)),
            Boss("LaceTower",         "defeatedLaceTower",           "Lace",                     "NAME_LACE",
                 Loc.Key("second fight", null)),
            Boss("FourthChorus",      "defeatedSongGolem",           "Fourth Chorus",            "NAME_SONG_GOLEM"),
            Boss("Forebrothers",      "defeatedDockForemen",         "Forebrothers Signis & Gron","NAME_DOCK_GUARD_THROWER"),
            Boss("Karmelita",         "defeatedAntQueen",            "Skarrsinger Karmelita",    "NAME_HUNTER_QUEEN"),
            Boss("Gurr",              "defeatedAntTrapper",          "Gurr the Outcast",         "NAME_BONE_HUNTER_TRAPPER"),
            Boss("Moorwing",          "defeatedVampireGnatBoss",     "Moorwing",                 "NAME_VAMPIRE_GNAT"),
            Boss("Crawfather",        "defeatedCrowCourt",           "Crawfather",               "NAME_CRAWFATHER"),
            Boss("FatherOfTheFlame",  "defeatedWispPyreEffigy",      "Father of the Flame",      "NAME_WISP_PYRE_EFFIGY"),
            Boss("Widow",             "spinnerDefeated",             "Widow",                    "NAME_SPINNER_BOSS"),
            Boss("SisterSplinter",    "defeatedSplinterQueen",       "Sister Splinter",          "NAME_SPLINTER_QUEEN"),
            Boss("Seth",              "defeatedSeth",                "Shrine Guardian Seth",     "NAME_SETH"),
            Boss("Nyleth",            "defeatedFlowerQueen",         "Nyleth",                   "NAME_FLOWER_QUEEN"),
            Boss("Lugoli",            "defeatedRoachkeeperChef",     "Disgraced Chef Lugoli",    "NAME_ROACHKEEPER_CHEF"),
            Boss("Phantom",           "defeatedPhantom",             "Phantom",                  "NAME_PHANTOM"),
            Boss("Groal",             "DefeatedSwampShaman",         "Groal the Great",          "NAME_SWAMP_SHAMAN"),
            Boss("GreatConchflies",   "defeatedCoralDrillers",       "Great Conchfly",           "NAME_CORAL_CONCH_DRILLER_GIANT"),
            Boss("Khann",             "defeatedCoralKing",           "Crust King Khann",         "NAME_CORAL_KING"),
            Boss("LastJudge",         "defeatedLastJudge",           "Last Judge",               "NAME_LAST_JUDGE"),
            Boss("Voltvyrm",          "defeatedZapCoreEnemy",        "Voltvyrm",                 "NAME_ZAP_CORE_ENEMY"),
            Boss("WatcherAtTheEdge",  "defeatedGreyWarrior",         "Watcher at the Edge",      "NAME_CORAL_WARRIOR_GREY"),
            Boss("FirstSinner",       "defeatedFirstWeaver",         "First Sinner",             "NAME_FIRST_WEAVER"),
            Boss("Broodmother",       "defeatedBroodMother",         "Broodmother",              "NAME_SLAB_FLY_BROODMOTHER"),
            Boss("Trobbio",           "defeatedTrobbio",             "Trobbio",                  "NAME_TROBBIO"),
            Boss("TormentedTrobbio",  "defeatedTormentedTrobbio",    "Tormented Trobbio",        "NAME_TORMENTED_TROBBIO"),
            Boss("CogworkDancers",    "defeatedCogworkDancers",      "Cogwork Dancers",          "NAME_CLOCKWORK_DANCER"),
            Boss("Unravelled",        "wardBossDefeated",            "The Unravelled",           "NAME_CONDUCTOR_BOSS"),
            Boss("SecondSentinel",    "defeatedSongChevalierBoss",   "Second Sentinel",          "NAME_SONG_KNIGHT"),
            Boss("Palestag",          "defeatedWhiteCloverstag",     "Palestag",                 "NAME_CLOVERSTAG_WHITE"),
            Boss("CloverDancers",     "defeatedCloverDancers",       "Clover Dancers",           "NAME_CLOVER_DANCER"),
            Boss("SkullTyrant",       "skullKingDefeated",           "Skull Tyrant",             "NAME_SKULL_KING"),
            Boss("LostGarmond",       "garmondBlackThreadDefeated",  "Lost Garmond",             "NAME_GARMOND"),
        };

        /// <summary>
        /// Same shape as the boss table, but the names come from the "UI" sheet.
        /// </summary>
        private static readonly SubjectValue[] Abilities =
        {
            Skill("Dash",          "hasDash",              "Swift Step",       "INV_NAME_SKILL_SPRINT"),
            Skill("WallJump",      "hasWalljump",          "Cling Grip",       "INV_NAME_WALLJUMP"),
            Skill("Glide",         "hasBrolly",            "Drifter’s Cloak",  "INV_NAME_DRESS_BROLLY"),
            Skill("DoubleJump",    "hasDoubleJump",        "Faydown Cloak",    "INV_NAME_DRESS_DJ"),
            Skill("Clawline",      "hasHarpoonDash",       "Clawline",         "INV_NAME_SKILL_HARPOON"),
            Skill("SilkSoar",      "hasSuperJump",         "Silk Soar",        "INV_NAME_SKILL_ASCENT"),
            Skill("NeedleStrike",  "hasChargeSlash",       "Needle Strike",    "INV_NAME_SKILL_CHARGESLASH"),
            Skill("Needolin",      "hasNeedolin",          "Needolin",         "INV_NAME_SKILL_NEEDOLIN"),
            Skill("Elegy",         "hasNeedolinMemoryPowerup","Elegy of the Deep","INV_NAME_SKILL_MEMORY_MELODY"),
            Skill("Sylphsong",     "HasBoundCrestUpgrader","Sylphsong",        "INV_NAME_SKILL_EVAHEAL"),
            Skill("BeastlingCall", "UnlockedFastTravelTeleport","Beastling Call","INV_NAME_SKILL_BELLBEAST_MELODY"),
        };

        private static SubjectValue Boss(string key, string field, string label, string journalKey)
        {
            return new SubjectValue(key, label, field, "Journal", journalKey, null);
        }

        private static SubjectValue Boss(string key, string field, string label, string journalKey, string note)
        {
            return new SubjectValue(key, label, field, "Journal", journalKey, note);
        }

        private static SubjectValue Skill(string key, string field, string label, string uiKey)
        {
            return new SubjectValue(key, label, field, "UI", uiKey, null);
        }

        /// <summary>
        /// Returns null, read as unknown, when either field cannot be read. Otherwise
        /// blackThreadWorld wins over act2Started: black true gives 3, black false with started
        /// true gives 2, and both false give 1.
        /// </summary>
        private static object Act(IRuleState s)
        {
            object black = s.PlayerData("blackThreadWorld"), started = s.PlayerData("act2Started");
            if (started == null || black == null)
            {
                return null;
            }

            return RuleLeaf.Truthy(black) ? 3 : RuleLeaf.Truthy(started) ? 2 : 1;
        }

        /// <summary>
        /// The order here sets the order of the ids listed in the unknown-subject error and the
        /// order of Describe's output, and Find returns the first match.
        /// </summary>
        public static readonly GameSubject[] All =
        {
            new GameSubject { Id = "area",   Group = "PLACE", Label = Loc.Key("Area", null),
                Word = Loc.Key("area", null), Hint = Loc.Key("the map area you are in", null),
                Search = Loc.Key("Search areas", null), Kind = SubjectKind.Choice, Class = SubjectClass.Scene, ValuesFromGame = true,
                Read = s => s.Area },
            new GameSubject { Id = "act", Group = "STORY", Label = Loc.Key("Act", null),
                Word = Loc.Key("act", null), Hint = Loc.Key("how far into the story", null),
                Kind = SubjectKind.Count, Class = SubjectClass.Progress, SilksongOnly = true, Read = Act,
                Values = new[] { new SubjectValue("1", Loc.Key("Act 1", null), null, null, null, null), new SubjectValue("2", Loc.Key("Act 2", null), null, null, null, null), new SubjectValue("3", Loc.Key("Act 3", null), null, null, null, null) } },
            new GameSubject { Id = "boss", Group = "STORY", Label = Loc.Key("Boss defeated", null),
                Word = Loc.Key("bosses defeated", null), Hint = Loc.Key("a boss this save has beaten", null),
                Search = Loc.Key("Search bosses", null), Kind = SubjectKind.Flag, Class = SubjectClass.Progress, SilksongOnly = true,
                Values = Bosses, OnWord = Loc.Key("defeated", null), OffWord = Loc.Key("not defeated", null) },
            new GameSubject { Id = "ability", Group = "HORNET", Label = Loc.Key("Ability", null),
                Word = Loc.Key("abilities", null), Hint = Loc.Key("a skill or a cloak she has", null),
                Search = Loc.Key("Search abilities", null), Kind = SubjectKind.Flag, Class = SubjectClass.Progress, SilksongOnly = true,
                Values = Abilities, OnWord = Loc.Key("learned", null), OffWord = Loc.Key("not learned", null) },
            new GameSubject { Id = "masks", Group = "HORNET", Label = Loc.Key("Masks", null),
                Word = Loc.Key("masks", null), Hint = Loc.Key("her masks when fully healed", null),
                Kind = SubjectKind.Count, Class = SubjectClass.Progress, Read = s => s.PlayerData("CurrentMaxHealth") },
            new GameSubject { Id = "spool", Group = "HORNET", Label = Loc.Key("Silk spool", null),
                Word = Loc.Key("silk spool", null), Hint = Loc.Key("the size of her silk spool", null),
                Kind = SubjectKind.Count, Class = SubjectClass.Progress, SilksongOnly = true,
                Read = s => s.PlayerData("CurrentSilkMax") },
            new GameSubject { Id = "hearts", Group = "HORNET", Label = Loc.Key("Silk Hearts", null),
                Word = Loc.Key("Silk Hearts", null), Hint = Loc.Key("the Silk Hearts she has", null),
                Kind = SubjectKind.Count, Class = SubjectClass.Progress, SilksongOnly = true,
                Read = s => s.PlayerData("silkRegenMax") },
            new GameSubject { Id = "steelsoul", Group = "HORNET", Label = Loc.Key("Steel Soul", null),
                Word = Loc.Key("Steel Soul", null), Hint = Loc.Key("whether the save is Steel Soul", null),
                Kind = SubjectKind.Flag, Class = SubjectClass.Scene, Read = s => s.PlayerData("permadeathMode") },
        };

        /// <summary>
        /// A flag subject with values fills Key and Field, a flag subject without values fills
        /// nothing, and Count and Choice subjects fill Op and Target.
        /// </summary>
        internal readonly struct Leaf
        {
            public readonly GameSubject Subject;
            public readonly string Key, Field, Op, Target;

            public Leaf(GameSubject subject, string key, string field, string op, string target)
            {
                Subject = subject; Key = key; Field = field; Op = op; Target = target;
            }
        }

        /// <summary>
        /// Ids compare without regard to case; an empty or unknown id gives null.
        /// </summary>
        public static GameSubject Find(string id)
        {
            foreach (GameSubject s in All)
            {
                if (string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    return s;
                }
            }

            return null;
        }

        /// <summary>
        /// The id is the leading run of letters and digits, so no space is needed before an
        /// operator. "masks&gt;=5" gives "masks" and "&gt;=5", "boss Lace1" gives "boss" and
        /// "Lace1", and null gives two empty strings.
        /// </summary>
        private static void Split(string value, out string id, out string rest)
        {
            string t = (value ?? "").Trim();
            int i = 0;
            while (i < t.Length && char.IsLetterOrDigit(t[i]))
            {
                i++;
            }

            id = t.Substring(0, i);
            rest = t.Substring(i).Trim();
        }

        /// <summary>
        /// Only the id is looked at; the rest is not checked, so this can name a subject for text
        /// that TryParse rejects.
        /// </summary>
        public static GameSubject SubjectOf(string value)
        {
            Split(value, out string id, out string rest);
            return Find(id);
        }

        /// <summary>
        /// On failure errorKey is a translatable format and errorArgs fills its placeholders; on
        /// success both stay null.
        /// </summary>
        public static bool TryParse(string value, out Leaf leaf, out string errorKey, out object[] errorArgs)
        {
            leaf = default(Leaf);
            errorKey = null;
            errorArgs = null;
            Split(value, out string id, out string rest);
            GameSubject s = Find(id);
            if (s == null)
            {
                errorKey = Loc.Key("\"{0}\" is not a game subject: {1}", null);
                errorArgs = new object[] { id, string.Join(", ", All.Select(x => x.Id)) };
                return false;
            }

            if (s.Kind == SubjectKind.Flag)
            {
                // A flag such as steelsoul has no values and is read through its Read delegate, so
                // any text after the id is an error.
                if (s.Values.Length == 0)
                {
                    if (rest.Length > 0)
                    {
                        errorKey = Loc.Key("{0} takes no value", null);
                        errorArgs = new object[] { s.Id };
                        return false;
                    }

                    leaf = new Leaf(s, null, null, null, null);
                    return true;
                }

                if (rest.Length == 0)
                {
                    errorKey = Loc.Key("{0} needs a value", null);
                    errorArgs = new object[] { s.Id };
                    return false;
                }

                foreach (SubjectValue v in s.Values)
                {
                    if (string.Equals(v.Key, rest, StringComparison.OrdinalIgnoreCase))
                    {
                        // The leaf stores the table's own spelling of the key, whatever case the
                        // rule used.
                        leaf = new Leaf(s, v.Key, v.Field, null, null);
                        return true;
                    }
                }

                errorKey = Loc.Key("\"{0}\" is not a known value of this subject", null);
                errorArgs = new object[] { rest };
                return false;
            }

            string op = null;
            foreach (string o in Ops)
            {
                if (rest.StartsWith(o, StringComparison.Ordinal))
                {
                    op = o;
                    break;
                }
            }

            if (op == null)
            {
                errorKey = Loc.Key("{0} needs an operator and a value, such as \"== 2\"", null);
                errorArgs = new object[] { s.Id };
                return false;
            }

            // A word or a place has an order of neither quantity nor time.
            if (s.Kind == SubjectKind.Choice && op != "==" && op != "!=")
            {
                errorKey = Loc.Key("{0} takes == or != only", null);
                errorArgs = new object[] { s.Id };
                return false;
            }

            // Example: "masks >== 3" takes ">=" as the operator, leaves "= 3" as the target, and
            // is rejected here, because the target starts with an operator character.
            string target = rest.Substring(op.Length).Trim();
            if (target.Length == 0 || "=<>!".IndexOf(target[0]) >= 0)
            {
                errorKey = Loc.Key("{0} needs a value after the operator", null);
                errorArgs = new object[] { s.Id };
                return false;
            }

            // The number is parsed with the invariant culture, so "2.5" passes and "2,5" fails.
            if (s.Kind == SubjectKind.Count && !double.TryParse(target, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            {
                errorKey = Loc.Key("{0} compares with a number", null);
                errorArgs = new object[] { s.Id };
                return false;
            }

            // Only where the choices are a closed list; without one the check is withheld.
            if (s.Kind == SubjectKind.Choice)
            {
                // The list is matched without regard to case.
                var choices = ChoiceKeys?.Invoke(s);
                if (choices != null && !choices.Any(k => string.Equals(k, target, StringComparison.OrdinalIgnoreCase)))
                {
                    errorKey = Loc.Key("\"{0}\" is not a known value of this subject", null);
                    errorArgs = new object[] { target };
                    return false;
                }
            }

            leaf = new Leaf(s, null, null, op, target);
            return true;
        }

        /// <summary>The one form a value takes.</summary>
        public static string Format(GameSubject g, string key, string op, string target)
        {
            // Example: a boss with key Lace1 gives "boss Lace1", steelsoul with no key gives
            // "steelsoul", and masks with op ">=" and target "5" gives "masks >= 5".
            return g.Kind == SubjectKind.Flag ? (key == null ? g.Id : g.Id + " " + key) : g.Id + " " + op + " " + target;
        }

        /// <summary>
        /// Keyed by the exact raw string, so "masks&gt;=5" and "masks &gt;= 5" are two entries.
        /// Failures are cached too, and nothing is ever removed.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, (bool Ok, Leaf Leaf)> _parsed =
            new System.Collections.Generic.Dictionary<string, (bool, Leaf)>(StringComparer.Ordinal);

        /// <remarks>Parsed once: a value does not change for the life of the game.</remarks>
        private static bool Parsed(string value, out Leaf leaf)
        {
            // A null value is cached under the empty string, which never parses because no subject
            // id is empty.
            string key = value ?? "";
            if (!_parsed.TryGetValue(key, out (bool Ok, Leaf Leaf) hit))
            {
                // Because the result is stored for good, a Choice value parsed before ChoiceKeys
                // is set keeps the result it got then.
                hit = (TryParse(key, out Leaf parsedLeaf, out _, out _), parsedLeaf);
                _parsed[key] = hit;
            }

            leaf = hit.Leaf;
            return hit.Ok;
        }

        public static bool Matches(string value, IRuleState s)
        {
            if (!Parsed(value, out Leaf l))
            {
                return false;
            }

            GameSubject g = l.Subject;
            // A flag value with a key reads its own player-data field; other subjects use the Read
            // delegate.
            object read = l.Field != null ? s.PlayerData(l.Field) : g.Read(s);
            if (read == null)
            {
                // A value that cannot be read makes the test fail, whatever the operator; "!=" is
                // not true by default.
                return false;
            }

            // A flag is true when its reading is truthy; anything else is compared against the
            // stored operator and target text.
            return g.Kind == SubjectKind.Flag ? RuleLeaf.Truthy(read) : RuleLeaf.Compare(read, l.Op, l.Target, null);
        }

        public static bool InScene(string value)
        {
            // True only when the value parses and its subject's class is Progress; an unparsable
            // value gives false.
            return Parsed(value, out Leaf l) && l.Subject.Class == SubjectClass.Progress;
        }

        public static bool Readable(string value)
        {
            return Parsed(value, out _);
        }

        /// <summary>What a save has, subject by subject.</summary>
        public static string Describe(IRuleState s, bool silksong)
        {
            var sb = new System.Text.StringBuilder();
            foreach (GameSubject g in All)
            {
                if (g.SilksongOnly && !silksong)
                {
                    continue;
                }

                if (sb.Length > 0)
                {
                    sb.Append("; ");
                }

                sb.Append(g.Id).Append(' ');
                // Flag subjects with a value table report each value by its own field, not through
                // Read.
                if (g.Kind == SubjectKind.Flag && g.Values.Length > 0)
                {
                    var set = new System.Collections.Generic.List<string>();
                    var unread = new System.Collections.Generic.List<string>();
                    foreach (SubjectValue v in g.Values)
                    {
                        object f = s.PlayerData(v.Field);
                        if (f == null)
                        {
                            unread.Add(v.Key);
                        }
                        else if (RuleLeaf.Truthy(f))
                        {
                            set.Add(v.Key);
                        }
                    }

                    // An unread value is never counted as unset.
                    if (unread.Count == g.Values.Length)
                    {
                        sb.Append('?');
                    }
                    else
                    {
                        // "-" means at least one value was read and none was set; any unread keys
                        // follow after " unread:".
                        sb.Append(set.Count == 0 ? "-" : string.Join(",", set));
                        if (unread.Count > 0)
                        {
                            sb.Append(" unread:").Append(string.Join(",", unread));
                        }
                    }

                    continue;
                }

                // Reached by Count and Choice subjects and by flags without values; "?" marks a
                // null reading.
                object read = g.Read(s);
                if (read == null)
                {
                    sb.Append('?');
                }
                else if (g.Kind == SubjectKind.Flag)
                {
                    sb.Append(RuleLeaf.Truthy(read) ? "on" : "off");
                }
                else
                {
                    // The invariant culture keeps a number such as 2.5 written with a dot in every
                    // locale.
                    sb.Append(Convert.ToString(read, CultureInfo.InvariantCulture));
                }
            }

            return sb.ToString();
        }
    }
}
