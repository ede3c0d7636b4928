/*
 * The shape the dev hub's logs share (TextLog, AudioLog, T2DLog): entries newest first, the newest
 * maxVisible stay, and each older one fades out over a number of seconds from the moment it fell
 * past maxVisible, and then is dropped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Stitchwork.Util
{
    internal abstract class FadingLogEntry
    {
        public DateTime StartTime = DateTime.Now;
        /// <summary>Realtime at which the entry fell past the visible ones; negative while it is visible.</summary>
        internal float FadeStart = -1f;

        public float GetFadeOpacity(float seconds)
        {
            if (FadeStart < 0f) return 1f;
            if (seconds <= 0f) return 0f;
            return Mathf.Clamp01(1f - (Time.realtimeSinceStartup - FadeStart) / seconds);
        }
    }

    internal sealed class FadingLog<T> where T : FadingLogEntry
    {
        private readonly List<T> _entries = new List<T>();
        private readonly int _cap;

        internal FadingLog(int cap) { _cap = cap; }

        internal int Count => _entries.Count;
        internal T this[int i] => _entries[i];

        internal void Add(T entry)
        {
            _entries.Insert(0, entry);
            if (_entries.Count > _cap) _entries.RemoveAt(_entries.Count - 1);
        }

        internal T Find(Predicate<T> match) => _entries.Find(match);

        internal void MoveToFront(T entry)
        {
            _entries.Remove(entry);
            entry.FadeStart = -1f;
            entry.StartTime = DateTime.Now;
            _entries.Insert(0, entry);
        }

        internal void Clear() => _entries.Clear();

        internal void UpdateEntryLifecycle(int maxVisible, float seconds)
        {
            float now = Time.realtimeSinceStartup;
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                T e = _entries[i];
                if (i < maxVisible) { e.FadeStart = -1f; continue; }
                if (e.FadeStart < 0f) e.FadeStart = now;
                else if (now - e.FadeStart >= seconds) _entries.RemoveAt(i);
            }
        }
    }
}
