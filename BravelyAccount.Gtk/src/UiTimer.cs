/*
 * Start arms the timer with Interval as both the first delay and the period. Construction and Stop
 * leave it disarmed with infinite spans. A tick already passed to Post can still run after Stop.
 */
namespace BravelyAccountGtk;

// Repeating UI-thread timer backed by System.Threading.Timer. Tick events are
// marshalled to the UI thread via UiDispatcher.Post.
public sealed class UiTimer : IDisposable
{
    private readonly System.Threading.Timer _timer;
    private          bool                   _running;
    private          TimeSpan               _interval = TimeSpan.FromMilliseconds(500);

    public UiTimer()
    {
        // Both spans are infinite, so the timer does not fire until Start.
        _timer = new System.Threading.Timer(
            _ => UiDispatcher.Post(() => Tick?.Invoke()),
            null,
            System.Threading.Timeout.InfiniteTimeSpan,
            System.Threading.Timeout.InfiniteTimeSpan);
    }

    public event Action? Tick;

    public TimeSpan Interval
    {
        get => _interval;
        set
        {
            _interval = value;
            // While stopped, the new value is only stored, and the next Start uses it.
            if (_running)
                _timer.Change(value, value);
        }
    }

    public void Start()
    {
        _running = true;
        _timer.Change(_interval, _interval);
    }

    public void Stop()
    {
        _running = false;
        _timer.Change(
            System.Threading.Timeout.InfiniteTimeSpan,
            System.Threading.Timeout.InfiniteTimeSpan);
    }

    public void Dispose()
    {
        _running = false;
        _timer.Dispose();
    }
}
