/*
 * Bundles the embedded widget's window handle with its taskbar host and layout; Parent is read
 * through from the host.
 */
namespace ClaudeUsage.Infrastructure.Taskbar;

/// <summary>
/// The widget window's handle, the taskbar host it is embedded in and the layout that places it.
/// </summary>
internal sealed record WidgetAttachment(nint WidgetHandle, ITaskbarHost Host, WidgetChildLayout Layout)
{
    public nint Parent => Host.Parent;
}
