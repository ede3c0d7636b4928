using System.Diagnostics;

namespace Stitchwork.Watchers
{
  // coalescer for burst file events (git pull, pack extraction):
  // mark on each event, act on the next tick once quietMs has passed with no events
  // at most one pending action
  internal sealed class QuietWindow
  {
    private readonly long _quietMs;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly object _gate = new();
    private long _lastEventMs = -1; // -1 = nothing pending

    public QuietWindow(long quietMs) => _quietMs = quietMs;

    public void Mark()
    {
      // Mark and Due may run on different threads. The lock makes Due's check and reset atomic
      // with respect to Mark.
      lock (_gate)
        _lastEventMs = _clock.ElapsedMilliseconds;
    }

    // true exactly once per burst: pending and quiet for _quietMs
    public bool Due()
    {
      lock (_gate)
      {
        // With quietMs 300 and a last event at 1000 ms, Due is false until 1300 ms have elapsed.
        // After it returns true, it stays false until the next Mark.
        if (_lastEventMs < 0 || _clock.ElapsedMilliseconds - _lastEventMs < _quietMs)
          return false;
        _lastEventMs = -1;
        return true;
      }
    }
  }
}
