/*
 * One drag of the embedded widget, from button down to button up. The cursor is read in physical
 * screen pixels and turned into the taskbar's client pixels; a move keeps the distance between the
 * cursor and the widget's right edge from the press, a resize moves the edge nearer the press.
 */
namespace ClaudeUsage.Infrastructure.Taskbar;

/// <summary>Moves or resizes the widget through its layout while the mouse is dragged.</summary>
internal sealed class ChildDragGesture
{
    private readonly WidgetChildLayout _layout;
    private readonly WidgetInteraction _mode;
    private readonly ResizeEdge _edge;
    private readonly int _grabFromRight;

    private ChildDragGesture(WidgetChildLayout layout, WidgetInteraction mode)
    {
        _layout = layout;
        _mode = mode;
        var x = CursorX(layout);
        var rect = layout.Rect;
        _edge = WidgetPlacement.EdgeAt(rect, x);
        _grabFromRight = rect.Right - x;
    }

    public static ChildDragGesture Begin(WidgetChildLayout layout, WidgetInteraction mode) => new(layout, mode);

    /// <summary>Applies the current cursor position to the layout.</summary>
    public void Continue()
    {
        var x = CursorX(_layout);
        var snapshot = _layout.Snapshot;
        if (_mode == WidgetInteraction.Resize)
        {
            var (offset, width) = WidgetPlacement.Resize(snapshot, _layout.OffsetDip, _layout.WidthDip, _edge, x);
            _layout.Apply(offset, width);
        }
        else
        {
            _layout.Apply(WidgetPlacement.Move(snapshot, _layout.WidthDip, x + _grabFromRight), _layout.WidthDip);
        }
    }

    private static int CursorX(WidgetChildLayout layout) =>
        System.Windows.Forms.Cursor.Position.X - layout.Snapshot.ClientRect.Left;
}
