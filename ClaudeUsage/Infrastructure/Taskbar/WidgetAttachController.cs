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

    /// <summary>用户是否打开了"显示任务栏浮窗"。</summary>
    public bool IsEnabled { get; private set; }

    /// <summary>当前挂着的那次附着；没挂着（没开或挂不上）时为空。</summary>
    public WidgetAttachment? Current { get; private set; }

    /// <summary>打开小组件：立刻尝试挂；挂不上就走统一的计时重试。</summary>
    public void Enable()
    {
        IsEnabled = true;
        if (Current is not null || _retryTimer.IsEnabled)
        {
            // 已经挂着，或者重试计时器正在跑：等它的下一拍就够了。
            return;
        }
        TryAttach();
    }

    /// <summary>关闭小组件：停掉重试/显示变化计时器，拆掉当前附着（连同布局计时器）。</summary>
    public void Disable()
    {
        IsEnabled = false;
        _retryTimer.Stop();
        _displayTimer.Stop();
        // Resetting the count lets the first failure after the next Enable log a warning again.
        _failedAttempts = 0;
        DetachCurrent();
    }

    /// <summary>先拆再重新找父窗口挂上去（切换任务栏/重启 Explorer）。</summary>
    public void Reattach()
    {
        // Does nothing while disabled, so a late event cannot bring back an attachment after
        // Disable.
        if (!IsEnabled) return;
        DetachCurrent();
        TryAttach();
    }

    /// <summary>`TaskbarCreated`（Explorer 重建了任务栏）：重新挂一遍。</summary>
    public void OnTaskbarCreated()
    {
        if (!IsEnabled) return;
        _logger.LogInformation("TaskbarCreated received, attaching the widget again");
        Reattach();
    }

    /// <summary>显示器变化：防抖延迟后重新挂一遍；没开小组件时忽略。</summary>
    public void OnDisplaySettingsChanged()
    {
        if (!IsEnabled) return;
        // Restarting the timer debounces changes: two changes 100 ms apart push the reattach back
        // until 500 ms pass with no further change.
        _displayTimer.Stop();
        _displayTimer.Start();
    }

    /// <summary>短计时器：看当前挂着的父窗口还在不在、当前任务栏是不是同一个；是才量尺寸重排。</summary>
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
        if (snapshot is null) return; // 这一拍读不到就等下一拍，不去动挂着的窗口

        if (snapshot.Handle != parent)
        {
            _logger.LogInformation(
                "Taskbar changed from {Old} to {New}, attaching the widget again", parent, snapshot.Handle);
            Reattach();
            return;
        }

        if (snapshot == attachment.Layout.Snapshot && !attachment.Host.NeedsPlacement)
        {
            return; // 任务栏没变、也没有待定的摆放：不必每 200ms 重排一遍。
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
            // 选中主任务栏那种默认情况，主任务栏就是 snapshot，这里就不量第二遍。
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

    /// <summary>挂不上(打开 / 切任务栏 / 重连当口)：每 2 秒重试，直到上了或者关掉小组件。</summary>
    private void OnAttachFailed(TaskbarSnapshot? snapshot, Exception? error)
    {
        _failedAttempts++;
        if (_failedAttempts == 1)
        {
            // 失败明细只记一次：之后每 2 秒的重试只记调试级，免得日志被重复的警告淹没。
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

    /// <summary>记下挂上的父窗口类名、句柄和之前失败的次数。</summary>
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

        // 置空放在拆之前：释放途中如果再被触发（布局计时器/显示变化）也看不到一份"还挂着但说不清状态"的挂件。
        Current = null;
        _attacher.Detach();
    }
}
