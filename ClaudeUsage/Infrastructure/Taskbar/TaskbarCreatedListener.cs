/*
 * Creates a hidden, zero-size popup window and raises Received whenever the registered
 * TaskbarCreated broadcast reaches it. The message id is registered once in the constructor. If
 * registration fails, the id stays zero and the hook never raises the event, so a restart is
 * noticed only by other checks. Dispose removes the hook before destroying the window.
 */
using System.Windows.Interop;
using ClaudeUsage.Infrastructure.Taskbar.Native;
using Microsoft.Extensions.Logging;

namespace ClaudeUsage.Infrastructure.Taskbar;

/// <summary>
/// Hidden top-level window whose only job is to receive the broadcast "TaskbarCreated" message.
/// Explorer restarts, so the taskbar handle captured earlier is stale; this is the signal to
/// look the taskbar up again instead of waiting for the next poll to notice the handle is dead.
/// </summary>
internal sealed class TaskbarCreatedListener : IDisposable
{
    private const string TaskbarCreatedMessage = "TaskbarCreated";

    private readonly HwndSource _source;
    private readonly int _message;

    public TaskbarCreatedListener(ILogger logger)
    {
        // RegisterWindowMessage returns the same id for the same name in every process, which is
        // how this window recognises the shell's broadcast.
        _message = (int)TaskbarNative.RegisterWindowMessage(TaskbarCreatedMessage);
        if (_message == 0)
        {
            // The handle checks in the attach controller still catch a restart, just later.
            logger.LogWarning("RegisterWindowMessage({Message}) failed, only the handle checks will notice an Explorer restart",
                TaskbarCreatedMessage);
        }

        // Tool-window and no-activate styles keep this window off the taskbar and stop it from
        // taking focus.
        var parameters = new HwndSourceParameters("TaskbarCreatedListener")
        {
            WindowStyle = TaskbarNative.WS_POPUP,
            ExtendedWindowStyle = 0x00000080 | 0x08000000, // WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE
            Width = 0,
            Height = 0,
        };
        _source = new HwndSource(parameters);
        _source.AddHook(WndProc);
    }

    public event EventHandler? Received;

    public void Dispose()
    {
        _source.RemoveHook(WndProc);
        _source.Dispose();
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (_message != 0 && msg == _message)
            Received?.Invoke(this, EventArgs.Empty);
        // Returning zero without setting handled lets every message continue to default
        // processing.
        return nint.Zero;
    }
}
