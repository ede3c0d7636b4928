/*
 * Replaces the game's sounds with files named after their clips: <working folder>/Sounds/<clip>.<ext>
 * first, then each enabled pack's Sounds folder in pack order, the first file for a name winning.
 * A Sounds/mute.txt (one clip name a line, '#' starts a comment) silences clips instead. Every clip
 * the game plays through an AudioSource, and every clip-compare site in AudioClipSites, goes through
 * Heard, which hands back the replacement. Replacement clips are named PATCHWORK_<clip>.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Stitchwork.Packs;
using Stitchwork.Util;
using UnityEngine;

namespace Stitchwork.Handlers
{
    public static class AudioHandler
    {
        public static readonly string[] SupportedExtensions = { ".ogg", ".wav", ".mp3", ".aiff", ".aif" };
        private const string Prefix = "PATCHWORK_";
        private const string MuteFile = "mute.txt";

        public static string SoundFolder => Path.Combine(Plugin.BasePath, "Sounds");

        // Clip name -> the winning replacement file, and the clips decoded from them.
        private static readonly Dictionary<string, string> _files = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, AudioClip> _clips = new(StringComparer.Ordinal);
        private static readonly HashSet<string> _rootMuted = new(StringComparer.Ordinal);
        private static readonly HashSet<string> _packMuted = new(StringComparer.Ordinal);
        // The game's own clips, by name, as they were last heard.
        private static readonly Dictionary<string, AudioClip> _vanilla = new(StringComparer.Ordinal);
        private static bool _indexed;
        private static int _loading;

        /// <summary>True while a reload is still reading replacement files.</summary>
        public static bool LoadsPending => _loading > 0;
        public static bool HasAudioReplacements { get { EnsureIndexed(); return _files.Count > 0 || _rootMuted.Count > 0 || _packMuted.Count > 0; } }
        public static int ReplacementCount { get { EnsureIndexed(); return _files.Count; } }
        public static int CachedClipCount => _clips.Count;

        /// <summary>Forgets every loaded replacement and reads the Sounds folders again.</summary>
        public static void Reload()
        {
            _loading++;
            try
            {
                foreach (AudioClip c in _clips.Values) if (c != null) UnityEngine.Object.Destroy(c);
                _clips.Clear();
                _files.Clear();
                _rootMuted.Clear();
                _packMuted.Clear();
                Index(SoundFolder, _rootMuted);
                foreach (string pack in PackManager.ActivePackPaths) Index(Path.Combine(pack, "Sounds"), _packMuted);
                _indexed = true;
                AudioCatalog.Rebase();
                Plugin.Logger.LogInfo($"[Audio] {_files.Count} replacement(s), {_rootMuted.Count + _packMuted.Count} muted clip(s).");
            }
            finally { _loading--; }
        }

        private static void EnsureIndexed() { if (!_indexed) Reload(); }

        private static void Index(string folder, HashSet<string> muted)
        {
            if (!Directory.Exists(folder)) return;
            foreach (string name in ReadMuteFile(Path.Combine(folder, MuteFile))) muted.Add(name);
            string[] paths = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
            // Sorted, so of Theme.mp3 and Theme.ogg the same one wins on every machine.
            Array.Sort(paths, StringComparer.OrdinalIgnoreCase);
            foreach (string path in paths)
            {
                if (Array.IndexOf(SupportedExtensions, Path.GetExtension(path).ToLowerInvariant()) < 0) continue;
                string name = Path.GetFileNameWithoutExtension(path);
                if (!_files.ContainsKey(name)) _files[name] = path;
            }
        }

        private static IEnumerable<string> ReadMuteFile(string path)
        {
            if (!File.Exists(path)) yield break;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = MuteLine(raw);
                if (line.Length > 0) yield return line;
            }
        }

        /// <summary>The clip name a mute.txt line holds: the text before any '#', trimmed.</summary>
        private static string MuteLine(string raw)
        {
            int hash = raw.IndexOf('#');
            return (hash >= 0 ? raw.Substring(0, hash) : raw).Trim();
        }

        public static bool TryReplacementFile(string clipName, out string file)
        {
            EnsureIndexed();
            return _files.TryGetValue(clipName, out file);
        }

        public static bool HasReplacementFor(string clipName) => TryReplacementFile(clipName, out _);

        public static bool IsRootMuted(string clipName) { EnsureIndexed(); return _rootMuted.Contains(clipName); }

        public static bool IsMuted(string clipName) { EnsureIndexed(); return _rootMuted.Contains(clipName) || _packMuted.Contains(clipName); }

        /// <summary>Adds or removes a clip in the working folder's mute.txt, keeping its other lines.</summary>
        public static void SetRootMute(string clipName, bool mute)
        {
            EnsureIndexed();
            string path = Path.Combine(SoundFolder, MuteFile);
            var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            lines.RemoveAll(l => MuteLine(l) == clipName);
            if (mute) lines.Add(clipName);
            IOUtil.EnsureDirectoryExists(SoundFolder);
            File.WriteAllLines(path, lines);
            if (mute) _rootMuted.Add(clipName); else _rootMuted.Remove(clipName);
            // A muted clip's silent stand-in is dropped so the next play hears the new state.
            _clips.Remove(clipName);
        }

        /// <summary>
        /// The clip the player should hear for <paramref name="clip"/>: its replacement, a silent
        /// clip when it is muted, or the clip itself. Every call counts as a play of the clip.
        /// </summary>
        public static AudioClip Heard(AudioClip clip)
        {
            if (clip == null || clip.name.StartsWith(Prefix, StringComparison.Ordinal)) return clip;
            string name = clip.name;
            _vanilla[name] = clip;
            AudioCatalog.ObservePlay(name);
            return Replacement(name, clip) ?? clip;
        }

        private static AudioClip Replacement(string name, AudioClip vanilla)
        {
            if (_clips.TryGetValue(name, out AudioClip got) && got != null) return got;
            if (IsMuted(name))
            {
                int rate = vanilla != null && vanilla.frequency > 0 ? vanilla.frequency : 44100;
                got = AudioClip.Create(Prefix + name, 1, 1, rate, false);
            }
            else if (_files.TryGetValue(name, out string file)) got = Load(name, file);
            else return null;
            if (got != null) _clips[name] = got;
            return got;
        }

        private static AudioClip Load(string name, string file)
        {
            try
            {
                if (!TryReadWav(File.ReadAllBytes(file), out float[] samples, out int channels, out int rate))
                {
                    Plugin.Logger.LogWarning($"[Audio] '{Path.GetFileName(file)}' is not a PCM WAV file this build can read; '{name}' keeps its sound.");
                    return null;
                }
                AudioClip clip = AudioClip.Create(Prefix + name, samples.Length / channels, channels, rate, false);
                clip.SetData(samples, 0);
                return clip;
            }
            catch (IOException e)
            {
                Plugin.Logger.LogWarning($"[Audio] Cannot read {file}: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Reads a RIFF WAVE file of 8, 16, 24 or 32-bit PCM or 32-bit float samples into
        /// interleaved floats. Anything else gives false.
        /// </summary>
        private static bool TryReadWav(byte[] b, out float[] samples, out int channels, out int rate)
        {
            samples = null; channels = rate = 0;
            if (b.Length < 12 || System.Text.Encoding.ASCII.GetString(b, 0, 4) != "RIFF"
                || System.Text.Encoding.ASCII.GetString(b, 8, 4) != "WAVE") return false;
            int format = 0, bits = 0;
            for (int pos = 12; pos + 8 <= b.Length;)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, pos, 4);
                int size = BitConverter.ToInt32(b, pos + 4), body = pos + 8;
                if (size < 0 || body + size > b.Length) size = b.Length - body;
                if (id == "fmt " && size >= 16)
                {
                    format = BitConverter.ToUInt16(b, body);
                    channels = BitConverter.ToUInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4);
                    bits = BitConverter.ToUInt16(b, body + 14);
                    // WAVE_FORMAT_EXTENSIBLE keeps the real format in its sub-format GUID.
                    if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(b, body + 24);
                }
                else if (id == "data")
                {
                    bool pcm = format == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32);
                    bool ieee = format == 3 && bits == 32;
                    if (channels <= 0 || rate <= 0 || !(pcm || ieee)) return false;
                    int step = bits / 8, n = size / step / channels * channels;
                    if (n == 0) return false;
                    samples = new float[n];
                    for (int i = 0, at = body; i < n; i++, at += step)
                        samples[i] = ieee ? BitConverter.ToSingle(b, at)
                            : bits == 8 ? (b[at] - 128) / 128f
                            : bits == 16 ? BitConverter.ToInt16(b, at) / 32768f
                            : bits == 24 ? ((b[at] << 8 | b[at + 1] << 16 | b[at + 2] << 24) >> 8) / 8388608f
                            : BitConverter.ToInt32(b, at) / 2147483648f;
                    return true;
                }
                pos = body + size + (size & 1);   // chunks are padded to an even length
            }
            return false;
        }

        public static AudioClip GetReplacementClipForPreview(string clipName) { EnsureIndexed(); return Replacement(clipName, FindVanillaClipForDump(clipName)); }

        /// <summary>The game's own clip of that name, if it is in memory.</summary>
        public static AudioClip FindVanillaClipForDump(string clipName)
        {
            if (_vanilla.TryGetValue(clipName, out AudioClip c) && c != null) return c;
            return Resources.FindObjectsOfTypeAll<AudioClip>().FirstOrDefault(a => a.name == clipName);
        }

        /// <summary>Every clip known by name: heard this run or earlier, or replaced by a file.</summary>
        public static List<AudioClipEntry> GetClipInventory()
        {
            EnsureIndexed();
            var names = new SortedSet<string>(AudioCatalog.Names, StringComparer.OrdinalIgnoreCase);
            names.UnionWith(_files.Keys);
            var list = new List<AudioClipEntry>();
            foreach (string name in names)
            {
                AudioClip c = FindVanillaClipForDump(name);
                bool replaced = _files.ContainsKey(name) || IsMuted(name);
                var e = c != null ? new AudioClipEntry(name, c.length, c.channels, c.frequency, replaced) : new AudioClipEntry(name, replaced);
                if (_files.TryGetValue(name, out string file)) e.SourcePaths.Add(file);
                list.Add(e);
            }
            return list;
        }

        // The plain ways the game starts a clip. Each play is recorded in the catalog, with replacements or without.
        [HarmonyPatch(typeof(AudioSource), nameof(AudioSource.Play), new Type[0])]
        private static class PlayPatch
        {
            private static void Prefix(AudioSource __instance) { if (AudioDumper.IsOwnSource(__instance)) return; Util.AudioLog.Record(__instance, __instance.clip); if (HasAudioReplacements) __instance.clip = Heard(__instance.clip); else AudioCatalog.ObservePlay(__instance.clip?.name); }
        }

        [HarmonyPatch(typeof(AudioSource), nameof(AudioSource.PlayOneShot), new[] { typeof(AudioClip), typeof(float) })]
        private static class PlayOneShotPatch
        {
            private static void Prefix(AudioSource __instance, ref AudioClip clip) { if (AudioDumper.IsOwnSource(__instance)) return; Util.AudioLog.Record(__instance, clip); if (HasAudioReplacements) clip = Heard(clip); else AudioCatalog.ObservePlay(clip?.name); }
        }
    }
}
