/*
 * Each public method opens and disposes its own context from the factory, and every record it
 * returns is loaded without tracking, with its Project included. Start inserts a row. Finish and
 * FinishNewest close a row through TryFinish, a conditional update that touches only a row whose
 * FinishedAt is still null, so a job is closed at most once. List filters by project and an
 * optional lower start bound. Ties on StartedAt are broken by the higher Id.
 */
using ClaudeUsage.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace ClaudeUsage.Data;

/// <summary>
/// Stores jobs: named windows of work within a project.
/// </summary>
public sealed class WorkStore
{
    private readonly IDbContextFactory<UsageDbContext> _contextFactory;

    public WorkStore(IDbContextFactory<UsageDbContext> contextFactory) => _contextFactory = contextFactory;

    /// <summary>
    /// Opens a still-running job. There is deliberately no wall-clock timeout: a job is a
    /// window and a name, nothing else, and one run of work can take any amount of time.
    /// </summary>
    public WorkRecord Start(long projectId, string name, DateTimeOffset startedAt)
    {
        // Null, empty and whitespace-only names are rejected. Surrounding whitespace is trimmed
        // before storing.
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("A job needs a name.", nameof(name));

        using var db = _contextFactory.CreateDbContext();
        var record = new WorkRecord
        {
            Name = name.Trim(),
            ProjectId = projectId,
            StartedAt = ToMilliseconds(startedAt),
        };
        db.WorkRecords.Add(record);
        db.SaveChanges();
        // Reloading after SaveChanges picks up the Id the database assigned and fills in Project
        // on the returned record.
        return Load(db, record.Id);
    }

    /// <summary>Stops the job. Returns <c>null</c> if it does not exist or had already ended.</summary>
    public WorkRecord? Finish(long id, DateTimeOffset finishedAt)
    {
        using var db = _contextFactory.CreateDbContext();
        // A missing id and an already finished job both make TryFinish return false, so neither
        // case loads anything.
        return TryFinish(db, id, ToMilliseconds(finishedAt)) ? Load(db, id) : null;
    }

    /// <summary>
    /// Stops the most recently started job still running in a project. Returns <c>null</c>
    /// if none is running.
    /// </summary>
    public WorkRecord? FinishNewest(long projectId, DateTimeOffset finishedAt)
    {
        var at = ToMilliseconds(finishedAt);
        using var db = _contextFactory.CreateDbContext();

        while (true)
        {
            var newest = db.WorkRecords
                .AsNoTracking()
                .Where(w => w.ProjectId == projectId && w.FinishedAt == null)
                .OrderByDescending(w => w.StartedAt)
                .ThenByDescending(w => w.Id)
                .Select(w => (long?)w.Id)
                .FirstOrDefault();
            if (newest is null) return null;

            // Guarded on FinishedAt still being null: between the read above and this write
            // another finish may already have landed, and then there is nothing left to do
            // but look again.
            if (TryFinish(db, newest.Value, at)) return Load(db, newest.Value);
        }
    }

    /// <summary>A project's jobs, newest first; <paramref name="since"/> bounds the window.</summary>
    public IReadOnlyList<WorkRecord> List(long projectId, DateTimeOffset? since = null)
    {
        using var db = _contextFactory.CreateDbContext();
        var query = db.WorkRecords
            .AsNoTracking()
            .Include(w => w.Project)
            .Where(w => w.ProjectId == projectId);
        // The bound is compared as given, without truncation. A since of 10:00:00.0005 excludes a
        // record stored at 10:00:00.000.
        if (since is { } from) query = query.Where(w => w.StartedAt >= from);
        return query.OrderByDescending(w => w.StartedAt).ThenByDescending(w => w.Id).ToList();
    }

    /// <summary>
    /// ExecuteUpdate runs directly in the database and returns the affected row count, so 1 means
    /// this call closed the job.
    /// </summary>
    private static bool TryFinish(UsageDbContext db, long id, DateTimeOffset at) =>
        db.WorkRecords
            .Where(w => w.Id == id && w.FinishedAt == null)
            .ExecuteUpdate(s => s.SetProperty(w => w.FinishedAt, at)) == 1;

    private static WorkRecord Load(UsageDbContext db, long id) =>
        db.WorkRecords.AsNoTracking().Include(w => w.Project).Single(w => w.Id == id);

    /// <summary>
    /// Work records store wall-clock instants, normalised to UTC and truncated to whole
    /// milliseconds.
    /// </summary>
    private static DateTimeOffset ToMilliseconds(DateTimeOffset value) =>
        DateTimeOffset.FromUnixTimeMilliseconds(value.ToUnixTimeMilliseconds());
}
