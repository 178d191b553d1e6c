/*
 * Converts between the widget's stored offset and width in DIP and its rect in taskbar client
 * pixels. Compute is the base: Move and Resize run candidates through it, so every offset they
 * return matches a rect Compute can produce. OffsetOf turns a clamped right edge back into DIP.
 * Notification-area and start-button positions are first shifted into client coordinates.
 */
namespace ClaudeUsage.Infrastructure.Taskbar;

/// <summary>
/// The widget's placement inside the taskbar, in physical client pixels: the rect the child
/// layout hands to its host, and the offsets and widths that moves and resizes lead to.
/// Everything is side-effect free.
/// </summary>
internal static class WidgetPlacement
{
    public const int MinWidthPixels = 180;
    public const int MaxWidthPixels = 600;

    /// <summary>
    /// Where the child rect sits in taskbar coordinates. The right edge is
    /// `NotifyLeft - offset`; the width and the right edge are clamped to the space between
    /// the start button (`MinLeft`) and the notification area.
    /// </summary>
    public static PixelRect Compute(TaskbarSnapshot snapshot, double offsetDip, double widthDip)
    {
        var scale    = snapshot.Scale;
        var notify   = NotifyLeft(snapshot);
        var minLeft  = MinLeft(snapshot);
        // Example at scale 1.5 with notify 1000 and minLeft 100: space is 900, 200 DIP becomes 300
        // px and a 4 DIP offset becomes 6 px, so the rect spans 694 to 994.
        var space    = Math.Max(0, notify - minLeft);
        var width    = Math.Clamp(ToPixels(widthDip, scale), 0, space);
        var minRight = minLeft + width;
        // Taking the maximum keeps Math.Clamp's lower bound from exceeding its upper bound, which
        // would throw, when the widget does not fit left of the notification area.
        var upper    = Math.Max(notify, minRight);
        var right    = Math.Clamp(notify - ToPixels(offsetDip, scale), minRight, upper);
        return new PixelRect(right - width, 0, right, snapshot.ClientRect.Height);
    }

    /// <summary>The offset for a move: the right edge follows the cursor, clamped against the layout.</summary>
    public static double Move(TaskbarSnapshot snapshot, double widthDip, int rightClientX)
    {
        // The raw offset may be negative or too large. Compute clamps it, so a cursor past the
        // notification area yields offset 0.
        var probe = (NotifyLeft(snapshot) - rightClientX) / snapshot.Scale;
        return OffsetOf(snapshot, Compute(snapshot, probe, widthDip).Right);
    }

    /// <summary>
    /// The offset and width for resizing the given edge to the cursor position: the dragged edge
    /// follows the cursor while the opposite edge stays; the width is clamped between
    /// `MinWidthPixels` and `MaxWidthPixels` and to the available space.
    /// </summary>
    public static (double OffsetDip, double WidthDip) Resize(
        TaskbarSnapshot snapshot, double offsetDip, double widthDip, ResizeEdge edge, int cursorClientX)
    {
        var scale  = snapshot.Scale;
        var notify = NotifyLeft(snapshot);
        var rect   = Compute(snapshot, offsetDip, widthDip);

        if (edge == ResizeEdge.Left)
        {
            var right = rect.Right;                       // the right edge stays; the offset is kept unless it was clamped
            var width = ClampWidth(right - cursorClientX, right - MinLeft(snapshot));
            // When Compute clamped the right edge, the offset is rebuilt from that edge so it
            // matches what is drawn. Example: with right 994 and cursor 800 the width is 194 px,
            // which is about 129.3 DIP at scale 1.5.
            var clampedOffset = right == notify - ToPixels(offsetDip, scale)
                ? offsetDip
                : OffsetOf(snapshot, right);
            return (clampedOffset, width / scale);
        }

        var left = rect.Left;                             // the left edge stays
        // Example: with left at 694 and the cursor at 1050, 356 px is requested, but only 306 px
        // remain before notify 1000. The width becomes 306 and the offset 0.
        var newWidth = ClampWidth(cursorClientX - left, notify - left);
        return (OffsetOf(snapshot, left + newWidth), newWidth / scale);
    }

    /// <summary>The edge nearer the cursor.</summary>
    public static ResizeEdge EdgeAt(PixelRect rect, int cursorClientX) =>
        cursorClientX - rect.Left < rect.Width / 2d ? ResizeEdge.Left : ResizeEdge.Right;

    private static int NotifyLeft(TaskbarSnapshot snapshot) =>
        snapshot.NotifyRect.Left - snapshot.ClientRect.Left;

    private static int MinLeft(TaskbarSnapshot snapshot) =>
        Math.Max(0, snapshot.StartRect.Right - snapshot.ClientRect.Left);

    private static double OffsetOf(TaskbarSnapshot snapshot, int rightClientX) =>
        (NotifyLeft(snapshot) - rightClientX) / snapshot.Scale;

    /// <summary>
    /// The space limit wins over the minimum, so a narrow taskbar can give less than 180 px, and a
    /// negative space gives 0.
    /// </summary>
    private static int ClampWidth(int width, int space) =>
        Math.Max(0, Math.Min(Math.Clamp(width, MinWidthPixels, MaxWidthPixels), space));

    private static int ToPixels(double dip, double scale)
        => (int)Math.Round(dip * scale, MidpointRounding.AwayFromZero);
}
