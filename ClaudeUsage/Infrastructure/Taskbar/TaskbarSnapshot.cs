namespace ClaudeUsage.Infrastructure.Taskbar;

/// <summary>
/// Everything needed to place and size the widget, captured in one pass.
///
/// Coordinates are physical screen pixels; <see cref="Dpi"/> is what converts them into the
/// device-independent units WPF layout uses, so the two can be read back from a single value.
/// </summary>
internal sealed record TaskbarSnapshot(
    nint Handle,
    string? MonitorDeviceName,
    /// <remarks>This is the window rect, which on Win11 runs a few pixels past the work area.</remarks>
    PixelRect TaskbarRect,
    /// <remarks>The area buttons may use: the taskbar minus its rounded corners.</remarks>
    PixelRect ClientRect,
    PixelRect NotifyRect,
    PixelRect StartRect,
    int Dpi,
    bool IsComposited)
{
    /// <summary>WPF scale factor: physical pixels are divided by this to get DIPs.</summary>
    public double Scale => Dpi / 96.0;
}
