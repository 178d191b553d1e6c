using ClaudeUsage.Usage;

namespace ClaudeUsage.Infrastructure.Claude;

/// <summary>
/// The single presentation model shared by the tray, the widget and the details window — so they can
/// never drift apart.
/// </summary>
/// <param name="TrayUtilization">The number the tray icon encodes; null for every non-data mode.</param>
public sealed record UsageView(
    UsageDisplayMode Mode,
    IReadOnlyList<WidgetRow> WidgetRows,
    IReadOnlyList<DetailRow> DetailRows,
    double? TrayUtilization);
