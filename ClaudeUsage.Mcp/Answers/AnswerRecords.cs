/*
 * Defines the records that tool answers are serialized into, plus one helper that decides whether
 * a weekly percent still holds. WeeklyFigures, ScopedFigures and ExtraUsageFigures carry usage
 * figures as they are. ExtraUsageFigures leaves out any null field when written, so a disabled
 * pool serializes as just its switch. WeeklyPercentAt.From returns a rounded percent only while
 * the window's reset time is strictly later than the moment of serving. At a reset time of 10:00
 * served at 10:00 or later, it returns null. WorkAnswer and WorkListRow both build from a
 * WorkRecord and shift its instants into the supplied zone. WorkAnswer accepts only finished
 * records. WorkListRow also accepts open ones and leaves their finish null.
 */
namespace ClaudeUsage.Mcp.Answers;

using System.Text.Json.Serialization;

using ClaudeUsage.Data.Entities;

/// <summary>
/// The weekly ceiling as an answer carries it.
/// Percent may pass 100; the figure is kept as it is.
/// </summary>
/// <param name="Percent">How much of the weekly allowance is used, 0 to 100 and beyond.</param>
/// <param name="ResetsAt">When the weekly window clears; null when unknown.</param>
/// <param name="WindowStart">The start of the weekly window; null when unknown.</param>
internal sealed record WeeklyFigures(double Percent, DateTimeOffset? ResetsAt, DateTimeOffset? WindowStart);

/// <summary>
/// One named ceiling inside the weekly window, as the latest sample allows.
/// ShareOfWeeklyPercent is how much of the weekly ceiling this ceiling is capable of using once
/// its own full allowance is spent; it is null when not known.
/// </summary>
/// <param name="Name">The ceiling's name.</param>
/// <param name="Percent">How much of this ceiling is used, 0 to 100 and beyond.</param>
/// <param name="ResetsAt">When this ceiling clears; null when unknown.</param>
/// <param name="ShareOfWeeklyPercent">How much of the weekly ceiling this ceiling can use at full spend.</param>
internal sealed record ScopedFigures(
    string Name,
    double Percent,
    DateTimeOffset? ResetsAt,
    double? ShareOfWeeklyPercent);

/// <summary>
/// The extra-usage pool. Fields that are null are omitted when the answer is written,
/// so a pool that is off carries only its switch.
/// </summary>
/// <param name="Enabled">Whether the extra-usage pool is switched on; the rest of the fields follow it.</param>
/// <param name="MonthlyLimit">The pool's monthly ceiling, when the pool is enabled.</param>
/// <param name="UsedCredits">How much of the pool is used, when the pool is enabled.</param>
/// <param name="Percent">How much of the pool is used as a percent, when the pool is enabled.</param>
/// <param name="Currency">The pool's currency, when the pool is enabled.</param>
internal sealed record ExtraUsageFigures(
    bool Enabled,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? MonthlyLimit = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? UsedCredits = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] double? Percent = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Currency = null);

/// <summary>
/// The weekly window's percent reckoned at the moment the answer is served, not the figure a
/// reading carried forward from when it was taken.
/// A window whose clearing time has passed has already cleared; an answer that bore it through
/// would call a spent week nearly full until the next sample happened to arrive.
/// </summary>
internal static class WeeklyPercentAt
{
    /// <summary>
    /// The window's percent at <paramref name="at"/>: null when either the reading or a known
    /// future clearing time is absent, otherwise the carried value rounded by Rounding.Percent.
    /// </summary>
    public static double? From(double? utilization, DateTimeOffset? resetsAt, DateTimeOffset at) =>
        utilization is { } percent && resetsAt is { } resetsAtTime && resetsAtTime > at
            ? Rounding.Percent(percent)
            : null;
}

/// <summary>
/// A named piece of work reduced to what an answer carries across MCP: identity, the local
/// span it covers, and the tokens that fell inside it. Never an open record.
/// </summary>
/// <param name="Id">The record's identifier.</param>
/// <param name="Name">The record's name.</param>
/// <param name="Project">The project the record belongs to.</param>
/// <param name="StartedAt">When the record began, in the host's local zone.</param>
/// <param name="FinishedAt">When the record ended, in the host's local zone.</param>
/// <param name="Tokens">The tokens that fell inside the record's span.</param>
internal sealed record WorkAnswer(
    long Id,
    string Name,
    string Project,
    DateTimeOffset StartedAt,
    DateTimeOffset FinishedAt,
    TokenAnswer Tokens)
{
    /// <summary>
    /// Reduces a closed record to an answer in the host's local zone.
    /// </summary>
    /// <param name="record">The closed record.</param>
    /// <param name="tokens">The tokens that fell inside the record's span.</param>
    /// <param name="zone">The host's local zone.</param>
    /// <returns>The answer.</returns>
    public static WorkAnswer From(WorkRecord record, TokenAnswer tokens, TimeZoneInfo zone)
    {
        // The pattern both rejects an open record, one whose FinishedAt is null, and binds the
        // finish as a non-null value. WorkAnswer.FinishedAt is not nullable, so an open record has
        // no answer of this shape; WorkListRow.From is the path that tolerates one.
        if (record.FinishedAt is not { } finishedAt)
        {
            // Throwing here makes a finished record a precondition of this factory, and the
            // parameter name points the error at the record argument. Nothing is half-built: the
            // check runs before any field is read.
            throw new ArgumentException("The record is still open.", nameof(record));
        }

        // TimeZoneInfo.ConvertTime keeps each instant and only changes the offset it is shown in.
        // For example, 14:00 +00:00 converted into a zone at +02:00 reads 16:00 +02:00. Each
        // instant takes the offset in force at that moment, so a record that spans a
        // daylight-saving change can show different offsets on its start and finish. The project
        // is carried by its Key, read through record.Project, so that navigation must be present
        // when this runs.
        return new WorkAnswer(
            record.Id,
            record.Name,
            record.Project.Key,
            TimeZoneInfo.ConvertTime(record.StartedAt, zone),
            TimeZoneInfo.ConvertTime(finishedAt, zone),
            tokens);
    }
}

/// <summary>
/// The records of one project, each stamped in the host's local zone.
/// </summary>
/// <param name="Project">The project the records belong to.</param>
/// <param name="Records">The records.</param>
internal sealed record WorkListAnswer(string Project, IReadOnlyList<WorkListRow> Records);

/// <summary>
/// One row of a work list, without the project the list already names. A still-open record
/// carries no finish.
/// </summary>
/// <param name="Id">The record's identifier.</param>
/// <param name="Name">The record's name.</param>
/// <param name="StartedAt">When the record began, in the host's local zone.</param>
/// <param name="FinishedAt">When the record ended, in the host's local zone; absent while open.</param>
/// <param name="Tokens">The tokens that fell inside the record's span.</param>
internal sealed record WorkListRow(
    long Id,
    string Name,
    DateTimeOffset StartedAt,
    DateTimeOffset? FinishedAt,
    TokenAnswer? Tokens)
{
    /// <summary>
    /// Stamps a record into the host's local zone, omitting the finish it does not have.
    /// </summary>
    /// <param name="record">The record.</param>
    /// <param name="tokens">The tokens that fell inside the record's span; null while open.</param>
    /// <param name="zone">The host's local zone.</param>
    /// <returns>The row.</returns>
    public static WorkListRow From(WorkRecord record, TokenAnswer? tokens, TimeZoneInfo zone) =>
        new(
            record.Id,
            record.Name,
            TimeZoneInfo.ConvertTime(record.StartedAt, zone),
            record.FinishedAt is { } finishedAt
                ? TimeZoneInfo.ConvertTime(finishedAt, zone)
                : null,
            tokens);
}
