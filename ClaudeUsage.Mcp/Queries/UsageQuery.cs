/*
 * Builds the get_usage answer from the newest stored usage response. Run creates a context, asks
 * NewestUsageReader for that response, and turns it into an answer with the current time and the
 * configured zone. An empty table becomes an AnswerException carrying NotPolledMessage rather than
 * a null answer.
 */
using ClaudeUsage.Data;
using ClaudeUsage.Data.Entities;
using ClaudeUsage.Mcp.Answers;
using ClaudeUsage.Usage;
using Microsoft.EntityFrameworkCore;

namespace ClaudeUsage.Mcp.Queries;

/// <summary>
/// Reads the newest usage response in the database and builds the answer of the get_usage tool.
/// </summary>
internal sealed class UsageQuery(
    IDbContextFactory<UsageDbContext> contextFactory,
    TimeProvider time,
    TimeZoneInfo zone)
{
    /// <summary>
    /// The reason the tool gives when the database holds no usage response yet.
    /// </summary>
    public const string NotPolledMessage =
        "ClaudeUsage has not polled the usage yet: the database holds no usage response. "
        + "Start ClaudeUsage and wait for its first poll.";

    /// <summary>
    /// Builds the answer of the newest usage response, with every time in the local zone and the age against now.
    /// </summary>
    /// <returns>The current usage answer.</returns>
    /// <exception cref="AnswerException">The database holds no usage response yet.</exception>
    public UsageAnswer Run()
    {
        using UsageDbContext db = contextFactory.CreateDbContext();
        // A null from the reader means no snapshot exists yet, and the exception carries the
        // message the tool reports instead of figures.
        UsageSummary usage = NewestUsageReader.Read(db) ?? throw new AnswerException(NotPolledMessage);
        // The current time goes in with the summary, so the answer states how old the figures are
        // at the moment of the call.
        return UsageAnswer.From(usage, time.GetUtcNow(), zone);
    }
}

/// <summary>
/// Reads the newest usage response stored by ClaudeUsage as a summary.
/// </summary>
internal static class NewestUsageReader
{
    /// <summary>
    /// Reads the usage of the newest usage response, mapped like the tray menu shows it. The table is keyed by
    /// the fetch time, so an equal time cannot occur.
    /// </summary>
    /// <param name="db">The database to read.</param>
    /// <returns>The summary, or null when the database holds no usage response yet.</returns>
    public static UsageSummary? Read(UsageDbContext db)
    {
        // Only the fetch time and the stored body of the raw response are selected. The figures
        // are mapped from that body rather than from the snapshot's own columns.
        var newest = db.UsageSnapshots.AsNoTracking()
            .OrderByDescending(s => s.FetchedAt)
            .Select(s => new { s.FetchedAt, s.RawUsageResponse.Body })
            .FirstOrDefault();

        return newest is null ? null : UsageResponseMapper.Map(newest.Body, newest.FetchedAt);
    }
}
