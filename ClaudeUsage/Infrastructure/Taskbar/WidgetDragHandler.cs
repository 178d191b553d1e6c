/*
 * Turns one press, move and release sequence on a single surface into one placement gesture.
 * Button down starts a gesture on the current layout and captures the mouse, each move advances
 * it, and button up ends it, releases capture and raises PlacementChanged. The three handlers
 * share only _gesture, which is set exactly while a drag is in progress.
 */
using System.Windows;
using System.Windows.Input;

namespace ClaudeUsage.Infrastructure.Taskbar;

/// <summary>
/// Routes left-button drags on the widget's surface into moves or edge resizes, depending on
/// the mode. `PlacementChanged` fires once when the gesture ends.
/// </summary>
internal sealed class WidgetDragHandler
{
    private readonly UIElement _surface;
    private ChildDragGesture? _gesture;

    public WidgetDragHandler(UIElement surface)
    {
        _surface = surface;
        surface.MouseLeftButtonDown += OnButtonDown;
        surface.MouseMove           += OnMouseMove;
        surface.MouseLeftButtonUp   += OnButtonUp;
    }

    public event EventHandler? PlacementChanged;

    public WidgetInteraction Mode { get; set; } = WidgetInteraction.Locked;

    /// <summary>Layout the drag gestures act on.</summary>
    public WidgetChildLayout? Layout { get; set; }

    private void OnButtonDown(object sender, MouseButtonEventArgs e)
    {
        // While locked or without a layout the press stays unhandled and no gesture starts, so the
        // following button up raises nothing.
        if (Mode == WidgetInteraction.Locked || Layout is null) return;

        _gesture = ChildDragGesture.Begin(Layout, Mode);
        // Capture keeps moves and the release arriving at the surface even after the cursor leaves
        // it.
        _surface.CaptureMouse();
        e.Handled = true;
    }

    private void OnMouseMove(object sender, MouseEventArgs e) => _gesture?.Continue();

    private void OnButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_gesture is null) return;

        _gesture = null;
        _surface.ReleaseMouseCapture();
        PlacementChanged?.Invoke(this, EventArgs.Empty);
        e.Handled = true;
    }
}
