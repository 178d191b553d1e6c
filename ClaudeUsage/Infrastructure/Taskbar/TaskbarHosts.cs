/*
 * The two ways the widget window lives inside a taskbar. The child host makes the window a child of
 * the taskbar and places it in the taskbar's client pixels. The classic host does the same and also
 * narrows the old renderer's task list (ReBarWindow32) so that the buttons end left of the widget;
 * the original width is put back on Detach or, through TaskListRestore, on process exit.
 */
using System.Windows;
using System.Windows.Interop;
using ClaudeUsage.Infrastructure.Taskbar.Native;
using Microsoft.Extensions.Logging;

namespace ClaudeUsage.Infrastructure.Taskbar;

/// <summary>Embeds the widget as a child window of a composited taskbar.</summary>
internal class ChildTaskbarHost(Window window, ILogger logger) : ITaskbarHost
{
    private bool _placed;

    protected nint Widget => new WindowInteropHelper(window).EnsureHandle();

    public nint Parent { get; private set; }

    public virtual bool NeedsPlacement => !_placed;

    public virtual bool Attach(nint taskbar)
    {
        var style = TaskbarNative.GetWindowLong(Widget, TaskbarNative.GWL_STYLE);
        TaskbarNative.SetWindowLong(Widget, TaskbarNative.GWL_STYLE,
            (style | TaskbarNative.WS_CHILD | TaskbarNative.WS_CLIPSIBLINGS) & ~TaskbarNative.WS_POPUP);
        if (TaskbarNative.SetParent(Widget, taskbar) == nint.Zero)
        {
            logger.LogWarning("SetParent onto taskbar {Taskbar} failed", taskbar);
            TaskbarNative.SetWindowLong(Widget, TaskbarNative.GWL_STYLE, style);
            return false;
        }
        Parent = taskbar;
        window.Show();
        return true;
    }

    public virtual void Place(PixelRect rect)
    {
        _placed = TaskbarNative.SetWindowPos(Widget, nint.Zero, rect.Left, rect.Top, rect.Width, rect.Height,
            TaskbarNative.SWP_NOACTIVATE | TaskbarNative.SWP_SHOWWINDOW);
    }

    public virtual void Detach()
    {
        if (Parent == nint.Zero) return;
        TaskbarNative.SetParent(Widget, nint.Zero);
        Parent = nint.Zero;
        _placed = false;
    }
}

/// <summary>
/// Embeds the widget in a taskbar of the old renderer and narrows its task list to make room.
/// </summary>
internal sealed class ClassicTaskbarHost(Window window, ILogger logger) : ChildTaskbarHost(window, logger)
{
    private const string TaskListClass = "ReBarWindow32";
    private nint _taskbar;
    private nint _taskList;
    private TaskbarNative.RECT _original;
    private int _taskListRight;
    private Action? _restore;

    public override bool NeedsPlacement =>
        base.NeedsPlacement || (TaskListRect() is { } now && now.Right != _taskListRight);

    public override bool Attach(nint taskbar)
    {
        _taskbar = taskbar;
        _taskList = TaskbarNative.FindWindowEx(taskbar, nint.Zero, TaskListClass, null);
        if (TaskListRect() is not { } original || !base.Attach(taskbar)) return false;
        _original = original;
        _restore = () => Resize(_original);
        TaskListRestore.Register(_restore);
        return true;
    }

    public override void Place(PixelRect rect)
    {
        base.Place(rect);
        if (TaskListRect() is not { } current) return;
        current.Right = Math.Min(_original.Right, rect.Left);
        _taskListRight = current.Right;
        Resize(current);
    }

    public override void Detach()
    {
        if (_restore is not null)
        {
            _restore();
            TaskListRestore.Clear(_restore);
            _restore = null;
        }
        base.Detach();
    }

    /// <summary>The task list's rect in the taskbar's client pixels.</summary>
    private TaskbarNative.RECT? TaskListRect()
    {
        if (_taskList == nint.Zero || !TaskbarNative.GetWindowRect(_taskList, out var rect)) return null;
        TaskbarNative.MapWindowPoints(nint.Zero, _taskbar, ref rect, 2);
        return rect;
    }

    private void Resize(TaskbarNative.RECT rect) =>
        TaskbarNative.SetWindowPos(_taskList, nint.Zero, rect.Left, rect.Top, rect.Right - rect.Left,
            rect.Bottom - rect.Top, TaskbarNative.SWP_NOZORDER | TaskbarNative.SWP_NOACTIVATE);
}
