/*
 * Immutable summary of one ingest run's counts and elapsed time.
 */
namespace ClaudeUsage.Ingest;

public sealed record IngestResult(int Files, int New, int Updated, int Projects, System.TimeSpan Elapsed);
