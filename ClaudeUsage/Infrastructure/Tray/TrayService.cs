/*
 * Keeps the tray icon and the main window's icon drawn as a ring that fills with the usage
 * percentage, and shows a small popup with detail rows. Start builds the tray icon, its menu, the
 * popup and a short hide timer, and Render has no visible effect until Start has run. Render swaps
 * both icons and refreshes an open popup. A left click pins or unpins the popup, and a double
 * click opens the main window. The pinned flag decides whether the 200 ms timer may hide the popup
 * after the mouse leaves it.
 */
using System.Runtime.InteropServices;
using ClaudeUsage.Infrastructure.Claude;
using ClaudeUsage.Usage;
using Drawing = System.Drawing;
using Drawing2D = System.Drawing.Drawing2D;

namespace ClaudeUsage.Infrastructure.Tray;

public sealed class TrayService : IDisposable
{
    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint hObject);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint hIcon);

    private System.Windows.Forms.NotifyIcon _notifyIcon;
    private Shell.TrayPopupWindow _popup;
    private System.Windows.Window _mainWindow;
    /// <summary>
    /// Set only by RequestExit, just before shutdown starts.
    /// </summary>
    private bool _isExitRequested;
    /// <summary>
    /// Last summary passed to Render; the popup is filled from it when it opens, so a popup opened
    /// between renders shows the latest data.
    /// </summary>
    private UsageSummary _latest;
    private Drawing.Icon _currentIcon;
    /// <summary>
    /// While true, hide requests and timer ticks leave the popup open until a click unpins it.
    /// </summary>
    private bool _isPinned;
    private System.Windows.Threading.DispatcherTimer _hideTimer;

    public bool IsExitRequested => _isExitRequested;

    public void Start(System.Windows.Window mainWindow)
    {
        // Calling Start again is ignored, so the icon, menu and popup exist at most once.
        if (_notifyIcon is not null)
        {
            return;
        }

        _mainWindow = mainWindow;

        var contextMenu = new System.Windows.Forms.ContextMenuStrip();
        contextMenu.Items.Add("Öffnen", null, (_, _) => RestoreMain());
        contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        contextMenu.Items.Add("Beenden", null, (_, _) => RequestExit());

        _currentIcon = CreateRingIcon(0);
        _notifyIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = _currentIcon,
            Text = string.Empty,
            Visible = true,
            ContextMenuStrip = contextMenu,
        };

        _notifyIcon.MouseClick += (_, args) =>
        {
            if (args.Button == System.Windows.Forms.MouseButtons.Left)
            {
                // A single left click toggles; unpinning clears the flag first, because HidePopup
                // does nothing while pinned.
                if (_isPinned)
                {
                    _isPinned = false;
                    HidePopup();
                }
                else
                {
                    _isPinned = true;
                    ShowPopup();
                }
            }
        };
        _notifyIcon.MouseDoubleClick += (_, args) =>
        {
            if (args.Button == System.Windows.Forms.MouseButtons.Left)
            {
                // Unpinning first lets the popup be hidden before the main window comes forward.
                _isPinned = false;
                HidePopup();
                RestoreMain();
            }
        };

        _popup = new Shell.TrayPopupWindow();
        // Entering the popup cancels a pending hide, so the popup stays open while the pointer is
        // on it.
        _popup.MouseEnter += (_, _) => _hideTimer?.Stop();
        _popup.MouseLeave += (_, _) => { if (!_isPinned) _hideTimer?.Start(); };

        _hideTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(200),
        };
        // The tick stops the timer first, so each start hides the popup at most once.
        _hideTimer.Tick += (_, _) =>
        {
            _hideTimer.Stop();
            if (!_isPinned) _popup?.Hide();
        };

        ApplyWindowIcon(0);
    }

    public void Render(UsageSummary summary)
    {
        _latest = summary;
        if (_notifyIcon is null)
        {
            return;
        }

        var view = UsageDisplay.Build(summary);
        // A missing utilisation draws an empty ring; for example, 69.6 rounds to 70 and already
        // gets the amber tier.
        var pct = (int)Math.Round(view.TrayUtilization ?? 0);
        var newIcon = CreateRingIcon(pct);
        var oldIcon = _currentIcon;
        // The new icon is assigned before the old one is disposed, so the tray never holds a
        // disposed icon.
        _notifyIcon.Icon = newIcon;
        _currentIcon = newIcon;
        oldIcon?.Dispose();
        _notifyIcon.Text = string.Empty;

        // The window icon and the popup are WPF objects, so their updates are posted to the
        // window's dispatcher.
        _mainWindow?.Dispatcher.InvokeAsync(() =>
        {
            ApplyWindowIcon(pct);
            if (_popup?.IsVisible == true)
            {
                UpdatePopupContent();
            }
        });
    }

    public void Stop()
    {
        _popup?.Close();
        _popup = null;

        if (_notifyIcon is not null)
        {
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            _notifyIcon = null;
        }

        _currentIcon?.Dispose();
        _currentIcon = null;
    }

    public void Dispose() => Stop();

    // Many-level alpha ring: a light wedge shows total allowance, a bold wedge
    // grows clockwise to show percent used. Colour shifts at 70/90 percent.
    private void ApplyWindowIcon(int percent)
    {
        if (_mainWindow is null)
        {
            return;
        }

        _mainWindow.Icon = CreateRingBitmapSource(percent);
    }

    public void ShowPopup(System.Windows.Point? widgetCenterScreen = null)
    {
        _hideTimer?.Stop();
        // An already visible popup is left alone, so repeated calls do not refill or reposition
        // it.
        if (_popup is null || _popup.IsVisible)
        {
            return;
        }

        UpdatePopupContent();
        _popup.Show();
        _popup.PositionNearTaskbar(widgetCenterScreen);
    }

    private void UpdatePopupContent()
    {
        if (_popup is null)
        {
            return;
        }

        var view = UsageDisplay.Build(_latest);
        if (view.Mode == UsageDisplayMode.Data)
        {
            _popup.SetData(view.DetailRows);
        }
        else
        {
            _popup.ShowNoSession();
        }
    }

    public void CancelHide() => _hideTimer?.Stop();

    public void HidePopup()
    {
        // While pinned, hide requests are ignored; otherwise the hide waits 200 ms and can be
        // cancelled by CancelHide or by the pointer entering the popup.
        if (_isPinned) return;
        _hideTimer?.Start();
    }

    private void RestoreMain()
    {
        if (_mainWindow is null)
        {
            return;
        }

        _mainWindow.Show();
        _mainWindow.WindowState = System.Windows.WindowState.Normal;
        _mainWindow.Activate();
    }

    private void RequestExit()
    {
        // Set before Shutdown, so IsExitRequested already reads true while shutdown runs.
        _isExitRequested = true;
        System.Windows.Application.Current.Shutdown();
    }

    // Drawing.Icon.FromHandle does not own the underlying HICON, so a NotifyIcon built from one
    // keeps the pointer and later reads freed memory. Clone produces a managed copy that owns
    // its own handle, which the tray then disposes; the original HICON is destroyed here.
    private static Drawing.Icon CreateRingIcon(int percent)
    {
        using var bitmap = new Drawing.Bitmap(64, 64);
        DrawRing(bitmap, percent);
        var hicon = bitmap.GetHicon();
        try
        {
            using var handle = Drawing.Icon.FromHandle(hicon);
            return (Drawing.Icon)handle.Clone();
        }
        finally
        {
            DestroyIcon(hicon);
        }
    }

    private static System.Windows.Media.Imaging.BitmapSource CreateRingBitmapSource(int percent)
    {
        using var bitmap = new Drawing.Bitmap(64, 64);
        DrawRing(bitmap, percent);

        // GetHbitmap creates a GDI bitmap owned by the caller, and the finally block releases it
        // whatever happens.
        var hbitmap = bitmap.GetHbitmap();
        try
        {
            var source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                hbitmap, nint.Zero, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            // Freezing makes the image immutable, so it can be used across threads.
            source.Freeze();
            return source;
        }
        finally
        {
            DeleteObject(hbitmap);
        }
    }

    private static void DrawRing(Drawing.Bitmap bmp, int percent)
    {
        using var g = Drawing.Graphics.FromImage(bmp);
        g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Drawing.Color.Transparent);

        // Three usage tiers: 70 asks for attention, 90 means Claude is nearly out.
        var tierColor = percent >= 90 ? Drawing.Color.FromArgb(196, 48, 48)
                      : percent >= 70 ? Drawing.Color.FromArgb(210, 120, 0)
                      : Drawing.Color.FromArgb(0, 120, 212);

        // Background ring: low alpha of the tier color
        using var bgBrush = new Drawing.SolidBrush(Drawing.Color.FromArgb(60, tierColor));
        // The ring spans 4 to 60 pixels of the 64-pixel canvas, and the hole from 18 to 46 leaves
        // a band 14 pixels wide.
        g.FillEllipse(bgBrush, 4, 4, 56, 56);

        // Foreground arc
        var sweepAngle = 360f * Math.Clamp(percent / 100f, 0f, 1f);
        using var fgBrush = new Drawing.SolidBrush(tierColor);
        using var path = new Drawing2D.GraphicsPath();
        // The wedge starts at -90 degrees, the top, and sweeps clockwise; 45 percent gives 162
        // degrees, and anything above 100 is clamped to a full circle.
        path.AddPie(4, 4, 56, 56, -90, sweepAngle);
        g.FillPath(fgBrush, path);

        // Punch center hole for a ring look
        using var hole = new Drawing.SolidBrush(Drawing.Color.Transparent);
        // Under SourceOver a transparent brush changes nothing, whereas SourceCopy writes its zero
        // alpha and cuts the hole through both layers.
        g.CompositingMode = Drawing2D.CompositingMode.SourceCopy;
        g.FillEllipse(hole, 18, 18, 28, 28);
        g.CompositingMode = Drawing2D.CompositingMode.SourceOver;
    }
}
