using System.Collections.Generic;
using UnityEngine;

namespace Stitchwork.Handlers
{
    // One entry in the sound list: a clip name, with the clip's length, channels and rate when the clip is in
    // memory (CurrentlyLoaded). HasReplacement says a replacement is applied for it. SourcePaths lists the
    // paths the clip's sources were found under.
    public sealed class AudioClipEntry
    {
        public readonly string ClipName;
        public readonly float LengthSeconds;
        public readonly int Channels;
        public readonly int Frequency;
        public readonly bool HasReplacement;
        public readonly bool CurrentlyLoaded;
        /// <summary>
        /// Starts empty and is filled in after construction.
        /// </summary>
        public readonly List<string> SourcePaths = new();

        // An entry whose clip is in memory.
        public AudioClipEntry(string name, float length, int channels, int frequency, bool hasReplacement)
        {
            ClipName = name;
            LengthSeconds = length;
            Channels = channels;
            Frequency = frequency;
            HasReplacement = hasReplacement;
            CurrentlyLoaded = true;
        }

        // An entry whose clip is not in memory -- its numbers are unknown, not zero.
        public AudioClipEntry(string name, bool hasReplacement)
        {
            ClipName = name;
            HasReplacement = hasReplacement;
            // LengthSeconds, Channels and Frequency are left at 0 here. Check CurrentlyLoaded
            // before reading them.
            CurrentlyLoaded = false;
        }
    }
}
