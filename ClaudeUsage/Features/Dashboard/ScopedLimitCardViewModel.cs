/*
 * One dashboard card per per-model weekly limit of the latest summary, in the order the summary
 * lists them; the texts come from UsageTexts.
 */
using ClaudeUsage.Infrastructure.Claude;
using ClaudeUsage.Usage;

namespace ClaudeUsage.Features.Dashboard;

public sealed record ScopedLimitCardViewModel(string Title, UsageBucket Bucket)
{
    public double? AllowancePercentOfWeekly { get; init; }

    public string UsedText => UsageTexts.Used(Bucket);

    /// <summary>The share of the weekly limit this one counts toward; null when the plan gives none.</summary>
    public string? ShareText => AllowancePercentOfWeekly is { } share ? UsageTexts.Share(share) : null;

    public static IReadOnlyList<ScopedLimitCardViewModel> BuildAll(UsageSummary summary) =>
        summary.ScopedLimits
            .Select(l => new ScopedLimitCardViewModel(l.DisplayName, l.Bucket) { AllowancePercentOfWeekly = l.AllowancePercentOfWeekly })
            .ToList();
}
