namespace ClaudeUsage.Data.Entities;

/// <summary>
/// One distinct usage reply body, stored once per hash.
/// </summary>
public sealed class RawUsageResponse
{
    public long Id { get; set; }
    public string Sha256 { get; set; } = "";
    public string Body { get; set; } = "";
    public DateTimeOffset FirstSeenAt { get; set; }
}
