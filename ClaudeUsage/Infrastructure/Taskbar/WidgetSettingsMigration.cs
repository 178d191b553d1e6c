/*
 * Converts legacy settings into an offset and a DIP width at the primary taskbar's scale. Migrate
 * converts the width first, so OffsetFromLeft measures the widget with the converted width in
 * pixels.
 */
namespace ClaudeUsage.Infrastructure.Taskbar;

/// <summary>
/// One-time migration of legacy widget settings. There is no version flag; the presence of the
/// old values drives the migration:
///
/// - a legacy width in pixels is clamped and converted to DIP at the primary taskbar's scale;
/// - `WidgetLeft` (screen DIP) is converted to an offset from the notification area; when the
///   widget would not lie within the taskbar, the default dock of 4 DIP is used.
/// </summary>
internal static class WidgetSettingsMigration
{
    /// <summary>Derives the offset for `WidgetLeft`, or null when the widget would leave the taskbar.</summary>
    public static double? OffsetFromLeft(TaskbarSnapshot snapshot, double leftDip, double widthPixels)
    {
        var scale = snapshot.Scale;
        var left = leftDip * scale;
        var right = left + widthPixels;
        // Both edges are compared in screen pixels. Example at scale 1.5: a left of 600 DIP is 900
        // px, and a 300 px widget ends at 1200. With the notification area at 1500, the offset is
        // 200 DIP.
        if (left < snapshot.TaskbarRect.Left || right > snapshot.TaskbarRect.Right) return null;
        return Math.Max(0d, (snapshot.NotifyRect.Left - right) / scale);
    }

    public static WidgetMigrationResult Migrate(
        double? widgetLeft, int? legacyWidthPixels, double offsetDip, double widthDip, TaskbarSnapshot primary)
    {
        if (widgetLeft is null && legacyWidthPixels is null) return new WidgetMigrationResult(offsetDip, widthDip, false);

        var scale = primary.Scale;
        // Example: 150 px at scale 1.5 is raised to 180 px and stored as 120 DIP.
        if (legacyWidthPixels is { } pixels) widthDip = Math.Clamp(pixels, WidgetPlacement.MinWidthPixels, WidgetPlacement.MaxWidthPixels) / scale;
        if (widgetLeft is { } left)
            offsetDip = OffsetFromLeft(primary, left, widthDip * scale) ?? WidgetOffsetMap.DefaultOffsetDip;
        return new WidgetMigrationResult(offsetDip, widthDip, true);
    }
}
