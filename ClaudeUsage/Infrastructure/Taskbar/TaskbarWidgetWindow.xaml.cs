/*
 * Code-behind for the taskbar strip. Callers push two usage rows through SetData or a message
 * through ShowStatus. Each row is drawn as a filled track with an optional overflow segment, an
 * elapsed-time overlay and a projection marker. Drawing is recomputed from cached percentages and
 * buckets whenever a track resizes or RefreshBars is called, so settings changes show only after
 * one of those. Menu clicks and left clicks become events for the owner, move and resize dragging
 * is handed to a drag helper, and a window hook reports parent DPI changes.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using ClaudeUsage.Infrastructure.Settings;
using ClaudeUsage.Infrastructure.Taskbar.Native;
using ClaudeUsage.Infrastructure.Claude;
using ClaudeUsage.Infrastructure.Theme;
using ClaudeUsage.Usage;

namespace ClaudeUsage.Infrastructure.Taskbar;

public partial class TaskbarWidgetWindow : Window
{
    private enum WidgetDisplayState
    {
        Normal,
        StatusOnly,
        ClickToStart,
    }

    /// <summary>
    /// Windows message a child window receives after its parent's DPI has changed; WndProc turns it
    /// into ParentDpiChanged.
    /// </summary>
    private const int WmDpiChangedAfterParent = 0x02E3;

    private readonly UserSettingsService _settings;
    private readonly WindowsTheme _windowsTheme;

    /// <summary>
    /// Fill colours: normal below 70 %, warning from 70 %, and critical from 90 %; critical is also
    /// used for the overflow segment in utilization drawing.
    /// </summary>
    private static readonly SolidColorBrush BrushFillNormal = Frozen(0x4F, 0xA8, 0xD8);
    private static readonly SolidColorBrush BrushFillWarn   = Frozen(0xD2, 0x78, 0x00);
    private static readonly SolidColorBrush BrushFillCrit   = Frozen(0xC4, 0x30, 0x30);

    /// <summary>
    /// Marker colours, chosen by MarkerBrush from either the projected utilization or the
    /// exhaustion fraction.
    /// </summary>
    private static readonly SolidColorBrush BrushMarkGreen  = Frozen(0x50, 0xC8, 0x50);
    private static readonly SolidColorBrush BrushMarkYellow = Frozen(0xFF, 0xE8, 0x14);
    private static readonly SolidColorBrush BrushMarkAmber  = Frozen(0xE6, 0xA5, 0x00);
    private static readonly SolidColorBrush BrushMarkRed    = Frozen(0xD2, 0x32, 0x32);

    private static readonly SolidColorBrush BrushTextDark  = Frozen(0x14, 0x14, 0x14);
    private static readonly SolidColorBrush BrushTextLight = Frozen(0xFF, 0xFF, 0xFF);

    /// <summary>
    /// Per-row state cached by SetData so that ApplyBars can redraw on resize without new data;
    /// percentages stay within 0–100 and markers are NaN when there is no projection.
    /// </summary>
    private int _pctTop;
    private int _pctBottom;
    private double _markTop = double.NaN;
    private double _markBottom = double.NaN;
    private UsageBucket? _bucketTop;
    private UsageBucket? _bucketBottom;
    private WidgetInteraction _mode;
    private readonly WidgetDragHandler _drag;
    /// <summary>
    /// Starts as Normal, and ShowStatus and SetData switch it; it decides the cursor and whether a
    /// locked left click starts a session.
    /// </summary>
    private WidgetDisplayState _displayState;

    public TaskbarWidgetWindow(UserSettingsService settings, WindowsTheme windowsTheme)
    {
        _settings = settings;
        _windowsTheme = windowsTheme;

        InitializeComponent();

        // The helper's placement changes are re-raised to the owner as ChildPlacementChanged.
        _drag = new WidgetDragHandler(this);
        _drag.PlacementChanged += (_, _) => ChildPlacementChanged?.Invoke(this, EventArgs.Empty);

        ApplyTimeBarColorFromSettings();

        // Track widths are zero until the first layout, and ApplyBars skips a bar while its width
        // is zero; redrawing on SizeChanged draws the bars once real widths exist and keeps them
        // in proportion after a resize.
        Track5h.SizeChanged += (_, _) => ApplyBars();
        Track7d.SizeChanged += (_, _) => ApplyBars();

        // The window comes to the foreground before its context menu opens; otherwise the
        // previous foreground window may cover the menu.
        ContentGrid.ContextMenuOpening += (_, _) =>
            TaskbarNative.SetForegroundWindow(new WindowInteropHelper(this).Handle);

        UpdateLabelForeground();
        _windowsTheme.Changed += OnWindowsThemeChanged;
    }

    internal void UseChildLayout(WidgetChildLayout layout) => _drag.Layout = layout;

    protected override void OnClosed(EventArgs e)
    {
        // Unsubscribing keeps the theme service from calling into the closed window.
        _windowsTheme.Changed -= OnWindowsThemeChanged;
        base.OnClosed(e);
    }

    /// <summary>
    /// The update is queued onto the window's dispatcher because it sets properties on UI elements.
    /// </summary>
    private void OnWindowsThemeChanged(object? sender, WindowsThemeState state) =>
        Dispatcher.InvokeAsync(UpdateLabelForeground);

    private void UpdateLabelForeground()
    {
        // One brush is used for every text element, picked by whether the system uses a light
        // theme.
        var brush = ThemeResolver.TaskbarText(_windowsTheme.Current.SystemUsesLightTheme);
        Label5h.Foreground = brush;
        Label7d.Foreground = brush;
        Info5h.Foreground = brush;
        Info7d.Foreground = brush;
        StatusText.Foreground = brush;
        PctLabel5h.Foreground = brush;
        PctLabel7d.Foreground = brush;
    }

    /// <summary>Shows a status text in place of the bars.</summary>
    public void ShowStatus(string message, bool canStartSession = false)
    {
        // canStartSession selects ClickToStart, which shows a hand cursor and lets a left click in
        // locked mode raise StartSessionRequested.
        _displayState = canStartSession ? WidgetDisplayState.ClickToStart : WidgetDisplayState.StatusOnly;
        BarsGrid.Visibility = Visibility.Collapsed;
        StatusText.Text = message;
        StatusText.Visibility = Visibility.Visible;
        UpdateCursor();
    }

    public void SetData(WidgetRow? top, WidgetRow? bottom)
    {
        _displayState = WidgetDisplayState.Normal;
        BarsGrid.Visibility = Visibility.Visible;
        StatusText.Visibility = Visibility.Collapsed;
        UpdateCursor();

        var topBucket = top?.Bucket;
        var bottomBucket = bottom?.Bucket;
        // The value is rounded and then clamped, so 99.6 and 130 both become 100. A missing row
        // gives 0 % and a NaN marker, so its bar is empty and has no marker.
        _pctTop = topBucket is null ? 0 : Math.Clamp((int)Math.Round(topBucket.Utilization), 0, 100);
        _pctBottom = bottomBucket is null ? 0 : Math.Clamp((int)Math.Round(bottomBucket.Utilization), 0, 100);
        _markTop = topBucket?.ExhaustionFraction ?? double.NaN;
        _markBottom = bottomBucket?.ExhaustionFraction ?? double.NaN;
        _bucketTop = topBucket;
        _bucketBottom = bottomBucket;

        Label5h.Text = top?.Label ?? string.Empty;
        Label7d.Text = bottom?.Label ?? string.Empty;
        PctLabel5h.Text = $"{_pctTop}%";
        PctLabel7d.Text = $"{_pctBottom}%";
        Info5h.Text = topBucket?.ResetInText ?? string.Empty;
        Info7d.Text = bottomBucket?.ResetInText ?? string.Empty;

        ApplyBars();
    }

    public event EventHandler? OpenRequested;
    public event EventHandler? SettingsRequested;
    public event EventHandler? StartSessionRequested;
    public event EventHandler<bool>? LockStateChanged;
    public event EventHandler? ChildPlacementChanged;
    public event EventHandler? ParentDpiChanged;

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        (PresentationSource.FromVisual(this) as HwndSource)?.AddHook(WndProc);
    }

    /// <summary>
    /// handled is left false, so every message, including this one, still goes on to WPF's own
    /// processing.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmDpiChangedAfterParent)
        {
            // The event is posted rather than raised inline, so subscribers run after the message
            // has been handled.
            Dispatcher.BeginInvoke(() => ParentDpiChanged?.Invoke(this, EventArgs.Empty));
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Keeps the window, the drag helper and the menu check marks in the same mode.
    /// </summary>
    public void SetMode(WidgetInteraction mode)
    {
        _mode = mode;
        _drag.Mode = mode;
        MoveMenuItem.IsChecked = _mode == WidgetInteraction.Move;
        ResizeMenuItem.IsChecked = _mode == WidgetInteraction.Resize;
        UpdateCursor();
    }

    private void UpdateCursor()
    {
        // The move and resize cursors take precedence; in any other mode a hand is shown only
        // while a click can start a session.
        ContentGrid.Cursor = _mode switch
        {
            WidgetInteraction.Move => System.Windows.Input.Cursors.SizeAll,
            WidgetInteraction.Resize => System.Windows.Input.Cursors.SizeWE,
            _ => _displayState == WidgetDisplayState.ClickToStart
                ? System.Windows.Input.Cursors.Hand
                : System.Windows.Input.Cursors.Arrow,
        };
    }

    private void OnMenuOpen(object sender, RoutedEventArgs e) => OpenRequested?.Invoke(this, EventArgs.Empty);

    private void OnMenuSettings(object sender, RoutedEventArgs e) => SettingsRequested?.Invoke(this, EventArgs.Empty);

    private void OnMenuMove(object sender, RoutedEventArgs e) => ToggleMode(WidgetInteraction.Move);

    private void OnMenuResize(object sender, RoutedEventArgs e) => ToggleMode(WidgetInteraction.Resize);

    private void ToggleMode(WidgetInteraction mode)
    {
        // Choosing the active mode again returns to Locked, and choosing the other mode switches
        // straight to it. For example, Move then Move gives Locked, while Move then Resize gives
        // Resize.
        SetMode(_mode == mode ? WidgetInteraction.Locked : mode);
        LockStateChanged?.Invoke(this, _mode == WidgetInteraction.Locked);
    }

    /// <summary>While locked, a click starts a session.</summary>
    private void OnLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Clicks are ignored while moving or resizing, so releasing a drag never starts a session.
        if (_mode == WidgetInteraction.Locked && _displayState == WidgetDisplayState.ClickToStart)
        {
            StartSessionRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    internal void RefreshBars() => ApplyBars();

    private void ApplyBars()
    {
        // Settings are read on every redraw, so changes to marker mode or time-bar visibility
        // appear at the next resize or RefreshBars.
        var mode = _settings.MarkerColorMode;
        var showTimeBar = _settings.ShowWidgetTimeBar;
        var w5 = Track5h.ActualWidth;
        var w7 = Track7d.ActualWidth;
        if (w5 > 0)
        {
            ApplyBar(Fill5h, FillOver5h, Marker5h, PctLabel5h, w5, _pctTop, _markTop, mode, _bucketTop, TimeBar5h, showTimeBar);
        }
        if (w7 > 0)
        {
            ApplyBar(Fill7d, FillOver7d, Marker7d, PctLabel7d, w7, _pctBottom, _markBottom, mode, _bucketBottom, TimeBar7d, showTimeBar);
        }
        // The time-bar colour is re-read here too, so a changed colour setting is applied on the
        // same refresh.
        ApplyTimeBarColorFromSettings();
    }

    private static void ApplyBar(Border fill, Border fillOver, Border marker, TextBlock pctLabel,
        double trackWidth, int pct, double exhaustionFraction, WidgetMarkerColorMode mode, UsageBucket? usageBucket,
        Border? timeBar = null, bool showTimeBar = true)
    {
        // For example, a 200 px track at 60 % gives a 120 px fill.
        var width = trackWidth * pct / 100;
        // Utilization drawing needs a projection; when the fraction is NaN the remaining-mode
        // drawing is used even if Utilization is selected.
        bool utilizationMode = mode == WidgetMarkerColorMode.Utilization && !double.IsNaN(exhaustionFraction);

        // time bar: an overlay starting on the left, width = elapsed fraction of the window.
        ApplyTimeBar(timeBar, trackWidth, usageBucket, showTimeBar);

        if (utilizationMode)
        {
            // Usage mode:
            //   projectedUtil = 100 / exhaustionFraction
            //   normalWidth   = min(trackWidth * pct / projectedUtil, width)
            //   overflowWidth = width - normalWidth  (only when projectedUtil > 100)
            var projectedUtil = 100.0 / exhaustionFraction;
            // Example with a 200 px track at 60 % and exhaustionFraction 0.8: projectedUtil is
            // 125, the normal part is min(96, 120) = 96 px and the overflow is 24 px. With a
            // fraction of 2, projectedUtil is 50, the normal part is min(240, 120) = 120 px and
            // there is no overflow.
            var normalWidth = Math.Min(trackWidth * pct / projectedUtil, width);
            var overflowWidth = projectedUtil > 100.0 ? width - normalWidth : 0.0;

            // Normal fill (fixed blue, non-semantic when utilization-capable)
            fill.Width = normalWidth;
            fill.Background = BrushFillNormal;

            // Red overflow segment beyond 100% marker
            if (overflowWidth > 0)
            {
                fillOver.Width = overflowWidth;
                // The margin starts the red segment where the normal part ends, so the two never
                // overlap.
                fillOver.Margin = new Thickness(normalWidth, 0, 0, 0);
                fillOver.Background = BrushFillCrit;
                fillOver.Visibility = Visibility.Visible;
            }
            else
            {
                fillOver.Visibility = Visibility.Collapsed;
            }

            // 100% marker: at x = min(projectedUtil / 100, 1) * trackWidth, on its last pixel
            var capped = Math.Min(projectedUtil / 100.0, 1.0);
            // Subtracting 1 puts the 2 px marker on the limit's last pixel, and Max(0, …) keeps it
            // inside the track. On a 200 px track, fraction 0.8 gives capped 1 and left 199;
            // fraction 2 gives capped 0.5 and left 99.
            var markerLeft = trackWidth * capped - 1;
            marker.Margin = new Thickness(Math.Max(0, markerLeft), 0, 0, 0);
            marker.Background = MarkerBrush(mode, projectedUtil, exhaustionFraction);
            marker.Visibility = Visibility.Visible;
        }
        else
        {
            // Remaining mode: strict blue <70 / amber >=70 / red >=90; no overflow segment.
            var semanticFill = pct >= 90 ? BrushFillCrit
                : pct >= 70 ? BrushFillWarn
                : BrushFillNormal;
            // For example, 75 % gets the warning fill and anything from 90 % gets the critical
            // fill.
            fill.Width = width;
            fill.Background = semanticFill;
            fillOver.Visibility = Visibility.Collapsed;

            if (double.IsNaN(exhaustionFraction))
            {
                marker.Visibility = Visibility.Collapsed;
                return;
            }
            // Reaching this point means the mode is not Utilization, because the NaN case returned
            // above, so MarkerBrush takes its remaining-mode branch.
            var projectedUtil = 100.0 / exhaustionFraction;
            // The marker sits at the exhaustion fraction of the track, capped at the end; 0.6 on a
            // 200 px track gives a left edge of 119.
            var markerLeft = trackWidth * Math.Min(exhaustionFraction, 1.0) - 1;
            marker.Margin = new Thickness(Math.Max(0, markerLeft), 0, 0, 0);
            marker.Background = MarkerBrush(mode, projectedUtil, exhaustionFraction);
            marker.Visibility = Visibility.Visible;
        }
    }

    private static void ApplyTimeBar(Border? timeBar, double trackWidth, UsageBucket? usageBucket, bool show)
    {
        if (timeBar is null) return;
        // This needs a reset time and a window length above zero; a zero length would otherwise be
        // divided by below.
        if (show && usageBucket?.ResetsAt is { } resetsAt && usageBucket.WindowDuration > TimeSpan.Zero)
        {
            var secondsUntilReset = (resetsAt - DateTimeOffset.Now).TotalSeconds;
            // Computes the elapsed share of the window. For example, a reset due in 1 h of a 5 h
            // window gives 1 − 3600/18000 = 0.8, so the overlay covers 80 % of the track. A reset
            // already past clamps to 1, and a reset further away than the window clamps to 0.
            var timeFraction = Math.Clamp(1.0 - secondsUntilReset / usageBucket.WindowDuration.TotalSeconds, 0.0, 1.0);
            timeBar.Width = trackWidth * timeFraction;
            timeBar.Visibility = Visibility.Visible;
        }
        else
        {
            timeBar.Visibility = Visibility.Collapsed;
        }
    }

    private static SolidColorBrush FrozenFromSetting(string value)
    {
        Color c;
        // A null, empty or unparsable setting falls back to the built-in default colour string.
        try { c = (Color)ColorConverter.ConvertFromString(string.IsNullOrEmpty(value) ? "#99888888" : value); }
        catch { c = (Color)ColorConverter.ConvertFromString("#99888888"); }
        var b = new SolidColorBrush(c);
        // A frozen brush is read-only and can be shared across threads.
        b.Freeze();
        return b;
    }

    private void ApplyTimeBarColorFromSettings()
    {
        var brush = FrozenFromSetting(_settings.WidgetTimeBarColor);
        TimeBar5h.Background = brush;
        TimeBar7d.Background = brush;
    }

    private static SolidColorBrush MarkerBrush(WidgetMarkerColorMode mode, double projected, double exhaustionFraction)
    {
        if (mode == WidgetMarkerColorMode.Utilization)
        {
            // Thresholds on projected utilization: below 90 is green, 90 to below 95 is yellow, 95
            // to below 100 is amber, and 100 or more is red; the 125 from the fill example is red.
            if (projected < 90) return BrushMarkGreen;
            if (projected < 95) return BrushMarkYellow;
            if (projected < 100) return BrushMarkAmber;
            return BrushMarkRed;
        }
        else
        {
            // Remaining mode uses wall-clock exhaustionFraction
            if (exhaustionFraction >= 1.0) return BrushMarkGreen;
            // A fraction of 1 or more is green, 0.75 to below 1 is amber, and below 0.75 is red.
            if (exhaustionFraction >= 0.75) return BrushMarkAmber;
            return BrushMarkRed;
        }
    }

    private static SolidColorBrush ContrastForeground(Color c)
    {
        // ITU-R BT.709 relative luminance
        var lum = 0.2126 * Lin(c.R) + 0.7152 * Lin(c.G) + 0.0722 * Lin(c.B);
        return lum > 0.18 ? BrushTextDark : BrushTextLight;
    }

    private static double Lin(byte v)
    {
        var f = v / 255.0;
        return f <= 0.04045 ? f / 12.92 : Math.Pow((f + 0.055) / 1.055, 2.4);
    }

    /// <summary>
    /// Builds the static palette; freezing lets a single instance be shared by every window.
    /// </summary>
    private static SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var s = new SolidColorBrush(Color.FromRgb(r, g, b));
        s.Freeze();
        return s;
    }
}
