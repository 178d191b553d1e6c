/*
 * Writes one pass over a transcript source (projects, per-message token counts and per-file read
 * offsets) inside a single transaction that the run opens on its first write. Each public write
 * method calls BeginWrite, which rejects work after Commit and opens the transaction once, then
 * saves and clears the change tracker. The caller must call Commit after the last write. Dispose
 * releases the transaction and then the context the run owns, so anything uncommitted rolls back.
 */
using ClaudeUsage.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace ClaudeUsage.Data;

/// <summary>
/// One per pass over a transcript source. Everything written here shares a single transaction,
/// and the pass ends with <see cref="Commit" /> so that a failed batch rolls back with it.
/// </summary>
public sealed class TranscriptStoreRun : IDisposable
{
    private readonly UsageDbContext _db;
    private readonly string _source;
    /// <summary>
    /// Stays null until the first write, so a run that writes nothing never opens a transaction.
    /// </summary>
    private IDbContextTransaction? _transaction;
    /// <summary>
    /// Set by Commit. After that, any further write or a second Commit throws.
    /// </summary>
    private bool _committed;

    internal TranscriptStoreRun(UsageDbContext db, string source)
    {
        _db = db;
        _source = source;
    }

    /// <summary>
    /// Returns the id for the key, inserting a project only if none exists. On a hit, displayName
    /// and seenAt are ignored and the stored values stay.
    /// </summary>
    public long GetOrAddProject(string key, string displayName, DateTimeOffset seenAt)
    {
        BeginWrite();

        // This read goes through the open transaction, so it sees projects added earlier in the
        // same run.
        var existing = _db.Projects.AsNoTracking().SingleOrDefault(p => p.Key == key);
        if (existing is not null)
        {
            return existing.Id;
        }

        var project = _db.Projects.Add(new Project { Key = key, DisplayName = displayName, FirstSeenAt = seenAt }).Entity;
        // Saving here fills in the generated Id before it is returned. The unique index on Key
        // rejects a second row for the same key.
        Save();
        return project.Id;
    }

    /// <summary>
    /// Inserts the batch's new messages and updates any that already exist, returned as
    /// (inserted, updated). A message streamed across several open log files appears once per
    /// file; the most complete copy wins, and a copy still being written never replaces a finished one.
    /// </summary>
    public (int Inserted, int Updated) Upsert(IReadOnlyList<TranscriptMessage> batch)
    {
        BeginWrite();

        // Collapses copies of one message before touching the database. For example, copies with
        // output tokens 10, 40 and 25 (final) fold to 10, then 40 (more tokens), then 25 (final
        // beats non-final). Ties keep the earlier copy.
        var best = batch
            .GroupBy(m => m.MessageId)
            .Select(g => g.Aggregate((current, candidate) => Supersedes(candidate, current) ? candidate : current))
            .ToList();

        var ids = best.Select(m => m.MessageId).ToList();
        // Loads all matching rows in one query. They are tracked, so the field copies below are
        // saved by Save.
        var existing = _db.TranscriptMessages
            .Where(m => ids.Contains(m.MessageId))
            .ToDictionary(m => m.MessageId);

        var inserted = 0;
        var updated = 0;

        foreach (var message in best)
        {
            if (!existing.TryGetValue(message.MessageId, out var current))
            {
                _db.TranscriptMessages.Add(message);
                inserted++;
                continue;
            }

            // The stored row is judged by the same rule, so a row already marked final is never
            // changed.
            if (!Supersedes(message, current))
            {
                continue;
            }

            // MessageId and ProjectId are not copied, so an updated row keeps its original
            // project.
            current.RequestId = message.RequestId;
            current.Timestamp = message.Timestamp;
            current.InputTokens = message.InputTokens;
            current.OutputTokens = message.OutputTokens;
            current.CacheCreationInputTokens = message.CacheCreationInputTokens;
            current.CacheCreation5mInputTokens = message.CacheCreation5mInputTokens;
            current.CacheCreation1hInputTokens = message.CacheCreation1hInputTokens;
            current.CacheReadInputTokens = message.CacheReadInputTokens;
            current.IsFinal = message.IsFinal;
            updated++;
        }

        Save();
        return (inserted, updated);
    }

    public void SaveOffset(string path, long offset)
    {
        BeginWrite();

        // A tracked lookup, so the assignments below persist. A path not seen before gets a new
        // row.
        var file = _db.TranscriptFiles.SingleOrDefault(f => f.Path == path)
            ?? _db.TranscriptFiles.Add(new TranscriptFile { Path = path, Source = _source }).Entity;

        // Overwritten on existing rows too, so a path last read under another source is moved to
        // this one.
        file.Source = _source;
        file.Offset = offset;
        file.LastReadAt = DateTimeOffset.UtcNow;
        Save();
    }

    /// <summary>Everything written since the first write commits together; without it, disposing rolls it back.</summary>
    public void Commit()
    {
        if (_committed)
        {
            throw new InvalidOperationException("The run is already committed.");
        }

        // With no earlier write there is no transaction, and the run is only marked committed.
        _transaction?.Commit();
        _committed = true;
    }

    public void Dispose()
    {
        // Disposing an uncommitted transaction rolls back every write of the run.
        _transaction?.Dispose();
        _db.Dispose();
    }

    private void BeginWrite()
    {
        if (_committed)
        {
            throw new InvalidOperationException("The run is already committed.");
        }

        _transaction ??= _db.Database.BeginTransaction();
    }

    private void Save()
    {
        _db.SaveChanges();

        // Starting each save from a clean state keeps later reads in the same run going to the
        // database rather than to entities still tracked from earlier saves.
        _db.ChangeTracker.Clear();
    }

    /// <summary>
    /// A final current row is never replaced. Otherwise a final candidate wins, or failing that,
    /// one with strictly more output tokens.
    /// </summary>
    private static bool Supersedes(TranscriptMessage candidate, TranscriptMessage current)
        => !current.IsFinal && (candidate.IsFinal || candidate.OutputTokens > current.OutputTokens);
}
