/*
 * Wires the widget attacher, the attach controller and the user settings together, and routes user
 * actions and system events to them. The controller reads the stored taskbar choice through a
 * delegate, so each attach sees the current setting. Start subscribes to display changes and the
 * TaskbarCreated listener, then enables the controller only if the widget is switched on. Each
 * setter stores its value first, then applies it to the open window or triggers a reattach.
 * Dispose unsubscribes at once and queues the controller and listener teardown on the dispatcher.
 */
using System.Windows.Threading;
using ClaudeUsage.Infrastructure.Claude;
using ClaudeUsage.Infrastructure.Settings;
using ClaudeUsage.Infrastructure.Theme;
using ClaudeUsage.Infrastructure.Tray;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace ClaudeUsage.Infrastructure.Taskbar;

/// <summary>
/// App-scoped façade for the taskbar widget: attaches it to the chosen taskbar, attaches again
/// after display changes and Explorer restarts, and persists the widget settings.
/// </summary>
public sealed class TaskbarWidgetService : IDisposable
{
    private readonly UserSettingsService _settings;
    private readonly ILogger<TaskbarWidgetService> _logger;
    private readonly Dispatcher _dispatcher;
    private readonly WidgetWindowAttacher _attacher;
    private readonly WidgetAttachController _controller;

    public event EventHandler? OpenMainWindowRequested;
    public event EventHandler? OpenSettingsRequested;
    private TaskbarCreatedListener? _taskbarCreated;
    private readonly TaskbarLocator _locator = new TaskbarLocator();

    public TaskbarWidgetService(
        UsagePollingService polling,
        UserSettingsService settings,
        TrayService tray,
        WindowsTheme windowsTheme,
        ILogger<TaskbarWidgetService> logger)
    {
        _settings = settings;
        _logger = logger;
        // Read from Application.Current at construction, so an application must exist by then.
        // Display events and teardown are marshalled through this dispatcher.
        _dispatcher = System.Windows.Application.Current.Dispatcher;
        _attacher = new WidgetWindowAttacher(polling, settings, tray, windowsTheme, _dispatcher, logger);
        // The lambda reads WidgetTaskbar each time it is called rather than capturing one value.
        _controller = new WidgetAttachController(
            _attacher,
            _locator,
            () => _settings.WidgetTaskbar,
            new Win32WindowProbe(),
            new DispatcherTickTimer(_dispatcher),
            new DispatcherTickTimer(_dispatcher),
            new DispatcherTickTimer(_dispatcher),
            logger);

        _attacher.OpenMainWindowRequested += (_, _) => OpenMainWindowRequested?.Invoke(this, EventArgs.Empty);
        _attacher.OpenSettingsRequested += (_, _) => OpenSettingsRequested?.Invoke(this, EventArgs.Empty);
        // A DPI change of the parent window only triggers a relayout, not a full reattach.
        _attacher.ParentDpiChanged += (_, _) => _controller.Relayout();
    }

    public void Start()
    {
        _logger.LogInformation("TaskbarWidgetService.Start: ShowTaskbarWidget={Enabled}", _settings.ShowTaskbarWidget);
        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        // The HwndSource is created on the calling thread, whose message loop then delivers the
        // broadcast.
        _taskbarCreated = new TaskbarCreatedListener(_logger);
        _taskbarCreated.Received += (_, _) => _controller.OnTaskbarCreated();
        // The listener and the display subscription exist even while the widget is off, so
        // SetEnabled(true) later needs no further setup.
        if (_settings.ShowTaskbarWidget)
            _controller.Enable();
    }

    public void SetLocked(bool locked)
    {
        _settings.WidgetLocked = locked;
        // With no widget window, only the stored setting changes.
        _attacher.Window?.SetMode(locked ? WidgetInteraction.Locked : WidgetInteraction.Move);
    }

    public void SetEnabled(bool enabled)
    {
        _logger.LogInformation("TaskbarWidgetService.SetEnabled: {Enabled}", enabled);
        _settings.ShowTaskbarWidget = enabled;
        if (enabled)
            _controller.Enable();
        else
            _controller.Disable();
    }

    /// <summary>The taskbars usable right now, for the picker. The first entry is always primary.</summary>
    public IReadOnlyList<TaskbarChoice> AvailableTaskbars() =>
        TaskbarChoices.Build(_locator.FindTaskbars(), _settings.WidgetTaskbar);

    /// <summary><paramref name="monitorDeviceName"/> is null for the primary taskbar.</summary>
    public void SetTaskbar(string? monitorDeviceName)
    {
        _logger.LogInformation("TaskbarWidgetService.SetTaskbar: {Monitor}", monitorDeviceName ?? "primary");
        _settings.WidgetTaskbar = monitorDeviceName;
        // An unconnected choice still attaches, falling back to the primary taskbar through
        // TaskbarSelection.
        _controller.Reattach();
    }

    public void ResetWidgetPosition()
    {
        _attacher.ResetPosition();
        // With nothing attached, only the attacher's reset runs.
        if (_controller.Current == null)
            return;
        _controller.Reattach();
    }

    /// <summary>Persists the mode and repaints the open widget; the next attach builds its segments with it.</summary>
    public void SetMarkerColorMode(WidgetMarkerColorMode value)
    {
        _settings.MarkerColorMode = value;
        if (_attacher.Window is TaskbarWidgetWindow window)
            window.Dispatcher.Invoke(window.RefreshBars);
    }

    public void SetShowTimeBar(bool value)
    {
        _settings.ShowWidgetTimeBar = value;
        if (_attacher.Window is TaskbarWidgetWindow window)
            window.Dispatcher.Invoke(window.RefreshBars);
    }

    public void SetWidgetTimeBarColor(string color)
    {
        _settings.WidgetTimeBarColor = color;
        if (_attacher.Window is TaskbarWidgetWindow window)
            window.Dispatcher.Invoke(window.RefreshBars);
    }

    private void OnDisplaySettingsChanged(object? sender, EventArgs e)
    {
        // Must go to the UI thread, the attach controller owns timers there.
        _dispatcher.InvokeAsync(_controller.OnDisplaySettingsChanged);
    }

    public void Dispose()
    {
        // Tear down on the UI thread; the controller owns timers and the toolwindow HWND.
        SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        // Teardown is queued, so Dispose returns before the controller and listener are gone.
        // Unsubscribing first means later display changes queue no new work.
        _dispatcher.InvokeAsync(() =>
        {
            _controller.Dispose();
            _taskbarCreated?.Dispose();
            _taskbarCreated = null;
        });
    }
}
