/*
 * Turns subject values into display text. Values returns a subject's own fixed list, or for a
 * subject with ValuesFromGame a zone list built once from the MapZone enum and then reused. Label
 * resolves a value's name by trying the game's text sheet for the active language, then the
 * English sheet, then the value's own label or key, and appends a translated note in parentheses
 * when the value has one.
 */
using System;
using System.Globalization;
using System.Linq;
using Stitchwork.Handlers;
using Stitchwork.Util;

namespace Stitchwork.Packs
{
    /// <summary>The names a subject's values show as.</summary>
    internal static class GameSubjectText
    {
        /// <summary>The map zones, in the game's own order.</summary>
        private static SubjectValue[] _zones;

        public static SubjectValue[] Values(GameSubject g)
        {
            return g.ValuesFromGame ? Zones() : g.Values;
        }

        private static SubjectValue[] Zones()
        {
            if (_zones == null)
            {
                // Every enum name but NONE and TEST_AREA becomes a value keyed by that name, read
                // from the "Map Zones" sheet under the same name; PHARLOOM_BAY alone is looked up
                // as "BAY".
                _zones = Enum.GetNames(typeof(GlobalEnums.MapZone)).Where(n => n != "NONE" && n != "TEST_AREA")
                    .Select(n => new SubjectValue(n, Words(n), null, "Map Zones", n == "PHARLOOM_BAY" ? "BAY" : n, null))
                    .ToArray();
            }

            return _zones;
        }

        private static string Words(string zone)
        {
            // Example: "PHARLOOM_BAY" becomes "pharloom bay" and then "Pharloom Bay".
            return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(zone.ToLowerInvariant().Replace('_', ' '));
        }

        /// <summary>The name in the game's own words for the active language, falling back to English.</summary>
        public static string Label(SubjectValue v)
        {
            string name = Name(v);
            return v.Note == null ? name : string.Format(Loc.T("{0} ({1})"), name, Loc.T(v.Note));
        }

        private static string Name(SubjectValue v)
        {
            if (v.TextSheet == null || !DialogueHandler.GameLanguageAlive)
            {
                return v.Label == null ? v.Key : Loc.T(v.Label);
            }

            // A null language code falls back to "en", and the code is upper-cased to form the
            // sheet name.
            if (GameText.Sheet((Loc.ActiveCode ?? "en").ToUpperInvariant(), v.TextSheet).TryGetValue(v.TextKey, out string s) && s.Length > 0)
            {
                return OneLine(s);
            }

            if (GameText.Sheet("EN", v.TextSheet).TryGetValue(v.TextKey, out s) && s.Length > 0)
            {
                return OneLine(s);
            }

            return v.Label ?? v.Key;
        }

        private static string OneLine(string s)
        {
            // Example: "Great<br>Conch  fly" becomes "Great Conch fly", since empty pieces between
            // repeated spaces are dropped.
            return string.Join(" ", s.Replace("<br>", " ").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
