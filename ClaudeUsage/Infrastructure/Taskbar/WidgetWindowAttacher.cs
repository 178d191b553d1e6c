/*
 * Owns one widget window at a time and its taskbar embedding. Attach first tears down any earlier
 * window and converts legacy settings from the primary taskbar. It then creates the window, wires
 * hover, click and lock events, embeds it, and files the single legacy offset into the per-width
 * map. Next it builds a WidgetChildLayout that reads offsets from that map and places it, then
 * shows the latest usage and subscribes to updates. Finished drags reach OnChildPlacementChanged,
 * which stores them under the current taskbar width. Detach undoes these steps.
 */
using ClaudeUsage.Infrastructure.Claude;
using ClaudeUsage.Infrastructure.Settings;
using ClaudeUsage.Infrastructure.Tray;
using ClaudeUsage.Infrastructure.Theme;
using ClaudeUsage.Usage;
using Microsoft.Extensions.Logging;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace ClaudeUsage.Infrastructure.Taskbar;

/// <summary>
/// Creates the taskbar widget window and embeds it into the taskbar as a child: hooks up the
/// `WidgetChildLayout`, the tray popups, the settings and the usage updates.
/// </summary>
internal sealed class WidgetWindowAttacher : IWidgetAttacher
{
    private readonly UsagePollingService _polling;
    private readonly UserSettingsService _settings;
    private readonly TrayService _tray;
    private readonly WindowsTheme _windowsTheme;
    private readonly Dispatcher _dispatcher;
    private readonly ILogger _logger;

    private TaskbarWidgetWindow? _window;
    /// <summary>
    /// Set by the Closed handler so Detach does not close a window that has already closed.
    /// </summary>
    private bool _windowClosed;
    private ITaskbarHost? _childHost;
    private WidgetChildLayout? _childLayout;
    private DispatcherTimer? _showTimer;
    /// <summary>
    /// Screen point captured on mouse enter and used when the hover timer fires.
    /// </summary>
    private System.Windows.Point _pendingShowPoint;

    public WidgetWindowAttacher(
        UsagePollingService polling,
        UserSettingsService settings,
        TrayService tray,
        WindowsTheme windowsTheme,
        Dispatcher dispatcher,
        ILogger logger)
    {
        _polling = polling;
        _settings = settings;
        _tray = tray;
        _windowsTheme = windowsTheme;
        _dispatcher = dispatcher;
        _logger = logger;
    }

    public event EventHandler? OpenMainWindowRequested;

    public event EventHandler? OpenSettingsRequested;

    /// <summary>Raised when the taskbar's DPI changes, so the widget can be placed again.</summary>
    public event EventHandler? ParentDpiChanged;

    public TaskbarWidgetWindow? Window => _window;

    public void ResetPosition() => _settings.ResetWidgetOffsets();

    /// <summary>
    /// Creates the widget window and embeds it into the taskbar of `snapshot`. `primary`, when
    /// given, is used for the one-time migration of legacy widget settings.
    /// </summary>
    public WidgetAttachment? Attach(TaskbarSnapshot? snapshot, TaskbarSnapshot? primary)
    {
        // Tearing down first removes the old polling subscription and timer, so attaching twice
        // leaves no second OnLatestChanged handler.
        if (_window is not null) Detach();

        // Runs before the settings are read below, so the widget starts from the converted width
        // and offset.
        if (primary is not null) MigrateSettings(primary);

        _logger.LogDebug("Attach: creating TaskbarWidgetWindow");
        _window = new TaskbarWidgetWindow(_settings, _windowsTheme);
        _windowClosed = false;
        var window = _window;

        window.Closed += (_, _) =>
        {
            // The identity check keeps a replaced, older window that closes later from marking the
            // current one closed.
            if (ReferenceEquals(window, _window)) _windowClosed = true;
        };
        window.OpenRequested     += (_, _) => OpenMainWindowRequested?.Invoke(this, EventArgs.Empty);
        window.SettingsRequested += (_, _) => OpenSettingsRequested?.Invoke(this, EventArgs.Empty);
        window.StartSessionRequested += (_, _) => ClaudeSessionLauncher.Start();
        window.LockStateChanged += (_, locked) => _settings.WidgetLocked = locked;

        // The popup opens after a short hover delay, anchored at the widget's center.
        _showTimer = new DispatcherTimer(DispatcherPriority.Normal, _dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(150)
        };
        _showTimer.Tick += (_, _) =>
        {
            _showTimer.Stop();
            _tray.ShowPopup(_pendingShowPoint);
        };

        window.MouseEnter += (_, _) =>
        {
            _tray.CancelHide();
            // The anchor is fixed when the cursor enters and is used unchanged when the timer
            // fires.
            _pendingShowPoint = window.PointToScreen(new System.Windows.Point(window.ActualWidth / 2d, window.ActualHeight / 2d));
            _showTimer?.Start();
        };

        window.MouseLeave += (_, _) =>
        {
            // Leaving within 150 ms stops the pending show, so passing quickly over the widget
            // opens no popup.
            _showTimer?.Stop();
            _tray.HidePopup();
        };

        window.MouseDoubleClick += (_, _) => OpenMainWindowRequested?.Invoke(this, EventArgs.Empty);

        var helper = new WindowInteropHelper(window);
        // Creates the native handle without showing the window; the embedder needs it, and the
        // returned attachment carries it.
        helper.EnsureHandle();
        _logger.LogDebug("Attach: HWND after EnsureHandle = {Hwnd}", helper.Handle);

        if (snapshot is null)
        {
            // Without a snapshot the new window is closed again, although the legacy conversion
            // above has already run.
            Detach();
            return null;
        }

        var scale = snapshot.Scale;
        // The stored DIP width is clamped in pixels at this taskbar's scale and then converted
        // back. Example at scale 1.5: 100 DIP is 150 px, which is raised to 180 px, so the layout
        // gets 120 DIP.
        var width = Math.Clamp(
            (int)Math.Round(_settings.WidgetWidth * scale, MidpointRounding.AwayFromZero),
            WidgetPlacement.MinWidthPixels, WidgetPlacement.MaxWidthPixels);

        _childHost = TaskbarEmbedder.Attach(window, snapshot, _logger);
        if (_childHost is null)
        {
            Detach();
            return null;
        }

        window.SetMode(_settings.WidgetLocked ? WidgetInteraction.Locked : WidgetInteraction.Move);

        // Has to run before the layout is built, because the layout's constructor already reads
        // the offset map for this taskbar width.
        MigrateOffset(snapshot);

        // The lookup reads _settings.WidgetOffsets each time it runs, so later taskbar width
        // changes see offsets stored after attaching.
        _childLayout = new WidgetChildLayout(
            _childHost, snapshot,
            taskbarWidth => WidgetOffsetMap.For(_settings.WidgetOffsets, taskbarWidth),
            width / scale);
        _childLayout.Place();

        window.UseChildLayout(_childLayout);
        window.ChildPlacementChanged += OnChildPlacementChanged;
        window.ParentDpiChanged   += OnParentDpiChanged;

        _logger.LogDebug("Attach: child placed at {Rect} on {Taskbar}", _childLayout.Rect, snapshot.Handle);

        // Show the current data right away instead of waiting for the next poll.
        ApplyLatest(_polling.Latest);
        _polling.LatestChanged += OnLatestChanged;

        return new WidgetAttachment(helper.Handle, _childHost, _childLayout);
    }

    public void Detach()
    {
        // Returns at once when nothing is attached, so repeated calls do nothing.
        if (_window is null) return;

        _logger.LogDebug("Detach: closing widget window");

        // Placement and DPI handlers are attached only after successful embedding, so they are
        // removed only when a layout exists.
        if (_childLayout is not null)
        {
            _window.UseChildLayout(null);
            _window.ChildPlacementChanged -= OnChildPlacementChanged;
            _window.ParentDpiChanged      -= OnParentDpiChanged;
            _childLayout = null;
        }

        _childHost?.Detach();
        _childHost = null;

        _showTimer?.Stop();
        _showTimer = null;

        _polling.LatestChanged -= OnLatestChanged;
        // A window that closed by itself is not closed again, and _window is cleared either way.
        if (!_windowClosed) _window.Close();
        _window = null;
    }

    private void OnChildPlacementChanged(object? sender, EventArgs e)
    {
        // Runs once for each finished drag; without a layout there is nothing to store.
        if (_childLayout is null) return;
        // The offset is stored under the current taskbar width.
        _settings.StoreWidgetPlacement(_childLayout.TaskbarWidth, _childLayout.OffsetDip, _childLayout.WidthDip);
    }

    private void MigrateOffset(TaskbarSnapshot snapshot)
    {
        // The legacy single offset is filed under the width of the taskbar that just connected.
        var taskbarWidth = snapshot.ClientRect.Width;
        var migrated = WidgetOffsetMap.Migrate(_settings.WidgetOffsets, _settings.LegacyWidgetOffset, taskbarWidth);
        // Null means there is nothing to file, so the settings stay untouched.
        if (migrated is null) return;

        _logger.LogInformation(
            "Widget offset {Offset} DIP filed under taskbar width {Width} px", _settings.LegacyWidgetOffset, taskbarWidth);
        _settings.CompleteWidgetOffsetMigration(migrated);
    }

    private void MigrateSettings(TaskbarSnapshot primary)
    {
        // The legacy offset, or 4 DIP when there is none, is the starting offset; a WidgetLeft
        // that is present replaces it.
        var result = WidgetSettingsMigration.Migrate(
            _settings.WidgetLeft, _settings.LegacyWidgetWidth,
            _settings.LegacyWidgetOffset ?? WidgetOffsetMap.DefaultOffsetDip, _settings.WidgetWidth, primary);
        if (!result.Changed) return;

        _logger.LogInformation(
            "Widget settings converted: left {Left} and width {LegacyWidth} px " +
            "to offset {Offset} and width {Width} DIP",
            _settings.WidgetLeft, _settings.LegacyWidgetWidth, result.OffsetDip, result.WidthDip);
        _settings.CompleteWidgetMigration(result.OffsetDip, result.WidthDip);
    }

    private void OnParentDpiChanged(object? sender, EventArgs e)
    {
        _logger.LogInformation("Taskbar DPI changed, placing the widget again");
        ParentDpiChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ApplyLatest(UsageSummary summary)
    {
        // A queued update can run after Detach, when no window is left.
        if (_window is null) return;

        var view = UsageDisplay.Build(summary);
        switch (view.Mode)
        {
            case UsageDisplayMode.WaitingForData:
                _window.ShowStatus("Warte auf Daten…", canStartSession: false);
                break;
            case UsageDisplayMode.NoSession:
                _window.ShowStatus("Keine Session", canStartSession: true);
                break;
            case UsageDisplayMode.Data:
                // The first two rows fill the widget, and a missing row is passed as its default
                // value.
                _window.SetData(view.WidgetRows.ElementAtOrDefault(0), view.WidgetRows.ElementAtOrDefault(1));
                break;
        }
    }

    private void OnLatestChanged(object? sender, EventArgs e)
    {
        // Latest is read on the raising thread, and the update is queued to the dispatcher that
        // owns the window without waiting for it.
        var summary = _polling.Latest;
        _dispatcher.InvokeAsync(() => ApplyLatest(summary));
    }
}
