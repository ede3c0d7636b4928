/*
 * The clips the game played, newest first, for the dev hub's audio log: each play through
 * AudioHandler's AudioSource patches is an entry, with the path of the playing object.
 */
using UnityEngine;

namespace Stitchwork.Util
{
    internal static class AudioLog
    {
        internal sealed class AudioPlayEntry : FadingLogEntry
        {
            public string ClipName, SourcePath;
        }

        private static readonly FadingLog<AudioPlayEntry> _log = new FadingLog<AudioPlayEntry>(200);

        internal static int Count => _log.Count;
        internal static AudioPlayEntry Entry(int i) => _log[i];
        internal static void ClearLog() => _log.Clear();
        internal static void UpdateEntryLifecycle(int maxVisible, float seconds) => _log.UpdateEntryLifecycle(maxVisible, seconds);

        internal static void Record(AudioSource source, AudioClip clip)
        {
            if (clip == null) return;
            _log.Add(new AudioPlayEntry { ClipName = clip.name, SourcePath = source != null ? PathOf(source.transform) : null });
        }

        private static string PathOf(Transform t)
        {
            string path = t.name;
            for (Transform p = t.parent; p != null; p = p.parent) path = p.name + "/" + path;
            return path;
        }
    }
}
