/*
 * Chooses the child host when the snapshot says the taskbar is composited and the classic host
 * otherwise. It returns the host only if attaching to the taskbar handle succeeds. A null snapshot
 * or a failed attach yields null.
 */
using System.Windows;
using Microsoft.Extensions.Logging;

namespace ClaudeUsage.Infrastructure.Taskbar;

/// <summary>Builds the child host for a composited taskbar or the classic host otherwise, for what the locator found.</summary>
internal static class TaskbarEmbedder
{
    public static ITaskbarHost? Attach(Window window, TaskbarSnapshot? snapshot, ILogger logger)
    {
        if (snapshot == null)
            return null;

        logger.LogDebug("Attach: taskbar {Taskbar}, composited {Composited}",
            snapshot.Handle, snapshot.IsComposited);

        ITaskbarHost host = snapshot.IsComposited
            ? new ChildTaskbarHost(window, logger)
            : new ClassicTaskbarHost(window, logger);

        return host.Attach(snapshot.Handle) ? host : null;
    }
}
