/*
 * Turns the three job tools into WorkStore calls and token figures. Each call first settles the
 * project through ProjectLookup, on a database context that it opens and disposes at once. It then
 * asks the store to start, finish or list records. Only finished records get figures: Figures asks
 * TokenQuery about the record's project between its start and its finish, on a second context that
 * lives until the answer is built. Times come from the injected TimeProvider, and the zone only
 * shapes how answers show them.
 */
using ClaudeUsage.Data;
using ClaudeUsage.Data.Entities;
using ClaudeUsage.Mcp.Answers;
using ClaudeUsage.Mcp.Projects;
using Microsoft.EntityFrameworkCore;

namespace ClaudeUsage.Mcp.Queries;

/// <summary>
/// Answers `start_work`, `finish_work` and `list_work`: named jobs in a
/// project, together with the tokens Claude used inside each of them.
///
/// A finished job answers its own figures. An open one answers none: it has
/// no end to cut the time at.
/// </summary>
internal sealed class WorkQuery(IDbContextFactory<UsageDbContext> contextFactory, WorkStore store, TokenQuery tokens, TimeProvider time, TimeZoneInfo zone)
{
    /// <summary>
    /// Shown when no name was given.
    /// </summary>
    public const string NoNameMessage = "A job needs a name: pass name, a short name such as \"Phase 4 step 3\".";

    /// <summary>
    /// Shown when finish_work is given an id that is not open: unknown or
    /// already finished.
    /// </summary>
    public static string NotOpenMessage(long id) => $"No open job has the id {id}: it does not exist or is already finished.";

    /// <summary>
    /// Shown when finish_work, given no job, finds none open in the project.
    /// </summary>
    public static string NothingOpenMessage(string projectKey) => $"No job is open in the project {projectKey}.";

    /// <summary>
    /// Starts a job under the project whose folder <paramref name="path"/>
    /// belongs to, at the moment of the call.
    /// </summary>
    public StartedWorkAnswer Start(string? name, string? path, string? distro)
    {
        // A blank or whitespace name fails here, before the project is looked up, so nothing is
        // written.
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new AnswerException(NoNameMessage);
        }

        var project = FindProject(path, distro);

        // The start is the TimeProvider's current UTC instant, not a time the caller passes.
        var record = store.Start(project.Id, name, time.GetUtcNow());
        return StartedWorkAnswer.From(record, zone);
    }

    /// <summary>
    /// Finishes the job with the given <paramref name="id"/>, or when none
    /// is given the newest job still open in the project whose folder
    /// <paramref name="path"/> belongs to, at the moment of the call.
    /// </summary>
    /// <param name="id">
    /// The id start_work answered with. Without it the newest open job of the
    /// project at <paramref name="path"/> is finished.
    /// </param>
    public WorkAnswer Finish(long? id, string? path, string? distro)
    {
        // The finish instant is read once, before any lookup, and both branches use it.
        var finishedAt = time.GetUtcNow();

        WorkRecord record;
        // With an id, path and distro are ignored and the store finishes that job alone. A null
        // from the store means the id is unknown or the job is already finished.
        if (id is { } jobId)
        {
            record = store.Finish(jobId, finishedAt)
                     ?? throw new AnswerException(NotOpenMessage(jobId));
        }
        else
        {
            var project = FindProject(path, distro);

            // Without an id the project must resolve, and its Key, not its Id, names it in the
            // failure message.
            record = store.FinishNewest(project.Id, finishedAt)
                     ?? throw new AnswerException(NothingOpenMessage(project.Key));
        }

        // The record is finished by now, so Figures returns the tokens from StartedAt to
        // finishedAt rather than null.
        using var db = contextFactory.CreateDbContext();

        return WorkAnswer.From(record, Figures(db, record), zone);
    }

    /// <summary>
    /// Lists the jobs of the project whose folder <paramref name="path"/>
    /// belongs to, bounded by <paramref name="since"/> when given.
    /// </summary>
    public WorkListAnswer List(string? path, string? distro, DateTimeOffset? since = null)
    {
        var project = FindProject(path, distro);

        var records = store.List(project.Id, since);

        using var db = contextFactory.CreateDbContext();

        // One context serves every row, and ToList runs the lazy Select before the using disposes
        // that context. Open jobs get null figures.
        var rows = records.Select(r => WorkListRow.From(r, Figures(db, r), zone)).ToList();

        return new WorkListAnswer(project.Key, rows);
    }

    /// <summary>
    /// Opens a short-lived context only for the lookup; callers use just the project's Id and Key.
    /// </summary>
    private Project FindProject(string? path, string? distro)
    {
        using var db = contextFactory.CreateDbContext();
        return ProjectLookup.Require(db, path, distro);
    }

    /// <summary>
    /// The tokens of a finished job, asked for the same project and time.
    /// Null while the job is open.
    /// </summary>
    private TokenAnswer? Figures(UsageDbContext db, WorkRecord record)
    {
        if (record.FinishedAt is not { } finishedAt)
        {
            return null;
        }

        // The window is the job's own start and finish, asked for record.Project and not for any
        // path given to the tool.
        return tokens.ForProject(db, record.Project, record.StartedAt, finishedAt);
    }
}
