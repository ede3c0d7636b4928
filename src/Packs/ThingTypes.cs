/*
 * Defines the game subjects a rule leaf can test, and parses, caches and evaluates leaf text such
 * as "act >= 2" or "boss Widow". All is the fixed list of subjects. TryParse splits a leaf into a
 * subject id and the rest, checks the rest against the subject's kind, and builds a Leaf. Parsed
 * caches each text's outcome. Matches reads the value through IRuleState, either from a value's
 * own PlayerData field or from the subject's Read delegate, then compares it or tests it as a flag
 * through RuleLeaf. Format writes a leaf back in the form TryParse reads, and Describe builds a
 * log line of current values.
 */
using System;
using System.Collections.Generic;
using Stitchwork.Util;

namespace Stitchwork.Packs
{
    // The game subjects a rule set can test: the area, story progress, bosses, abilities and
    // counts kept in the save.

    internal readonly struct SubjectValue
    {
        public readonly string Key;
        public readonly string Label;
        /// <summary>
        /// The PlayerData field that a flag value is read from. Values built by Boss point
        /// TextSheet at the Journal sheet; values built by Skill point it at the UI sheet.
        /// </summary>
        public readonly string Field;
        public readonly string TextSheet;
        public readonly string TextKey;
        /// <summary>
        /// Shown with the label where two values would otherwise look the same.
        /// </summary>
        public readonly string Note;

        public SubjectValue(string key, string label, string field = null, string textSheet = null, string textKey = null, string note = null)
        {
            Key = key;
            Label = label;
            Field = field;
            TextSheet = textSheet;
            TextKey = textKey;
            Note = note;
        }
    }

    /// <summary>
    /// One thing the game keeps: an area right now, a story flag, a count. It is here once, and
    /// the editor offers it and a rule set tests it.
    /// </summary>
    internal sealed class GameSubject
    {
        public string Id;
        public string Group;
        public string Label;
        public string Word;          // how the on/off form names it: "boss", "the current area"
        public string Hint;
        public string Search;        // the search prompt for its values
        public string OnWord;        // a flag's phrase when it is set
        public string OffWord;       // a flag's phrase when it is not set
        /// <summary>
        /// Decides how TryParse reads the rest of a leaf: a value key for Flag, any operator for
        /// Count, and only == or != for Choice.
        /// </summary>
        public SubjectKind Kind;
        /// <summary>
        /// InScene is true only for Progress subjects.
        /// </summary>
        public SubjectClass Class;
        /// <summary>
        /// Describe leaves these out when its silksong argument is false.
        /// </summary>
        public bool SilksongOnly;
        // True where the candidate values come from the game rather than from Values.
        public bool ValuesFromGame;
        /// <summary>
        /// Defaults to empty so code can test Length without a null check. A Flag subject with no
        /// values, such as steelsoul, is a bare test read through Read.
        /// </summary>
        public SubjectValue[] Values = Array.Empty<SubjectValue>();
        // Reads the subject for the current save; null where each value carries its own field.
        public Func<IRuleState, object> Read;
    }

    internal static class GameSubjects
    {
        // How far into the story: 3 once the world is black-threaded, 2 once act 2 has started,
        // else 1. Null when either flag cannot be read.
        private static object Act(IRuleState s)
        {
            // Both flags are read before either is tested, so an unreadable act2Started yields
            // null even when blackThreadWorld is set.
            object black = s.PlayerData("blackThreadWorld");
            object act2 = s.PlayerData("act2Started");
            if (black == null || act2 == null)
            {
                return null;
            }
            // Example: blackThreadWorld false and act2Started true gives 2. blackThreadWorld true
            // gives 3, whatever act2Started holds.
            return RuleLeaf.Truthy(black) ? 3 : RuleLeaf.Truthy(act2) ? 2 : 1;
        }

        private static SubjectValue Boss(string key, string field, string label, string journalKey)
        {
            return new SubjectValue(key, label, field, "Journal", journalKey);
        }

        /// <summary>
        /// The note tells apart values that share a label and a journal key, as the two Lace fights
        /// do.
        /// </summary>
        private static SubjectValue Boss(string key, string field, string label, string journalKey, string note)
        {
            return new SubjectValue(key, label, field, "Journal", journalKey, note);
        }

        private static SubjectValue Skill(string key, string field, string label, string uiKey)
        {
            return new SubjectValue(key, label, field, "UI", uiKey);
        }

        // The bosses, each read by its defeated flag and named by its journal entry.
        private static readonly SubjectValue[] Bosses = new SubjectValue[]
        {
            Boss("MossMother", "defeatedMossMother", "Moss Mother", "NAME_MOSSBONE_MOTHER"),
            Boss("BellBeast", "defeatedBellBeast", "Bell Beast", "NAME_BONE_BEAST"),
            Boss("Lace1", "defeatedLace1", "Lace", "NAME_LACE", Loc.Key("first fight")),
            Boss("LaceTower", "defeatedLaceTower", "Lace", "NAME_LACE", Loc.Key("second fight")),
            Boss("FourthChorus", "defeatedSongGolem", "Fourth Chorus", "NAME_SONG_GOLEM"),
            Boss("Forebrothers", "defeatedDockForemen", "Forebrothers Signis & Gron", "NAME_DOCK_GUARD_THROWER"),
            Boss("Karmelita", "defeatedAntQueen", "Skarrsinger Karmelita", "NAME_HUNTER_QUEEN"),
            Boss("Gurr", "defeatedAntTrapper", "Gurr the Outcast", "NAME_BONE_HUNTER_TRAPPER"),
            Boss("Moorwing", "defeatedVampireGnatBoss", "Moorwing", "NAME_VAMPIRE_GNAT"),
            Boss("Crawfather", "defeatedCrowCourt", "Crawfather", "NAME_CRAWFATHER"),
            Boss("FatherOfTheFlame", "defeatedWispPyreEffigy", "Father of the Flame", "NAME_WISP_PYRE_EFFIGY"),
            Boss("Widow", "spinnerDefeated", "Widow", "NAME_SPINNER_BOSS"),
            Boss("SisterSplinter", "defeatedSplinterQueen", "Sister Splinter", "NAME_SPLINTER_QUEEN"),
            Boss("Seth", "defeatedSeth", "Shrine Guardian Seth", "NAME_SETH"),
            Boss("Nyleth", "defeatedFlowerQueen", "Nyleth", "NAME_FLOWER_QUEEN"),
            Boss("Lugoli", "defeatedRoachkeeperChef", "Disgraced Chef Lugoli", "NAME_ROACHKEEPER_CHEF"),
            Boss("Phantom", "defeatedPhantom", "Phantom", "NAME_PHANTOM"),
            Boss("Groal", "DefeatedSwampShaman", "Groal the Great", "NAME_SWAMP_SHAMAN"),
            Boss("GreatConchflies", "defeatedCoralDrillers", "Great Conchfly", "NAME_CORAL_CONCH_DRILLER_GIANT"),
            Boss("Khann", "defeatedCoralKing", "Crust King Khann", "NAME_CORAL_KING"),
            Boss("LastJudge", "defeatedLastJudge", "Last Judge", "NAME_LAST_JUDGE"),
            Boss("Voltvyrm", "defeatedZapCoreEnemy", "Voltvyrm", "NAME_ZAP_CORE_ENEMY"),
            Boss("WatcherAtTheEdge", "defeatedGreyWarrior", "Watcher at the Edge", "NAME_CORAL_WARRIOR_GREY"),
            Boss("FirstSinner", "defeatedFirstWeaver", "First Sinner", "NAME_FIRST_WEAVER"),
            Boss("Broodmother", "defeatedBroodMother", "Broodmother", "NAME_SLAB_FLY_BROODMOTHER"),
            Boss("Trobbio", "defeatedTrobbio", "Trobbio", "NAME_TROBBIO"),
            Boss("TormentedTrobbio", "defeatedTormentedTrobbio", "Tormented Trobbio", "NAME_TORMENTED_TROBBIO"),
            Boss("CogworkDancers", "defeatedCogworkDancers", "Cogwork Dancers", "NAME_CLOCKWORK_DANCER"),
            Boss("Unravelled", "wardBossDefeated", "The Unravelled", "NAME_CONDUCTOR_BOSS"),
            Boss("SecondSentinel", "defeatedSongChevalierBoss", "Second Sentinel", "NAME_SONG_KNIGHT"),
            Boss("Palestag", "defeatedWhiteCloverstag", "Palestag", "NAME_CLOVERSTAG_WHITE"),
            Boss("CloverDancers", "defeatedCloverDancers", "Clover Dancers", "NAME_CLOVER_DANCER"),
            Boss("SkullTyrant", "skullKingDefeated", "Skull Tyrant", "NAME_SKULL_KING"),
            Boss("LostGarmond", "garmondBlackThreadDefeated", "Lost Garmond", "NAME_GARMOND"),
        };

        // The abilities, each read by its flag and named by the game's UI key.
        private static readonly SubjectValue[] Abilities = new SubjectValue[]
        {
            Skill("Dash", "hasDash", "Swift Step", "INV_NAME_SKILL_SPRINT"),
            Skill("WallJump", "hasWalljump", "Cling Grip", "INV_NAME_WALLJUMP"),
            Skill("Glide", "hasBrolly", "Drifter’s Cloak", "INV_NAME_DRESS_BROLLY"),
            Skill("DoubleJump", "hasDoubleJump", "Faydown Cloak", "INV_NAME_DRESS_DJ"),
            Skill("Clawline", "hasHarpoonDash", "Clawline", "INV_NAME_SKILL_HARPOON"),
            Skill("SilkSoar", "hasSuperJump", "Silk Soar", "INV_NAME_SKILL_ASCENT"),
            Skill("NeedleStrike", "hasChargeSlash", "Needle Strike", "INV_NAME_SKILL_CHARGESLASH"),
            Skill("Needolin", "hasNeedolin", "Needolin", "INV_NAME_SKILL_NEEDOLIN"),
            Skill("Elegy", "hasNeedolinMemoryPowerup", "Elegy of the Deep", "INV_NAME_SKILL_MEMORY_MELODY"),
            Skill("Sylphsong", "HasBoundCrestUpgrader", "Sylphsong", "INV_NAME_SKILL_EVAHEAL"),
            Skill("BeastlingCall", "UnlockedFastTravelTeleport", "Beastling Call", "INV_NAME_SKILL_BELLBEAST_MELODY"),
        };

        /// <summary>
        /// Find, the error that lists subject ids, and Describe all follow this order. boss and
        /// ability have no Read; each of their values is read through its own Field. area is the
        /// only Choice subject.
        /// </summary>
        public static readonly GameSubject[] All = new GameSubject[]
        {
            new GameSubject
            {
                // Its values come from the game, so TryParse checks an area target through
                // ChoiceKeys rather than through Values.
                Id = "area", Group = "PLACE", Label = Loc.Key("Area"), Word = Loc.Key("area"),
                Hint = Loc.Key("the map area you are in"), Search = Loc.Key("Search areas"),
                Kind = SubjectKind.Choice, Class = SubjectClass.Scene, ValuesFromGame = true,
                Read = delegate(IRuleState s) { return s.Area; },
            },
            new GameSubject
            {
                Id = "act", Group = "STORY", Label = Loc.Key("Act"), Word = Loc.Key("act"),
                Hint = Loc.Key("how far into the story"), Kind = SubjectKind.Count, Class = SubjectClass.Progress, SilksongOnly = true,
                Values = new SubjectValue[]
                {
                    new SubjectValue("1", Loc.Key("Act 1")), new SubjectValue("2", Loc.Key("Act 2")), new SubjectValue("3", Loc.Key("Act 3")),
                },
                Read = Act,
            },
            new GameSubject
            {
                Id = "boss", Group = "STORY", Label = Loc.Key("Boss defeated"), Word = Loc.Key("bosses defeated"),
                Hint = Loc.Key("a boss this save has beaten"), Search = Loc.Key("Search bosses"),
                Kind = SubjectKind.Flag, Class = SubjectClass.Progress, SilksongOnly = true,
                Values = Bosses, OnWord = Loc.Key("defeated"), OffWord = Loc.Key("not defeated"),
            },
            new GameSubject
            {
                Id = "ability", Group = "HORNET", Label = Loc.Key("Ability"), Word = Loc.Key("abilities"),
                Hint = Loc.Key("a skill or a cloak she has"), Search = Loc.Key("Search abilities"),
                Kind = SubjectKind.Flag, Class = SubjectClass.Progress, SilksongOnly = true,
                Values = Abilities, OnWord = Loc.Key("learned"), OffWord = Loc.Key("not learned"),
            },
            new GameSubject
            {
                Id = "masks", Group = "HORNET", Label = Loc.Key("Masks"), Word = Loc.Key("masks"),
                Hint = Loc.Key("her masks when fully healed"), Kind = SubjectKind.Count, Class = SubjectClass.Progress,
                Read = delegate(IRuleState s) { return s.PlayerData("CurrentMaxHealth"); },
            },
            new GameSubject
            {
                Id = "spool", Group = "HORNET", Label = Loc.Key("Silk spool"), Word = Loc.Key("silk spool"),
                Hint = Loc.Key("the size of her silk spool"), Kind = SubjectKind.Count, Class = SubjectClass.Progress, SilksongOnly = true,
                Read = delegate(IRuleState s) { return s.PlayerData("CurrentSilkMax"); },
            },
            new GameSubject
            {
                Id = "hearts", Group = "HORNET", Label = Loc.Key("Silk Hearts"), Word = Loc.Key("Silk Hearts"),
                Hint = Loc.Key("the Silk Hearts she has"), Kind = SubjectKind.Count, Class = SubjectClass.Progress, SilksongOnly = true,
                Read = delegate(IRuleState s) { return s.PlayerData("silkRegenMax"); },
            },
            new GameSubject
            {
                Id = "steelsoul", Group = "HORNET", Label = Loc.Key("Steel Soul"), Word = Loc.Key("Steel Soul"),
                Hint = Loc.Key("whether the save is Steel Soul"), Kind = SubjectKind.Flag, Class = SubjectClass.Scene,
                Read = delegate(IRuleState s) { return s.PlayerData("permadeathMode"); },
            },
        };

        /// <summary>
        /// Two-character operators come first, so that "&gt;= 2" is not read as "&gt;" followed by
        /// the target "= 2".
        /// </summary>
        private static readonly string[] Ops = new string[] { ">=", "<=", "!=", "==", ">", "<" };

        // The known values of a choice subject, offered to the parser. When it is unset or
        // returns null, any value is taken.
        public static Func<GameSubject, IEnumerable<string>> ChoiceKeys;

        /// <summary>
        /// Returns the first subject whose id matches without regard to case, or null. A null or
        /// empty id matches none.
        /// </summary>
        public static GameSubject Find(string id)
        {
            foreach (GameSubject g in All)
            {
                if (string.Equals(g.Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    return g;
                }
            }
            return null;
        }

        /// <summary>
        /// id is the leading run of letters and digits; rest is everything after it, trimmed.
        /// Example: "act&gt;=2" gives "act" and "&gt;=2". "boss Widow" gives "boss" and "Widow".
        /// Null is read as empty, and an empty id matches no subject.
        /// </summary>
        private static void Split(string value, out string id, out string rest)
        {
            string v = (value ?? "").Trim();
            int i = 0;
            while (i < v.Length && char.IsLetterOrDigit(v[i]))
            {
                i++;
            }
            id = v.Substring(0, i);
            rest = v.Substring(i).Trim();
        }

        /// <summary>
        /// Only the subject is looked up; the rest of the text is not checked.
        /// </summary>
        public static GameSubject SubjectOf(string value)
        {
            string id, rest;
            Split(value, out id, out rest);
            return Find(id);
        }

        // One parsed leaf of a rule.
        internal readonly struct Leaf
        {
            public readonly GameSubject Subject;
            public readonly string Key;       // the flag value's key; null for a bare flag test or a comparison
            public readonly string Field;     // a value's own PlayerData field, else null
            /// <summary>
            /// Both are null for a flag leaf. Target is kept as text, even for a count.
            /// </summary>
            public readonly string Op, Target;

            public Leaf(GameSubject subject, string key, string field, string op, string target)
            {
                Subject = subject;
                Key = key;
                Field = field;
                Op = op;
                Target = target;
            }
        }

        // Parses one leaf's text: a subject id, then a value key for a flag, or an operator and
        // a target for a count or a choice. On failure errorKey and errorArgs say why.
        public static bool TryParse(string value, out Leaf leaf, out string errorKey, out object[] errorArgs)
        {
            // The outs are set first so that every early return leaves them defined.
            leaf = default(Leaf);
            errorKey = null;
            errorArgs = null;
            string id, rest;
            Split(value, out id, out rest);
            GameSubject g = Find(id);
            if (g == null)
            {
                errorKey = Loc.Key("\"{0}\" is not a game subject: {1}");
                // The message lists every subject id, in the order of All.
                errorArgs = new object[] { id, string.Join(", ", global::System.Linq.Enumerable.Select(All, delegate (GameSubject x) { return x.Id; })) };
                return false;
            }

            if (g.Kind == SubjectKind.Flag)
            {
                // A bare flag such as steelsoul takes nothing after its id.
                if (g.Values.Length == 0)
                {
                    if (rest.Length > 0)
                    {
                        errorKey = Loc.Key("{0} takes no value");
                        errorArgs = new object[] { g.Id };
                        return false;
                    }
                    leaf = new Leaf(g, null, null, null, null);
                    return true;
                }
                if (rest.Length == 0)
                {
                    errorKey = Loc.Key("{0} needs a value");
                    errorArgs = new object[] { g.Id };
                    return false;
                }
                // The key is matched without regard to case, but the leaf stores the value's own
                // spelling of it and its Field.
                foreach (SubjectValue v in g.Values)
                {
                    if (string.Equals(v.Key, rest, StringComparison.OrdinalIgnoreCase))
                    {
                        leaf = new Leaf(g, v.Key, v.Field, null, null);
                        return true;
                    }
                }
                errorKey = Loc.Key("\"{0}\" is not a known value of this subject");
                errorArgs = new object[] { rest };
                return false;
            }

            // rest must begin with an operator. Text such as "act 2" therefore fails here.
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
                errorKey = Loc.Key("{0} needs an operator and a value, such as \"== 2\"");
                errorArgs = new object[] { g.Id };
                return false;
            }
            // A choice is only compared for being the same, so an ordering on it would have no
            // meaning.
            if (g.Kind == SubjectKind.Choice && op != "==" && op != "!=")
            {
                errorKey = Loc.Key("{0} takes == or != only");
                errorArgs = new object[] { g.Id };
                return false;
            }

            string target = rest.Substring(op.Length).Trim();
            // Rejects a second operator. Example: "act >== 2" takes ">=" as the operator and
            // leaves "= 2", whose leading '=' is refused.
            if (target.Length == 0 || "=<>!".IndexOf(target[0]) >= 0)
            {
                errorKey = Loc.Key("{0} needs a value after the operator");
                errorArgs = new object[] { g.Id };
                return false;
            }
            double n;
            // Uses the invariant culture without thousands separators. Example: "2.5" passes and
            // "2,5" fails. The parsed number is only checked here; the leaf keeps the text.
            if (g.Kind == SubjectKind.Count && !double.TryParse(target, global::System.Globalization.NumberStyles.Float, global::System.Globalization.CultureInfo.InvariantCulture, out n))
            {
                errorKey = Loc.Key("{0} compares with a number");
                errorArgs = new object[] { g.Id };
                return false;
            }
            if (g.Kind == SubjectKind.Choice)
            {
                // When ChoiceKeys is unset or returns null, any target is accepted.
                IEnumerable<string> keys = ChoiceKeys?.Invoke(g);
                if (keys != null && !global::System.Linq.Enumerable.Any(keys, delegate (string k) { return string.Equals(k, target, StringComparison.OrdinalIgnoreCase); }))
                {
                    errorKey = Loc.Key("\"{0}\" is not a known value of this subject");
                    errorArgs = new object[] { target };
                    return false;
                }
            }
            leaf = new Leaf(g, null, null, op, target);
            return true;
        }

        // The text form of a leaf, as TryParse reads it.
        public static string Format(GameSubject g, string key, string op, string target)
        {
            // Example outputs are "act >= 2" for a comparison, "boss Widow" for a flag value, and
            // "steelsoul" for a bare flag.
            if (g.Kind != SubjectKind.Flag)
            {
                return g.Id + " " + op + " " + target;
            }
            return key != null ? g.Id + " " + key : g.Id;
        }

        /// <summary>
        /// Keyed by the exact text and never cleared. A choice leaf's outcome therefore reflects
        /// what ChoiceKeys returned when that text was first parsed.
        /// </summary>
        private static readonly Dictionary<string, System.ValueTuple<bool, Leaf>> _parsed =
            new Dictionary<string, System.ValueTuple<bool, Leaf>>(StringComparer.Ordinal);

        // Each text is parsed once, failures included, since the same leaves are read on
        // every check.
        private static bool Parsed(string value, out Leaf leaf)
        {
            // Null is cached as the empty string, which fails to parse.
            string v = value ?? "";
            System.ValueTuple<bool, Leaf> hit;
            if (!_parsed.TryGetValue(v, out hit))
            {
                Leaf l;
                string ignore;
                object[] ignoreArgs;
                bool ok = TryParse(v, out l, out ignore, out ignoreArgs);
                hit = new System.ValueTuple<bool, Leaf>(ok, l);
                _parsed[v] = hit;
            }
            leaf = hit.Item2;
            return hit.Item1;
        }

        public static bool Matches(string value, IRuleState s)
        {
            Leaf l;
            if (!Parsed(value, out l))
            {
                // Text that does not parse never matches.
                return false;
            }
            GameSubject subject = l.Subject;

            // A value's own field, else the subject's reading.
            object read = l.Field != null ? s.PlayerData(l.Field) : subject.Read(s);
            if (read == null)
            {
                // An unreadable value reads as false. This holds even under "!=", so "act != 1" is
                // false when act cannot be read.
                return false;
            }

            if (subject.Kind != SubjectKind.Flag)
            {
                // Count and Choice leaves compare the value they read against the stored operator
                // and target text.
                return RuleLeaf.Compare(read, l.Op, l.Target, null);
            }
            return RuleLeaf.Truthy(read);
        }

        // Whether a text parses and its subject is a progress subject.
        public static bool InScene(string value)
        {
            Leaf l;
            // False for text that does not parse. Also false for area and steelsoul, whose class
            // is Scene.
            return Parsed(value, out l) && l.Subject.Class == SubjectClass.Progress;
        }

        // Whether a text parses as a game subject leaf.
        public static bool Readable(string value)
        {
            Leaf l;
            // Goes through the same cache as Matches, so a text is parsed at most once.
            return Parsed(value, out l);
        }

        // One line with every subject's current value, for the log. A flag with values lists
        // those that are set ("-" for none) and then any it could not read; "?" means nothing
        // could be read.
        public static string Describe(IRuleState s, bool silksong)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (GameSubject g in All)
            {
                // Subjects marked SilksongOnly are left out of the line when silksong is false.
                if (g.SilksongOnly && !silksong)
                {
                    continue;
                }
                if (sb.Length > 0)
                {
                    sb.Append("; ");
                }
                sb.Append(g.Id).Append(' ');
                if (g.Kind == SubjectKind.Flag && g.Values.Length > 0)
                {
                    List<string> seen = new List<string>(), unread = new List<string>();
                    foreach (SubjectValue v in g.Values)
                    {
                        // A null read is counted as unread, which is different from a flag that
                        // reads false.
                        object f = s.PlayerData(v.Field);
                        if (f == null)
                        {
                            unread.Add(v.Key);
                        }
                        else if (RuleLeaf.Truthy(f))
                        {
                            seen.Add(v.Key);
                        }
                    }
                    // Example: with Dash and Glide set and Elegy unreadable, the line reads
                    // "ability Dash,Glide unread:Elegy". It reads "ability ?" only when no value
                    // could be read at all.
                    if (unread.Count == g.Values.Length)
                    {
                        sb.Append('?');
                    }
                    else
                    {
                        sb.Append(seen.Count == 0 ? "-" : string.Join(",", seen.ToArray()));
                        if (unread.Count > 0)
                        {
                            sb.Append(" unread:").Append(string.Join(",", unread.ToArray()));
                        }
                    }
                    continue;
                }
                // Every subject that reaches this point has a Read, since the flag subjects
                // without one have values and were handled above.
                object v2 = g.Read(s);
                if (v2 == null)
                {
                    sb.Append('?');
                }
                else if (g.Kind == SubjectKind.Flag)
                {
                    sb.Append(RuleLeaf.Truthy(v2) ? "on" : "off");
                }
                else
                {
                    // The invariant culture keeps a number's form the same on every system locale.
                    sb.Append(Convert.ToString(v2, global::System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            return sb.ToString();
        }
    }
}
