/*
 * Saves and restores a window's floating position and size, plus its maximised flag. Capture reads
 * the bounds when they are saved, and Restore applies them before the window is shown. Restore
 * acts only when enough of the saved rectangle still overlaps the current virtual screen;
 * otherwise the window keeps its default startup placement.
 */
using System.Windows;
using ClaudeUsage.Infrastructure.Settings;

namespace ClaudeUsage.Shell;

public static class WindowBoundsKeeper
{
    // A restored window must leave at least this much of itself on screen to count as reachable.
    private const double MinVisibleWidth = 120;
    private const double MinVisibleHeight = 40;

    // Reads a window's size through a restore, so even a maximised window reports its floating size.
    // Null while the window has not reported real bounds yet.
    public static WindowBounds Capture(Window window)
    {
        var bounds = window.RestoreBounds;
        // Empty or zero-sized restore bounds give null rather than a zero-sized saved window.
        if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
        {
            return null;
        }

        return new WindowBounds(bounds.Left, bounds.Top, bounds.Width, bounds.Height,
            Maximised: window.WindowState == WindowState.Maximized);
    }

    // A bare Left/Top lands the window on monitor 0 at design size, so it cannot be restored before
    // Show. Position, size and Maximised are applied here instead, once the window is about to appear.
    public static void Restore(Window window, WindowBounds bounds)
    {
        if (bounds is null || !IsReachable(bounds))
        {
            return;
        }

        // Left and Top only take effect when the startup location is Manual; other startup
        // locations place the window themselves.
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = bounds.Left;
        window.Top = bounds.Top;
        window.Width = bounds.Width;
        window.Height = bounds.Height;

        // Maximised is applied last, after the floating bounds, so leaving the maximised state
        // returns to the saved size.
        if (bounds.Maximised)
        {
            window.WindowState = WindowState.Maximized;
        }
    }

    // Virtual-screen coordinates go negative on setups with a monitor above or left of the primary.
    private static bool IsReachable(WindowBounds bounds)
    {
        var virtualScreen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        var intersection = Rect.Intersect(virtualScreen,
            new Rect(bounds.Left, bounds.Top, bounds.Width, bounds.Height));

        // Example: with a virtual screen from 0,0 at 1920x1080, a saved window at Left 1850 and
        // width 800 overlaps by only 70 pixels horizontally, which is below 120, so the bounds are
        // ignored.
        return !intersection.IsEmpty && intersection.Width >= MinVisibleWidth
            && intersection.Height >= MinVisibleHeight;
    }
}
