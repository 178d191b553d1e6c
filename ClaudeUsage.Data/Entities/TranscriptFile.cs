namespace ClaudeUsage.Data.Entities;

/// <summary>
/// How far one transcript file has been read.
/// </summary>
public sealed class TranscriptFile
{
    public long Id { get; set; }
    public string Path { get; set; } = "";
    public string Source { get; set; } = "";
    public long Offset { get; set; }
    public DateTimeOffset LastReadAt { get; set; }
}
