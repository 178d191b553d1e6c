using ClaudeUsage.Usage;

namespace ClaudeUsage.Infrastructure.Claude;

/// <summary>A labelled usage bucket row.</summary>
public sealed record WidgetRow(string Label, UsageBucket Bucket);

/// <summary>A labelled usage bucket row with an optional allowance percentage of the weekly limit.</summary>
public sealed record DetailRow(string Label, UsageBucket Bucket, double? AllowancePercentOfWeekly);
