/*
 * Turns located taskbar candidates into labelled picker entries and maps a stored monitor device
 * name back to one of them. Build lists the primary taskbar first, then the other monitors with
 * duplicates removed and sorted by device name. Last, if the stored monitor has no taskbar right
 * now, it adds an entry for that monitor marked as not connected, so the picker can still show the
 * current setting.
 */
namespace ClaudeUsage.Infrastructure.Taskbar;

/// <summary>Picker entries for <see cref="TaskbarWidgetService.AvailableTaskbars"/>.</summary>
internal static class TaskbarChoices
{
    /// <summary>
    /// A device name made of this prefix plus a number is labelled with that number.
    /// </summary>
    private const string DevicePrefix = @"\\.\DISPLAY";

    public static IReadOnlyList<TaskbarChoice> Build(IReadOnlyList<TaskbarCandidate> candidates, string? storedDeviceName)
    {
        var choices = new List<TaskbarChoice>();

        var primary = candidates.FirstOrDefault(c => c.IsPrimary);
        // The primary entry carries a null device name, which is how Find and SetTaskbar mean
        // "primary".
        if (primary != null)
            choices.Add(new TaskbarChoice(null, MonitorName(primary.MonitorDeviceName, 1) + " (primär)"));

        var others = candidates
            .Where(c => !c.IsPrimary && !string.IsNullOrEmpty(c.MonitorDeviceName))
            .DistinctBy(c => c.MonitorDeviceName!, StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => c.MonitorDeviceName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        foreach (var other in others)
            choices.Add(new TaskbarChoice(other.MonitorDeviceName,
                MonitorName(other.MonitorDeviceName, choices.Count + 1)));

        if (storedDeviceName != null &&
            !candidates.Any(c => TaskbarSelection.SameMonitor(c.MonitorDeviceName, storedDeviceName)))
            choices.Add(new TaskbarChoice(storedDeviceName,
                MonitorName(storedDeviceName, choices.Count + 1) + " (nicht verbunden)"));

        return choices;
    }

    /// <summary>
    /// A null stored name matches the primary entry, and any other name matches case-insensitively.
    /// If nothing matches, this falls back to the primary entry, and it returns null only when no
    /// entry has a null device name.
    /// </summary>
    public static TaskbarChoice? Find(IReadOnlyList<TaskbarChoice> choices, string? storedDeviceName) =>
        choices.FirstOrDefault(c => storedDeviceName == null
            ? c.MonitorDeviceName == null
            : c.MonitorDeviceName != null && TaskbarSelection.SameMonitor(c.MonitorDeviceName, storedDeviceName))
        ?? choices.FirstOrDefault(c => c.MonitorDeviceName == null);

    private static string MonitorName(string deviceName, int position)
    {
        // For example, "\\.\DISPLAY3" yields "Monitor 3". A name without the prefix, or with a
        // non-numeric tail, uses its list position instead.
        var number = deviceName.StartsWith(DevicePrefix, StringComparison.OrdinalIgnoreCase)
                     && int.TryParse(deviceName.AsSpan(DevicePrefix.Length), out var parsed)
            ? parsed
            : position;
        return $"Monitor {number}";
    }
}
