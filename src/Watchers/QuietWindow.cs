/*
 * Stores only the time of the latest event, read off a stopwatch started at construction, so each
 * Mark pushes the due time back and -1 means nothing is pending.
 */
using System.Diagnostics;

namespace Stitchwork.Watchers;

/// <summary>
/// Debounce for external file events: a change raises the flag only once the
/// window has been quiet for the full debounce time. Save bursts and pack
/// rebuilds arrive as many events at once; the sweep should run once per
/// burst, after it settles. Every caller shares one constant; keep it that way.
/// </summary>
internal sealed class QuietWindow(long quietMs)
{
    private readonly long _quietMs = quietMs;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly object _gate = new();
    private long _lastEventMs = -1;

    public void Mark()
    {
        lock (_gate)
            _lastEventMs = _clock.ElapsedMilliseconds;
    }

    /// <summary>True once per burst, after the window has been quiet.</summary>
    public bool Due()
    {
        lock (_gate)
        {
            // With a 300 ms window and a last event at 1000 ms, Due is false at 1200 and true at
            // 1300, then false again until the next Mark.
            if (_lastEventMs < 0 || _clock.ElapsedMilliseconds - _lastEventMs < _quietMs)
                return false;
            _lastEventMs = -1;
            return true;
        }
    }
}
