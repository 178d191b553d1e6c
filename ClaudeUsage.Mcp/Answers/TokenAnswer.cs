/*
 * Assembles one token-usage reply from rows the caller already fetched. It gives totals for main
 * rows and for helper (sidechain) rows and a per-model breakdown. Every timestamp is moved into
 * the caller's zone.
 */
using ClaudeUsage.Data.Entities;

namespace ClaudeUsage.Mcp.Answers;

internal sealed record TokenAnswer(
    string Project,
    DateTimeOffset Since,
    DateTimeOffset Until,
    DateTimeOffset? TranscriptsReadAt,
    int Sessions,
    TokenCounts Main,
    TokenCounts Subagents,
    IReadOnlyList<ModelTokenCounts> ByModel,
    WeeklyPercentFigures WeeklyPercent)
{
    public static TokenAnswer From(
        string projectKey,
        DateTimeOffset since,
        DateTimeOffset until,
        DateTimeOffset? transcriptsReadAt,
        int sessions,
        IReadOnlyCollection<TokenRow> rows,
        WeeklyPercentFigures weeklyPercent,
        TimeZoneInfo zone)
    {
        DateTimeOffset Local(DateTimeOffset value) => TimeZoneInfo.ConvertTime(value, zone);

        // Models are grouped by exact name, largest total first. Ties are ordered by name, so two
        // models with 500 tokens each always list alphabetically.
        var byModel = rows.GroupBy(r => r.Model, StringComparer.Ordinal)
            .Select(g => ModelTokenCounts.Of(g.Key, TokenCounts.Sum(g)))
            .OrderByDescending(m => m.Total)
            .ThenBy(m => m.Model, StringComparer.Ordinal)
            .ToList();

        return new TokenAnswer(
            projectKey,
            Local(since),
            Local(until),
            transcriptsReadAt is { } transcriptsReadAtValue ? Local(transcriptsReadAtValue) : null,
            sessions,
            TokenCounts.Sum(rows.Where(r => !r.IsSidechain)),
            TokenCounts.Sum(rows.Where(r => r.IsSidechain)),
            byModel,
            weeklyPercent);
    }
}
