namespace ClaudeUsage.Ingest;

/// The grouping identity behind a transcript's working directory. Key is the
/// normalised remote URL, or the directory path itself where there is no
/// remote; DisplayName is its last segment.
public sealed record ProjectKey(string Key, string DisplayName);
