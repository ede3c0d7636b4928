/*
 * The textures that sprites in the scene draw from, for the dev hub's T2D log. Scan, run from
 * Plugin.Update, reads the live sprite renderers twice a second: each texture is an entry, newest
 * first, naming the last sprite seen on it; each texture and sprite pair seen for the first time
 * is an arrival, kept in order until the arrivals are cleared.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Stitchwork.Util
{
    internal static class T2DLog
    {
        internal sealed class T2DLogEntry : FadingLogEntry
        {
            public string RawTexName, LastSpriteName;
        }

        internal sealed class Arrival
        {
            public string RawTexName, CleanTexName, SpriteName;
            public float Arrived;
        }

        private const float ScanInterval = 0.5f;
        private static readonly FadingLog<T2DLogEntry> _log = new FadingLog<T2DLogEntry>(200);
        private static readonly List<Arrival> _arrivals = new List<Arrival>();
        private static readonly HashSet<string> _seen = new HashSet<string>();
        private static float _nextScan;

        internal static int EntryCount => _log.Count;
        internal static T2DLogEntry Entry(int i) => _log[i];
        internal static void ClearLog() => _log.Clear();
        internal static void UpdateEntryLifecycle(int maxVisible, float seconds) => _log.UpdateEntryLifecycle(maxVisible, seconds);

        internal static int ArrivalCount => _arrivals.Count;
        /// <summary>Moves on with every change of the arrivals, so a view knows when to rebuild.</summary>
        internal static int ArrivalVersion { get; private set; }
        internal static Arrival ArrivalAt(int i) => _arrivals[i];

        internal static void ClearArrivals()
        {
            _arrivals.Clear();
            _seen.Clear();
            ArrivalVersion++;
        }

        /// <summary>The clean texture name, and the last sprite drawn from it.</summary>
        internal static string Label(T2DLogEntry e)
        {
            string tex = T2DUtil.CleanTextureName(e.RawTexName) ?? e.RawTexName;
            return string.IsNullOrEmpty(e.LastSpriteName) ? tex : tex + "  ·  " + e.LastSpriteName;
        }

        internal static void Scan()
        {
            if (Time.realtimeSinceStartup < _nextScan) return;
            _nextScan = Time.realtimeSinceStartup + ScanInterval;
            foreach (SpriteRenderer r in Object.FindObjectsOfType<SpriteRenderer>())
            {
                Sprite s = r.sprite;
                if (s != null && s.texture != null) Record(s.texture.name, s.name);
            }
        }

        internal static void Record(string rawTex, string sprite)
        {
            T2DLogEntry e = _log.Find(x => x.RawTexName == rawTex);
            if (e == null) _log.Add(new T2DLogEntry { RawTexName = rawTex, LastSpriteName = sprite });
            else if (e.LastSpriteName != sprite) { e.LastSpriteName = sprite; _log.MoveToFront(e); }
            if (!_seen.Add(rawTex + "|" + sprite)) return;
            _arrivals.Add(new Arrival { RawTexName = rawTex, CleanTexName = T2DUtil.CleanTextureName(rawTex) ?? rawTex, SpriteName = sprite, Arrived = Time.realtimeSinceStartup });
            ArrivalVersion++;
        }
    }
}
