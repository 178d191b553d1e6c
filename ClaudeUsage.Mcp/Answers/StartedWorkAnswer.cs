/*
 * Builds the reply for a started work record. ConvertTime keeps the same instant and only changes
 * the offset to the caller's zone, so the start is shown in local time.
 */
using ClaudeUsage.Data.Entities;

namespace ClaudeUsage.Mcp.Answers;

/// <summary>
/// Just the record's identity, its project and its start, in the caller's time zone.
/// </summary>
internal sealed record StartedWorkAnswer(long Id, string Name, string Project, DateTimeOffset StartedAt)
{
    public static StartedWorkAnswer From(WorkRecord record, TimeZoneInfo zone) => new(
        record.Id,
        record.Name,
        record.Project.Key,
        TimeZoneInfo.ConvertTime(record.StartedAt, zone));
}
