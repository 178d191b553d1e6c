/*
 * The small window that the tray icon and the taskbar widget open: one line per detail row, or a
 * note that there is no session. It opens above the taskbar, centred on the widget when one is
 * given and at the right end of the work area otherwise.
 */
using System.Windows;
using System.Windows.Media;
using ClaudeUsage.Infrastructure.Claude;

namespace ClaudeUsage.Shell;

public partial class TrayPopupWindow : Window
{
    public TrayPopupWindow() => InitializeComponent();

    public void SetData(IReadOnlyList<DetailRow> rows)
    {
        Rows.ItemsSource = rows
            .Select(r => r.AllowancePercentOfWeekly is { } share
                ? $"{r.Label}: {UsageTexts.Used(r.Bucket)}, {UsageTexts.Share(share)}"
                : $"{r.Label}: {UsageTexts.Used(r.Bucket)}")
            .ToList();
        Rows.Visibility = Visibility.Visible;
        NoSessionText.Visibility = Visibility.Collapsed;
    }

    public void ShowNoSession()
    {
        Rows.Visibility = Visibility.Collapsed;
        NoSessionText.Visibility = Visibility.Visible;
    }

    /// <summary>Places the popup above the taskbar; `anchorScreen` is in physical screen pixels.</summary>
    public void PositionNearTaskbar(Point? anchorScreen)
    {
        var area = SystemParameters.WorkArea;
        var dpi = VisualTreeHelper.GetDpi(this);
        var left = anchorScreen is { } anchor ? anchor.X / dpi.DpiScaleX - ActualWidth / 2 : area.Right - ActualWidth;
        Left = Math.Max(area.Left, Math.Min(left, area.Right - ActualWidth));
        Top = area.Bottom - ActualHeight;
    }
}
