using System.Diagnostics;

namespace Stitchwork.Util
{
    /// <summary>
    /// Times the bodies of hot Harmony patches, by slot: Enter takes a tick stamp, Exit books the
    /// time since it to its slot. Slots are fixed per patch (4 the object skin's material sync,
    /// 5 the animation play gate).
    /// </summary>
    internal static class PatchClock
    {
        internal const int Slots = 8;
        private static readonly double MsPerTick = 1000.0 / Stopwatch.Frequency;
        /// <summary>Milliseconds and calls booked to each slot since the start.</summary>
        internal static readonly double[] Ms = new double[Slots];
        internal static readonly long[] Calls = new long[Slots];

        internal static long Enter() => Stopwatch.GetTimestamp();

        internal static void Exit(int slot, long since)
        {
            Ms[slot] += (Stopwatch.GetTimestamp() - since) * MsPerTick;
            Calls[slot]++;
        }
    }
}
