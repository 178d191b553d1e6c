/*
 * Runs one ingestion pass. For each discovered source it lists the transcript files, then reads
 * each file from its stored byte offset. The new lines are parsed, mapped to project ids and
 * upserted through one store run per source, and that run commits offsets, projects and messages
 * together. A source whose listing fails, or whose run throws anything other than cancellation, is
 * logged and left out of the totals. A file that cannot be read is skipped with its offset left as
 * it was. Cancellation is checked between sources and between files, and it reaches the caller.
 */
namespace ClaudeUsage.Ingest;

using System.Diagnostics;
using ClaudeUsage.Data;
using ClaudeUsage.Data.Entities;
using Microsoft.Extensions.Logging;

/// <summary>
/// Parses the local transcripts into the local store: each file is read from the
/// byte offset the previous run stopped at, and every complete entry is upserted by
/// its message id. A file which fails is skipped, so one corrupt or unreadable file
/// cannot keep the rest out of the store.
/// </summary>
public sealed class TranscriptIngestor(
    TranscriptSourceDiscovery discovery,
    ProjectKeyResolver projectKeys,
    TranscriptStore store,
    ILogger<TranscriptIngestor> logger)
{
    public IngestResult RunOnce(CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        projectKeys.ClearCache();

        // Collects the project keys each successful source returns, compared ordinally, so a key
        // returned by two sources counts once in the result.
        var projectsSeen = new HashSet<string>(StringComparer.Ordinal);
        var filesFound = 0;
        var newMessages = 0;
        var updatedMessages = 0;

        foreach (var source in discovery.Discover())
        {
            cancellationToken.ThrowIfCancellationRequested();

            List<string> paths;
            try
            {
                // Spreading the lazy enumeration into a list here makes listing errors surface
                // inside this try, not later while files are ingested.
                paths = [.. TranscriptSourceDiscovery.Files(source)];
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                logger.LogWarning(e, "Could not list the transcripts in {Root}", source.ProjectsRoot);
                continue;
            }
            // Counts every listed file, including files later skipped and files of a source whose
            // run fails.
            filesFound += paths.Count;

            var result = IngestSource(source, paths, cancellationToken);
            // A null result means the source's run failed, so none of its counts are added.
            if (result is { } counts)
            {
                newMessages += counts.New;
                updatedMessages += counts.Updated;
                projectsSeen.UnionWith(counts.ProjectKeys);
            }
        }

        return new IngestResult(
            filesFound,
            newMessages,
            updatedMessages,
            projectsSeen.Count,
            stopwatch.Elapsed);
    }

    private (int New, int Updated, IEnumerable<string> ProjectKeys)? IngestSource(
        TranscriptSource source,
        List<string> paths,
        CancellationToken cancellationToken)
    {
        // The offsets are read before any file is, so every offset recorded is one
        // this same run has read to the end.
        var offsets = store.GetOffsets(paths);
        // Maps each resolved project key to its store id, so each key is looked up in the store at
        // most once per source run; its keys are the project keys the source returns.
        var projectIds = new Dictionary<string, long>(StringComparer.Ordinal);
        var newMessages = 0;
        var updatedMessages = 0;

        // The offsets, the projects and the messages of one source commit together:
        // a failure part-way would otherwise leave the offsets ahead of the messages
        // they stand for.
        string? currentPath = null;
        try
        {
            // If any file throws, Commit is never reached and the run is disposed uncommitted as
            // the exception leaves the using block.
            using var run = store.BeginRun(source.Name);
            foreach (var path in paths)
            {
                cancellationToken.ThrowIfCancellationRequested();
                currentPath = path;
                // A path with no stored offset gets 0 from GetValueOrDefault, so a file seen for
                // the first time is read from its start.
                var (inserted, updated) = IngestFile(run, source, path, offsets.GetValueOrDefault(path), projectIds);
                newMessages += inserted;
                updatedMessages += updated;
            }
            run.Commit();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter, so it reaches RunOnce's caller instead of
            // being logged as a failure of this source.
            logger.LogWarning(
                e,
                "Could not store the transcripts of {Source} at {Path}; the source keeps its offsets for the next run",
                source.Name,
                currentPath);
            return null;
        }
        return (newMessages, updatedMessages, projectIds.Keys);
    }

    /// <summary>
    /// The pair returned is the upsert's (Inserted, Updated) counts, which the caller adds to its
    /// new and updated totals.
    /// </summary>
    private (int Inserted, int Updated) IngestFile(
        TranscriptStoreRun run,
        TranscriptSource source,
        string path,
        long offset,
        Dictionary<string, long> projectIds)
    {
        IReadOnlyList<string> lines;
        long nextOffset;
        try
        {
            (lines, nextOffset) = TranscriptFileReader.ReadNew(path, offset);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are absorbed here. The file counts zero, no offset is
            // saved, and the next run retries it from the same offset. Any other exception fails
            // the whole source run.
            logger.LogWarning(e, "Could not read transcript {Path}; keeping its offset for the next run", path);
            return (0, 0);
        }

        // Example: with a stored offset of 500 and a file still 500 bytes long, ReadNew gives no
        // lines and 500, so nothing is written. If it returns no lines but a different offset, the
        // offset below is still saved.
        if (lines.Count == 0 && nextOffset == offset)
        {
            // A file which has not grown and has no torn line to settle needs no write —
            // there is nothing to store and the offset has not moved.
            return (0, 0);
        }

        var rows = new List<TranscriptMessage>();
        foreach (var line in lines)
        {
            // Lines that are not JSON or are not billable assistant entries are dropped, but
            // nextOffset still covers their bytes, so they are not read again.
            if (TranscriptLineParser.TryParse(line, out var message))
            {
                // A project is resolved and possibly added only for a line that parsed, so a file
                // with no billable entries adds no project.
                rows.Add(Row(source, message, ProjectId(run, source, message, projectIds)));
            }
        }

        // The upsert is skipped when nothing parsed, yet the offset below is still saved.
        var counts = rows.Count > 0 ? run.Upsert(rows) : (Inserted: 0, Updated: 0);

        // Saved with the file's last complete entry, so the line later entries were
        // written at is read again here the next time this source is parsed.
        run.SaveOffset(path, nextOffset);

        return counts;
    }

    /// <summary>Returns the id of the project the message's <c>cwd</c> resolves to, adding it on first sight.</summary>
    private long ProjectId(
        TranscriptStoreRun run,
        TranscriptSource source,
        ParsedMessage message,
        Dictionary<string, long> projectIds)
    {
        // The recorded cwd is first mapped into a path this OS can open, and the same mapper is
        // passed to Resolve as well.
        var resolved = projectKeys.Resolve(source.MapCwd(message.Cwd), source.MapCwd);
        if (!projectIds.TryGetValue(resolved.Key, out var projectId))
        {
            // On first sight of a key in this run, the message's timestamp goes to the store with
            // the key and display name.
            projectId = run.GetOrAddProject(resolved.Key, resolved.DisplayName, message.Timestamp);
            projectIds[resolved.Key] = projectId;
        }
        return projectId;
    }

    /// <summary>
    /// Machine is always this host's name, even for WSL sources, so rows from different
    /// distributions differ only by Source.
    /// </summary>
    private static TranscriptMessage Row(TranscriptSource source, ParsedMessage m, long projectId) => new()
    {
        MessageId = m.MessageId,
        RequestId = m.RequestId,
        SessionId = m.SessionId,
        Timestamp = m.Timestamp,
        ProjectId = projectId,
        Cwd = m.Cwd,
        GitBranch = m.GitBranch,
        Model = m.Model,
        IsSidechain = m.IsSidechain,
        InputTokens = m.InputTokens,
        OutputTokens = m.OutputTokens,
        CacheCreationInputTokens = m.CacheCreationInputTokens,
        CacheCreation5mInputTokens = m.CacheCreation5mInputTokens,
        CacheCreation1hInputTokens = m.CacheCreation1hInputTokens,
        CacheReadInputTokens = m.CacheReadInputTokens,
        Speed = m.Speed,
        ServiceTier = m.ServiceTier,
        IsFinal = m.IsFinal,
        Machine = Environment.MachineName,
        Source = source.Name,
    };
}
