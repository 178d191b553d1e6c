/*
 * Run resolves the project, fixes the window's end and refuses an empty window, then hands off to
 * ForProject. ForProject works on a context and project it is given. It filters the project's
 * transcript messages to the half-open window, sums the four token counts per model and sidechain
 * flag, and counts distinct sessions. It also reads the newest transcript read time and the weekly
 * percent at both edges of the window. Run creates the context for one call and disposes it when
 * it returns; ForProject neither creates nor disposes one.
 */
using ClaudeUsage.Data;
using ClaudeUsage.Data.Entities;
using ClaudeUsage.Mcp.Answers;
using ClaudeUsage.Mcp.Projects;
using Microsoft.EntityFrameworkCore;

namespace ClaudeUsage.Mcp.Queries;

/// <summary>
/// Sums the recorded transcript tokens of a project into a time window, per model and per session, for the
/// get_token_usage tool and for the windows that start_work and finish_work measure.
/// </summary>
internal sealed class TokenQuery(
    IDbContextFactory<UsageDbContext> contextFactory,
    TimeProvider time,
    TimeZoneInfo zone)
{
    /// <summary>
    /// The reason a window is refused when its start is not before its end. The window opens at a job's
    /// start and closes at its finish; a window that closes first measured nothing. It names the offered
    /// range, so a writer sees what remains of the session.
    /// </summary>
    /// <param name="since">The window's start.</param>
    /// <param name="until">The window's end.</param>
    /// <returns>The message of the refusal.</returns>
    public static string EmptyWindowMessage(DateTimeOffset since, DateTimeOffset until) =>
        $"since ({since:O}) must be before until ({until:O}).";

    /// <summary>
    /// Sums the recorded tokens of a project's main session and its subagents within a time window.
    /// </summary>
    /// <param name="path">A project of Claude Code on this computer (a path on a Windows session, a path inside the named WSL distro on a Linux session).</param>
    /// <param name="distro">The WSL distro the session runs in on Linux. Null or empty on Windows.</param>
    /// <param name="since">The start of the window: its opening edge is included.</param>
    /// <param name="until">
    /// The end of the window: its closing edge is not. Defaults to now, so a window ends no later than the
    /// answer.
    /// </param>
    /// <returns>The token sums of the window, per model and per session.</returns>
    /// <exception cref="AnswerException">
    /// The project is not registered on this computer; the exception names the path or the distro and the
    /// path that were asked for.
    /// </exception>
    /// <exception cref="AnswerException">The window is empty: its start is not before its end.</exception>
    public TokenAnswer Run(string? path, string? distro, DateTimeOffset since, DateTimeOffset? until = null)
    {
        using UsageDbContext db = contextFactory.CreateDbContext();
        // The project is looked up before the window is checked, so an unknown project is reported
        // even when the window is empty as well.
        Project project = ProjectLookup.Require(db, path, distro);
        // Without until the window ends at the current UTC time; for example since 09:00 asked at
        // 10:30 gives the window 09:00 to 10:30.
        DateTimeOffset end = until ?? time.GetUtcNow();
        // An equal start and end is refused too, because the end is excluded and such a window
        // could hold no message.
        if (since >= end)
        {
            throw new AnswerException(EmptyWindowMessage(since, end));
        }

        return ForProject(db, project, since, end);
    }

    /// <summary>
    /// Sums the recorded tokens of a project's main session and its subagents within a window.
    /// </summary>
    /// <param name="db">A database context.</param>
    /// <param name="project">The project whose tokens are summed.</param>
    /// <param name="since">The start of the window: its opening edge is included.</param>
    /// <param name="until">The end of the window: its closing edge is not.</param>
    /// <returns>The token sums of the window, per model and per session.</returns>
    public TokenAnswer ForProject(UsageDbContext db, Project project, DateTimeOffset since, DateTimeOffset until)
    {
        // The window is half-open, so a message stamped exactly at one window's end falls into the
        // next one, and two adjacent job windows never count it twice. The query stays deferred;
        // the two uses below each run their own query against the database.
        IQueryable<TranscriptMessage> messages = db.TranscriptMessages.AsNoTracking()
            .Where(m => m.ProjectId == project.Id && m.Timestamp >= since && m.Timestamp < until);

        // Grouping by model and sidechain flag keeps main-session and subagent tokens apart: one
        // model used by both gives two rows.
        List<TokenRow> byModel = messages
            .GroupBy(m => new { m.Model, m.IsSidechain })
            .Select(g => new TokenRow(
                g.Key.Model,
                g.Key.IsSidechain,
                g.Sum(m => m.InputTokens),
                g.Sum(m => m.OutputTokens),
                g.Sum(m => m.CacheCreationInputTokens),
                g.Sum(m => m.CacheReadInputTokens)))
            .ToList();

        // Sessions are counted over all models, so a session that used two models counts once.
        int sessions = messages.Select(m => m.SessionId).Distinct().Count();

        // The newest read time is taken over every transcript file, with no project filter, and is
        // null when no file has been read.
        DateTimeOffset? lastRead = db.TranscriptFiles.AsNoTracking()
            .OrderByDescending(f => f.LastReadAt)
            .Select(f => (DateTimeOffset?)f.LastReadAt)
            .FirstOrDefault();

        // The weekly percent at the window's start and end; either one is null when no snapshot
        // was fetched at or before that edge.
        WeeklyPercentFigures weekly = new(
            WeeklyPercent(db, since),
            WeeklyPercent(db, until));

        return TokenAnswer.From(project.Key, since, until, lastRead, sessions, byModel, weekly, zone);
    }

    /// <summary>
    /// Reads the weekly percent of the plan as of a time: the weekly window of the newest usage snapshot at or
    /// before the time, reset-guarded. The same reading the work windows use.
    /// </summary>
    /// <param name="db">A database context.</param>
    /// <param name="at">The time whose plan the percent describes.</param>
    /// <returns>The weekly percent, or null when no snapshot at or before the time exists yet.</returns>
    private static double? WeeklyPercent(UsageDbContext db, DateTimeOffset at)
    {
        // Snapshots fetched after the asked time are skipped, so the percent describes the plan as
        // it stood then, not as it stands now.
        var snapshot = db.UsageSnapshots.AsNoTracking()
            .Where(s => s.FetchedAt <= at)
            .OrderByDescending(s => s.FetchedAt)
            .Select(s => new { s.SevenDayUtilization, s.SevenDayResetsAt })
            .FirstOrDefault();

        return snapshot is null
            ? null
            : WeeklyPercentAt.From(snapshot.SevenDayUtilization, snapshot.SevenDayResetsAt, at);
    }
}
