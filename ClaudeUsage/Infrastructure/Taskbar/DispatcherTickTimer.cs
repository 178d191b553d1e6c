/*
 * The ITickTimer that the widget's attach controller runs on in the app.
 */
using System.Windows.Threading;

namespace ClaudeUsage.Infrastructure.Taskbar;

/// <summary>A repeating timer on a dispatcher, so its ticks run on that dispatcher's thread.</summary>
internal sealed class DispatcherTickTimer(Dispatcher dispatcher) : ITickTimer
{
    private readonly DispatcherTimer _timer = new(DispatcherPriority.Normal, dispatcher);

    public TimeSpan Interval { get => _timer.Interval; set => _timer.Interval = value; }

    public bool IsEnabled => _timer.IsEnabled;

    public event EventHandler? Tick
    {
        add => _timer.Tick += value;
        remove => _timer.Tick -= value;
    }

    public void Start() => _timer.Start();

    public void Stop() => _timer.Stop();
}
