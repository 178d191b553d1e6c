/*
 * Finds taskbar windows by class name and reads their geometry into a TaskbarSnapshot. Locate
 * looks up only the primary taskbar when no monitor is named and all taskbars otherwise, then lets
 * TaskbarSelection pick one. Read then gathers the window rect, the client rect in screen
 * coordinates, the notification-area boundary, the Start rect, the monitor DPI and whether a
 * composition bridge child exists. Read returns null when a required rect cannot be read, so a
 * caller gets either a complete snapshot or none.
 */
using System.Runtime.InteropServices;
using System.Text;
using ClaudeUsage.Infrastructure.Taskbar.Native;

namespace ClaudeUsage.Infrastructure.Taskbar;

/// <summary>
/// Win32 implementation of <see cref="ITaskbarLocator"/>.
///
/// Everything read here is geometry only. We never inspect the content of another process,
/// never inject a DLL and never hook a window, which is what keeps antivirus products quiet.
/// </summary>
internal sealed class TaskbarLocator : ITaskbarLocator
{
    private const string PrimaryTaskbarClass = "Shell_TrayWnd";
    private const string SecondaryTaskbarClass = "Shell_SecondaryTrayWnd";
    private const string NotifyAreaClass = "TrayNotifyWnd";
    private const string ClockButtonClass = "ClockButton";
    private const string StartButtonClass = "Start";

    /// <summary>
    /// Present only on composited taskbars (Win11 and Win10 1903+). On the older renderer it is
    /// absent, which is how the two implementations tell them apart.
    /// </summary>
    private const string CompositionBridgeClass = "Windows.UI.Composition.DesktopWindowContentBridge";

    /// <summary>
    /// A named monitor that currently has no taskbar falls back to the primary taskbar through
    /// Select.
    /// </summary>
    public TaskbarSnapshot? Locate(string? monitorDeviceName = null)
    {
        var candidate = TaskbarSelection.Select(
            monitorDeviceName == null ? FindPrimary() : FindTaskbars(), monitorDeviceName);
        return candidate == null ? null : Read(candidate);
    }

    /// <summary>
    /// The result puts the primary taskbar first, when found, followed by every top-level window of
    /// the secondary class in enumeration order. It is empty if neither kind exists.
    /// </summary>
    public IReadOnlyList<TaskbarCandidate> FindTaskbars()
    {
        var taskbars = FindPrimary();
        // One buffer is reused for every enumerated window, which is why it is cleared in each
        // callback.
        var className = new StringBuilder(64);

        TaskbarNative.EnumWindows((hwnd, _) =>
        {
            className.Clear();
            if (TaskbarNative.GetClassName(hwnd, className, className.Capacity) > 0
                && className.ToString() == SecondaryTaskbarClass)
            {
                taskbars.Add(new TaskbarCandidate(hwnd, MonitorDeviceName(hwnd), IsPrimary: false));
            }
            // Returning true keeps the enumeration going over all top-level windows.
            return true;
        }, nint.Zero);

        return taskbars;
    }

    private static List<TaskbarCandidate> FindPrimary()
    {
        var primary = TaskbarNative.FindWindow(PrimaryTaskbarClass, null);
        // Returns a mutable list, so FindTaskbars can append the secondaries to it.
        return primary == nint.Zero
            ? new()
            : new() { new TaskbarCandidate(primary, MonitorDeviceName(primary), true) };
    }

    private static TaskbarSnapshot? Read(TaskbarCandidate candidate)
    {
        var taskbar = candidate.Handle;

        // This fails, for example, when the handle no longer names a window.
        if (!TaskbarNative.GetWindowRect(taskbar, out var taskbarRect))
            return null;

        // The rect of the work area, not the taskbar window: on Win11 the window extends over the
        // taskbar's rounded corners and would read back as a few pixels too wide. The insets are
        // what actually determine where the notification area ends.
        if (!TryClientRectOnScreen(taskbar, out var clientRect))
            return null;

        if (NotifyRect(candidate, clientRect) is not { } notifyRect)
            return null;

        // The taskbar counts as composited when it has a direct child of the bridge class.
        return new TaskbarSnapshot(
            taskbar,
            candidate.MonitorDeviceName,
            taskbarRect.ToPixelRect(),
            clientRect,
            notifyRect,
            StartRect(taskbar, clientRect),
            Dpi(taskbar),
            TaskbarNative.FindWindowEx(taskbar, nint.Zero, CompositionBridgeClass, null) != nint.Zero);
    }

    /// <summary>
    /// Where the notification area inside this taskbar ends. The widget sits immediately before it.
    ///
    /// On a secondary taskbar without a notification area the clock doubles as the end marker,
    /// and without a visible clock the right edge of the client area does.
    /// </summary>
    private static PixelRect? NotifyRect(TaskbarCandidate candidate, PixelRect clientRect)
    {
        var taskbar = candidate.Handle;

        // A zero child-after handle searches the direct children from the first one.
        var notifyArea = TaskbarNative.FindWindowEx(taskbar, nint.Zero, NotifyAreaClass, null);
        if (notifyArea != nint.Zero && TaskbarNative.GetWindowRect(notifyArea, out var rect))
            return rect.ToPixelRect();

        // Windows can rebuild the notification area after the taskbar window already exists.
        // Keep this race non-fatal and skip this attach poll if there is no notify boundary yet.
        if (candidate.IsPrimary)
            return null;

        var clock = TaskbarNative.FindWindowEx(taskbar, nint.Zero, ClockButtonClass, null);
        if (clock != nint.Zero && TaskbarNative.IsWindowVisible(clock)
            && TaskbarNative.GetWindowRect(clock, out var clockRect) && clockRect.Right > clockRect.Left)
        {
            return clockRect.ToPixelRect();
        }

        // Returns a zero-width rect at the client's right edge. For a client area spanning 0 to
        // 1920, Left and Right are both 1920, so the widget ends flush with the taskbar edge.
        return new PixelRect(clientRect.Right, clientRect.Top, clientRect.Right, clientRect.Bottom);
    }

    private static bool TryClientRectOnScreen(nint hwnd, out PixelRect rect)
    {
        rect = default;
        if (!TaskbarNative.GetClientRect(hwnd, out var raw))
            return false;

        // With a zero target and a count of 2, both corners of the RECT are converted from client
        // to screen coordinates.
        TaskbarNative.MapWindowPoints(hwnd, nint.Zero, ref raw, 2);
        rect = raw.ToPixelRect();
        return true;
    }

    private static PixelRect StartRect(nint taskbar, PixelRect clientRect)
    {
        var start = TaskbarNative.FindWindowEx(taskbar, nint.Zero, StartButtonClass, null);
        if (start != nint.Zero && TaskbarNative.IsWindowVisible(start)
            && TaskbarNative.GetWindowRect(start, out var rect) && rect.Right > rect.Left)
        {
            return rect.ToPixelRect();
        }

        // Returns a zero-width rect at the client's left edge when the Start button is missing,
        // hidden or empty.
        return new PixelRect(clientRect.Left, clientRect.Top, clientRect.Left, clientRect.Bottom);
    }

    private static string MonitorDeviceName(nint taskbar)
    {
        // Nearest-monitor lookup maps any valid handle to some monitor. The empty-string fallback
        // below is what TaskbarChoices filters out for secondaries.
        var monitor = TaskbarNative.MonitorFromWindow(taskbar, TaskbarNative.MONITOR_DEFAULTTONEAREST);
        var info = new TaskbarNative.MONITORINFOEX
        {
            cbSize = Marshal.SizeOf<TaskbarNative.MONITORINFOEX>(),
            szDevice = string.Empty,
        };
        // cbSize must hold the extended struct size for GetMonitorInfo to fill szDevice.
        return monitor != nint.Zero && TaskbarNative.GetMonitorInfo(monitor, ref info)
            ? info.szDevice
            : string.Empty;
    }

    private static int Dpi(nint taskbar)
    {
        // GetDpiForWindow reports the DPI of whichever monitor the process was launched on, so on
        // a mixed-DPI setup it is wrong until the window actually crosses a monitor boundary.
        // The taskbar is the thing that matters here, measure it on its own monitor.
        var monitor = TaskbarNative.MonitorFromWindow(taskbar, TaskbarNative.MONITOR_DEFAULTTONEAREST);
        // A return of 0 is S_OK; only the horizontal effective DPI is used.
        if (monitor != nint.Zero &&
            TaskbarNative.GetDpiForMonitor(monitor, TaskbarNative.MDT_EFFECTIVE_DPI, out var x, out _) == 0 && x > 0)
        {
            return (int)x;
        }

        var window = TaskbarNative.GetDpiForWindow(taskbar);
        // 96 is the 100% baseline, giving a Scale of 1.0 in the snapshot.
        return window > 0 ? (int)window : 96;
    }
}
