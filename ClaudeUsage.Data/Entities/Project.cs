namespace ClaudeUsage.Data.Entities;

/// <summary>
/// A project that transcripts were recorded in, under its remote or folder key.
/// </summary>
public sealed class Project
{
    public long Id { get; set; }
    public string Key { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public DateTimeOffset FirstSeenAt { get; set; }
}
