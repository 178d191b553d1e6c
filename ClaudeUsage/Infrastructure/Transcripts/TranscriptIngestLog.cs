/*
 * Writes one structured line per ingest pass. Level picks the log level and, as a side effect,
 * records when the last idle Information line was written, so each call to Write advances that
 * state.
 */
using ClaudeUsage.Ingest;
using Microsoft.Extensions.Logging;

namespace ClaudeUsage.Infrastructure.Transcripts;

/// <summary>
/// Decides how the ingest service writes its progress into the log. Most passes import nothing,
/// so a pass that changed something is logged at Information, while a pass that ingested nothing
/// is logged at Information at most once an hour and at Debug otherwise. That keeps a record of a
/// healthy idle service without filling the log with identical lines.
/// </summary>
public sealed class TranscriptIngestLog(ILogger logger, TimeProvider time)
{
    private readonly ILogger _logger = logger;
    private readonly TimeProvider _time = time;
    private DateTimeOffset? _lastIdleLine;

    public void Write(IngestResult result)
    {
        // Elapsed is truncated to whole milliseconds.
        _logger.Log(Level(result), "Transcript ingest: {Files} files, {New} new, {Updated} updated, {Projects} projects in {Ms} ms",
            result.Files, result.New, result.Updated, result.Projects, (long)result.Elapsed.TotalMilliseconds);
    }

    private LogLevel Level(IngestResult result)
    {
        if (result.New > 0 || result.Updated > 0)
        {
            // A pass with changes clears the idle timestamp, so the next idle pass is logged at
            // Information again.
            _lastIdleLine = null;
            return LogLevel.Information;
        }

        var now = _time.GetUtcNow();
        // Example: idle passes at 10:00, 10:30 and 11:00 log at Information, Debug and
        // Information, because exactly one hour is not less than IdleInterval.
        if (_lastIdleLine is { } lastLine && now - lastLine < IdleInterval)
        {
            return LogLevel.Debug;
        }

        _lastIdleLine = now;
        return LogLevel.Information;
    }

    private static readonly TimeSpan IdleInterval = TimeSpan.FromHours(1);
}
