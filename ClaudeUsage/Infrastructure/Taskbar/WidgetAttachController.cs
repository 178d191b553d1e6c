/*
 * Keeps the strip attached to a taskbar window. Enable attaches at once, and after a failure a 2 s
 * retry timer keeps trying until it succeeds or Disable is called. While attached, a 200 ms layout
 * timer checks that both windows still exist and that the same taskbar is located; otherwise it
 * reattaches, and it re-lays out only when the snapshot or a pending placement changed. Taskbar
 * recreation and debounced display changes also lead to Reattach, which detaches and then attaches
 * afresh. Timers, locating and window checks all come through injected interfaces.
 */
using Microsoft.Extensions.Logging;

namespace ClaudeUsage.Infrastructure.Taskbar;

internal sealed class WidgetAttachController : IDisposable
{
    /// <summary>
    /// These are the layout check rate while attached, the retry rate while detached, and the quiet
    /// period after the last display change before reattaching.
    /// </summary>
    public static readonly TimeSpan LayoutInterval = TimeSpan.FromMilliseconds(200);
    public static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan DisplayChangeDelay = TimeSpan.FromMilliseconds(500);

    private readonly IWidgetAttacher _attacher;
    private readonly ITaskbarLocator _locator;
    private readonly Func<string?> _chosenTaskbar;
    private readonly IWindowProbe _probe;
    private readonly ITickTimer _layoutTimer;
    private readonly ITickTimer _retryTimer;
    private readonly ITickTimer _displayTimer;
    private readonly ILogger _logger;
    /// <summary>
    /// Counts failures since the last success or Disable; only the first failure logs a warning,
    /// and the count is logged on success.
    /// </summary>
    private int _failedAttempts;

    public WidgetAttachController(
        IWidgetAttacher attacher,
        ITaskbarLocator locator,
        Func<string?> chosenTaskbar,
        IWindowProbe probe,
        ITickTimer layoutTimer,
        ITickTimer retryTimer,
        ITickTimer displayTimer,
        ILogger logger)
    {
        _attacher = attacher;
        _locator = locator;
        _chosenTaskbar = chosenTaskbar;
        _probe = probe;
        _layoutTimer = layoutTimer;
        _retryTimer = retryTimer;
        _displayTimer = displayTimer;
        _logger = logger;
        _layoutTimer.Interval = LayoutInterval;
        _retryTimer.Interval = RetryInterval;
        _displayTimer.Interval = DisplayChangeDelay;
        _layoutTimer.Tick += (_, _) => Relayout();
        _retryTimer.Tick += (_, _) => OnRetryTick();
        _displayTimer.Tick += (_, _) => OnDisplayTick();
    }

    /// <summary>Whether the user has switched the taskbar widget on.</summary>
    public bool IsEnabled { get; private set; }

    /// <summary>The current attachment; null while switched off or failing to attach.</summary>
    public WidgetAttachment? Current { get; private set; }

    /// <summary>Switches the widget on: attaches at once; on failure the timed retry takes over.</summary>
    public void Enable()
    {
        IsEnabled = true;
        if (Current is not null || _retryTimer.IsEnabled)
        {
            // Already attached, or the retry timer is running: its next tick is enough.
            return;
        }
        TryAttach();
    }

    /// <summary>
    /// Switches the widget off: stops the retry and display-change timers and detaches the current
    /// attachment, layout timer included.
    /// </summary>
    public void Disable()
    {
        IsEnabled = false;
        _retryTimer.Stop();
        _displayTimer.Stop();
        // Resetting the count lets the first failure after the next Enable log a warning again.
        _failedAttempts = 0;
        DetachCurrent();
    }

    /// <summary>Detaches, then finds the parent and attaches again (taskbar switch, Explorer restart).</summary>
    public void Reattach()
    {
        // Does nothing while disabled, so a late event cannot bring back an attachment after
        // Disable.
        if (!IsEnabled) return;
        DetachCurrent();
        TryAttach();
    }

    /// <summary>`TaskbarCreated` (Explorer rebuilt the taskbar): attaches again.</summary>
    public void OnTaskbarCreated()
    {
        if (!IsEnabled) return;
        _logger.LogInformation("TaskbarCreated received, attaching the widget again");
        Reattach();
    }

    /// <summary>Display change: attaches again after a debounce delay; ignored while switched off.</summary>
    public void OnDisplaySettingsChanged()
    {
        if (!IsEnabled) return;
        // Restarting the timer debounces changes: two changes 100 ms apart push the reattach back
        // until 500 ms pass with no further change.
        _displayTimer.Stop();
        _displayTimer.Start();
    }

    /// <summary>
    /// The short timer: checks that the parent window still exists and that the taskbar is the same
    /// one; only then measures and lays out again.
    /// </summary>
    public void Relayout()
    {
        var attachment = Current;
        if (attachment is null) return;

        var parent = attachment.Parent;
        // If either window is gone, the attachment is stale and must be rebuilt.
        if (!_probe.IsWindow(attachment.WidgetHandle) || !_probe.IsWindow(parent))
        {
            _logger.LogInformation(
                "Widget window or taskbar {Taskbar} is gone, attaching the widget again", parent);
            Reattach();
            return;
        }

        var snapshot = _locator.Locate(_chosenTaskbar());
        if (snapshot is null) return; // nothing read this tick: wait for the next, leave the window

        if (snapshot.Handle != parent)
        {
            _logger.LogInformation(
                "Taskbar changed from {Old} to {New}, attaching the widget again", parent, snapshot.Handle);
            Reattach();
            return;
        }

        if (snapshot == attachment.Layout.Snapshot && !attachment.Host.NeedsPlacement)
        {
            return; // same taskbar and no pending placement: no need to lay out every 200 ms
        }

        attachment.Layout.Refresh(snapshot);
    }

    public void Dispose() => Disable();

    private void OnRetryTick()
    {
        if (!IsEnabled)
        {
            // The retry timer stops itself if the widget was disabled between ticks.
            _retryTimer.Stop();
            return;
        }
        TryAttach();
    }

    private void OnDisplayTick()
    {
        // Stopping first makes this timer a one-shot delay.
        _displayTimer.Stop();
        if (!IsEnabled) return;
        _logger.LogInformation("Display settings changed, attaching the widget again");
        Reattach();
    }

    private void TryAttach()
    {
        var chosen = _chosenTaskbar();
        var snapshot = _locator.Locate(chosen);

        WidgetAttachment? attachment;
        Exception? attachError = null;
        try
        {
            // With the primary taskbar chosen, the default, snapshot is the primary one and is not
            // measured twice.
            var main = chosen is null ? snapshot : _locator.Locate(null);
            // The snapshot may be null when no taskbar was located; it is passed to Attach as is,
            // and a null result counts as a failure.
            attachment = _attacher.Attach(snapshot, main);
        }
        catch (Exception ex)
        {
            attachError = ex;
            attachment = null;
            // Detach after an exception clears whatever the attacher set up part-way before the
            // next retry.
            _attacher.Detach();
        }

        if (attachment is null)
        {
            OnAttachFailed(snapshot, attachError);
            return;
        }

        // On success the retry timer stops and the layout timer takes over.
        Current = attachment;
        _retryTimer.Stop();
        _layoutTimer.Start();
        LogAttached(attachment, _failedAttempts);
        // The reset comes after logging, so the message reports how many attempts failed before
        // this one.
        _failedAttempts = 0;
    }

    /// <summary>
    /// Attaching failed (switching on, changing taskbar, reconnecting): retries every 2 s until it
    /// attaches or the widget is switched off.
    /// </summary>
    private void OnAttachFailed(TaskbarSnapshot? snapshot, Exception? error)
    {
        _failedAttempts++;
        if (_failedAttempts == 1)
        {
            // The details are logged once; the retries every 2 s log at Debug, so repeated warnings
            // do not flood the log.
            _logger.LogWarning(
                error, "Widget attach failed (taskbar {Taskbar}, composited {Composited}), retrying every {Seconds} s",
                snapshot?.Handle ?? IntPtr.Zero, snapshot?.IsComposited, RetryInterval.TotalSeconds);
        }
        else
        {
            _logger.LogDebug(error, "Widget attach failed again, attempt {Attempt}", _failedAttempts);
        }
        // Each failure starts the retry timer, whose tick calls TryAttach again.
        _retryTimer.Start();
    }

    /// <summary>Logs the parent's class and handle and the failed attempts before it.</summary>
    private void LogAttached(WidgetAttachment attachment, int failedAttempts) =>
        _logger.LogInformation(
            "Widget attached as a child of {ParentClass} {Parent} after {Failed} failed attempts",
            _probe.ClassName(attachment.Parent), attachment.Parent, failedAttempts);

    private void DetachCurrent()
    {
        // Stopped even when nothing is attached, so no layout tick runs after detaching.
        _layoutTimer.Stop();
        var attachment = Current;
        if (attachment is null) return;

        // Cleared before detaching, so a layout tick or display change during the teardown never
        // sees a half-detached attachment.
        Current = null;
        _attacher.Detach();
    }
}
