namespace ClaudeUsage.Infrastructure.Taskbar;

/// <summary>Result of the one-time migration of legacy widget settings.</summary>
internal sealed record WidgetMigrationResult(double OffsetDip, double WidthDip, bool Changed);
