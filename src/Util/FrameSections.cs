using System.Diagnostics;

namespace Stitchwork.Util
{
    /// <summary>
    /// The parts of one Stitchwork frame, timed while it runs so the frame watch can
    /// name the worst part of the worst frame. Stopwatch ticks, converted to
    /// milliseconds once per mark.
    /// </summary>
    internal static class FrameSections
    {
        /// <summary>OUT — panel draws, booked apart from the Update sections.</summary>
        internal const int OutGraphicsPreview = 0, OutGraphicsPump = 1, OutGraphicsLibrary = 2,
            OutPacksDriver = 3, OutPacksRebuild = 4, OutCount = 5;

        // index order IS the section map ( matched to Names below )
        internal const int
            Uninit = 0, T2DLog = 1, Conditions = 2, Foreground = 3, Ui = 4,
            Jobs = 5, Reload = 6, Watches = 7, Watchdog = 8, LogGateRecolour = 9,
            FocusReload = 10, Animation = 11, EsWatch = 12,
            Tabs = 13, Hub = 14, Pick = 15, PickRescan = 16,
            Count = 17;

        /// <summary>
        /// OUT sections ( OutGraphicsPreview-OutPacksRebuild ), read beside Last and
        /// reset every frame; the watch prints the biggest few.
        /// </summary>
        internal static double[] Out => _out;

        /// <summary>
        /// Must hold exactly Count names in index order, because Top walks names.Length and indexes
        /// ms with it.
        /// </summary>
        internal static readonly string[] Names =
        {
            "uninit check", "T2D log scan", "condition poll", "foreground", "input+hotkeys+UI check",
            "jobs", "reload poll", "watches", "binding watchdog+audit", "log gate+recolour",
            "focus reload", "animation", "EventSystem watch",
            "pull tabs", "Dev Hub", "World Pick", "World Pick rescan",
        };

        /// <summary>
        /// Milliseconds per tick. For example, a Frequency of 10,000,000 gives 0.0001 ms per tick.
        /// </summary>
        private static readonly double MsPerTick = 1000.0 / Stopwatch.Frequency;
        private static readonly double[] _now = new double[Count];
        private static readonly double[] _out = new double[OutCount];
        internal static readonly double[] Last = new double[Count];
        private static long _stamp;

        internal static void Begin()
        {
            System.Array.Clear(_now, 0, Count);
            System.Array.Clear(_out, 0, OutCount);
            // The first Mark of the frame books its time from here.
            _stamp = Stopwatch.GetTimestamp();
        }

        /// <summary>One tick read, taken before an outside call so AddOutside can book that call's time.</summary>
        internal static long Stamp() => Stopwatch.GetTimestamp();

        /// <summary>
        /// Books everything since <paramref name="since"/> - a Stamp() taken before the call -
        /// to <paramref name="part"/> ( a FrameSections.Out* ). Returns now, ready to be the
        /// new <c>since</c> for a part that can run again within the same section.
        /// </summary>
        internal static long AddOutside(int part, long since)
        {
            long now = Stopwatch.GetTimestamp();
            // _stamp is not moved, so the next Mark also books this time to its own section.
            _out[part] += (now - since) * MsPerTick;
            return now;
        }

        internal static void Mark(int part)
        {
            long now = Stopwatch.GetTimestamp();
            // Adds the time since the previous Mark or Begin. A part marked twice in one frame
            // sums both spans.
            _now[part] += (now - _stamp) * MsPerTick;
            _stamp = now;
        }

        /// <summary>
        /// Only the sections are copied. Out is read in place and holds only until the next Begin
        /// clears it.
        /// </summary>
        internal static void End() => System.Array.Copy(_now, Last, Count);

        /// <summary>
        /// The biggest three sections over 0.5 ms, largest first, in the log's
        /// shorthand: "Dev Hub 12.3, pull tabs 8.1, jobs 0.6".
        /// </summary>
        internal static string Top(double[] ms) => Top(ms, Names);

        /// <summary>The same, over the OUT panel-draw names.</summary>
        internal static string TopOut(double[] ms) => Top(ms, OutNames);

        /// <summary>The biggest three sections of <paramref name="ms"/> over 0.5 ms, largest first.</summary>
        private static string Top(double[] ms, string[] names)
        {
            var parts = new System.Text.StringBuilder();
            var used = new bool[names.Length];
            // Up to three passes, each taking the largest unused value over 0.5, with ties going
            // to the lower index. For example, {0.2, 3.0, 1.1, 3.0} gives indexes 1, 3, 2.
            for (int n = 0; n < 3; n++)
            {
                int best = -1;
                for (int i = 0; i < names.Length; i++)
                    if (!used[i] && ms[i] > 0.5 && (best < 0 || ms[i] > ms[best]))
                        best = i;
                if (best < 0)
                    break;
                used[best] = true;
                parts.Append(parts.Length > 0 ? ", " : "").Append($"{names[best]} {ms[best]:F1}");
            }
            return parts.Length > 0 ? parts.ToString() : "none over 0.5";
        }

        /// <summary>OUT section names, matched to OutGraphicsPreview-OutPacksRebuild.</summary>
        internal static readonly string[] OutNames =
        {
            "Graphics preview", "Graphics mode+pump", "Graphics library",
            "Packs live+covers", "Packs rebuild",
        };
    }
}
