using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Stitchwork.Util;
using UnityEngine;

namespace Stitchwork.Handlers
{
    // Which group each clip name belongs to, read from the running game: music and atmos clips from its MusicCue
    // and AtmosCue assets, voice clips from its Player sound sets. Anything not listed is a sound effect. The
    // table is remembered in the mod directory.
    internal static class AudioGroups
    {
        internal enum Group { Music, Atmos, Voice, Effects }

        // Clip name to group, as swept from the game and loaded from the file.
        private static readonly Dictionary<string, Group> _groups = new(StringComparer.OrdinalIgnoreCase);
        private static bool _loaded, _dirty;

        private static string FilePath => Path.Combine(Plugin.BasePath, "audio-groups.txt");

        internal static Group Of(string clipName)
        {
            EnsureLoaded();
            // A null or unlisted name is an effect.
            return clipName != null && _groups.TryGetValue(clipName, out var g) ? g : Group.Effects;
        }

        internal static List<string> NamesIn(Group g)
        {
            EnsureLoaded();
            var names = new List<string>();
            foreach (var kv in _groups) if (kv.Value == g) names.Add(kv.Key);
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        // Reads the game's cues and Player sets, then saves the table if anything changed.
        internal static void Sweep()
        {
            EnsureLoaded();
            if (GameBridge.IsHK1) return; // no cues and no player sets to read
            SweepGameData();
            Flush();
        }

        private static void SweepGameData()
        {
            foreach (var cue in Resources.FindObjectsOfTypeAll<MusicCue>())
            {
                if (cue == null) continue;
                foreach (MusicChannels c in Enum.GetValues(typeof(MusicChannels)))
                {
                    var info = cue.GetChannelInfo(c);
                    if (info != null && info.Clip != null) Set(info.Clip.name, Group.Music);
                }
            }
            foreach (var cue in Resources.FindObjectsOfTypeAll<AtmosCue>())
            {
                if (cue == null) continue;
                foreach (AtmosChannels c in Enum.GetValues(typeof(AtmosChannels)))
                {
                    var info = cue.GetChannelInfo(c);
                    if (info != null && info.Clip != null) Set(info.Clip.name, Group.Atmos);
                }
            }
            foreach (var (_, clips) in PlayerSets())
                foreach (var (name, _) in clips) Set(name, Group.Voice);
        }

        private static readonly FieldInfo TableType = AccessTools.Field(typeof(RandomAudioClipTable), "type");
        private static readonly FieldInfo TableClips = AccessTools.Field(typeof(RandomAudioClipTable), "clips");

        // One entry per Player table: the table's name and its clips as (clip name, probability).
        internal static List<(string set, List<(string name, float weight)> clips)> PlayerSets()
        {
            var sets = new List<(string, List<(string, float)>)>();
            if (TableType == null || TableClips == null) return sets;
            FieldInfo fClip = null, fProb = null;
            foreach (var t in Resources.FindObjectsOfTypeAll<RandomAudioClipTable>())
            {
                // The type field is read by reflection, so it is compared by its name.
                if (t == null || TableType.GetValue(t)?.ToString() != "Player") continue;
                if (TableClips.GetValue(t) is not System.Collections.IList clips) continue;
                var pairs = new List<(string, float)>();
                foreach (var c in clips)
                {
                    if (c == null) continue;
                    // Looked up on the first element and reused, on the assumption that every
                    // element has the same type.
                    fClip ??= c.GetType().GetField("Clip"); fProb ??= c.GetType().GetField("Probability");
                    var clip = fClip?.GetValue(c) as AudioClip;
                    // The second test uses Unity's null check, which also skips destroyed clips. A
                    // missing, non-float or non-positive probability becomes 1.
                    if (clip is not null && clip != null) pairs.Add((clip.name, fProb?.GetValue(c) is float p and > 0 ? p : 1f));
                }
                if (pairs.Count > 0) sets.Add((t.name, pairs));
            }
            return sets;
        }

        private static void Set(string rawName, Group g)
        {
            // Replacement clips carry this prefix, so it is stripped to reach the stock name.
            var name = rawName.Replace("PATCHWORK_", "");
            if (string.IsNullOrWhiteSpace(name)) return;
            // An earlier group (Music, then Atmos, then Voice) is kept.
            if (_groups.TryGetValue(name, out var cur) && (cur == g || cur < g)) return;
            _groups[name] = g;
            _dirty = true;
        }

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            // Set before reading, so a failed read is not retried on every call.
            _loaded = true;
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    if (line.Length == 0 || line[0] == '#') continue;
                    var tab = line.IndexOf('\t');
                    // Lines with no group before the tab, or an unknown group, are skipped.
                    // Effects lines are skipped too, since that is the default.
                    if (tab <= 0 || !Enum.TryParse(line.Substring(0, tab), true, out Group g) || g == Group.Effects) continue;
                    // A later line for the same name overrides an earlier one, and also any entry
                    // already in memory.
                    _groups[line.Substring(tab + 1).Trim()] = g;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { Plugin.Logger.LogWarning($"[AudioGroups] load failed: {ex.Message}"); }
        }

        /// <summary>
        /// Pending changes go to the current file first. The next read then merges the file now at
        /// FilePath into the table already held.
        /// </summary>
        internal static void Rebase()
        {
            Flush();
            _loaded = false; // next read comes from this directory's file
            // Set so that the merged table gets written to that file at the next Flush.
            _dirty = _groups.Count > 0; // still needs writing to ITS file
        }

        private static void Flush()
        {
            if (!_dirty) return;
            // The file is loaded first so its entries are kept when it is overwritten.
            EnsureLoaded();
            try
            {
                // "music\tName", sorted, prefixed with a header.
                var lines = new List<string>(_groups.Count);
                foreach (var kv in _groups) lines.Add(kv.Value.ToString().ToLowerInvariant() + "\t" + kv.Key);
                // The lines begin with the group, so they sort by group, then by name.
                lines.Sort(StringComparer.OrdinalIgnoreCase);
                var body = new StringBuilder(lines.Count * 24 + 160);
                body.AppendLine("# Stitchwork audio groups: music and atmos from the game's MusicCue and AtmosCue assets,");
                body.AppendLine("# voice from its Player sound sets. Auto-maintained. A clip not listed is a sound effect.");
                foreach (var l in lines) body.AppendLine(l);
                File.WriteAllText(FilePath, body.ToString());
                // Cleared only once the write succeeds, so a failed save is tried again at the
                // next Flush.
                _dirty = false;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { Plugin.Logger.LogWarning($"[AudioGroups] save failed: {ex.Message}"); }
        }
    }
}
