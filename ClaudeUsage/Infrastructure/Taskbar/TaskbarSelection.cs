/*
 * Picks the first candidate whose monitor device name matches the requested one
 * case-insensitively, otherwise the primary candidate, otherwise null. TaskbarChoices uses the
 * same SameMonitor comparison, so picker matching and attach selection agree.
 */
namespace ClaudeUsage.Infrastructure.Taskbar;

/// <summary>
/// Which taskbar to attach to when there is more than one.
///
/// Kept separate from the locator because it is the part worth testing: it is pure selection
/// over data the locator has already gathered, so it needs neither Win32 nor a display.
/// </summary>
internal static class TaskbarSelection
{
    public static TaskbarCandidate? Select(IReadOnlyList<TaskbarCandidate> candidates, string? monitorDeviceName)
    {
        if (monitorDeviceName != null &&
            candidates.FirstOrDefault(c => SameMonitor(c.MonitorDeviceName, monitorDeviceName)) is { } chosen)
        {
            return chosen;
        }

        // A stored monitor that is not connected right now is not a reason to show nothing.
        return candidates.FirstOrDefault(c => c.IsPrimary);
    }

    public static bool SameMonitor(string? a, string? b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
