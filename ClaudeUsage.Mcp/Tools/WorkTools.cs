using System.ComponentModel;
using ClaudeUsage.Mcp.Arguments;
using ClaudeUsage.Mcp.Projects;
using ClaudeUsage.Mcp.Queries;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace ClaudeUsage.Mcp.Tools;

/// <summary>
/// Records named jobs of a session with their start and finish times, so their token windows can be
/// measured after the conversation transcript behind them was compacted.
/// </summary>
[McpServerToolType]
internal sealed class WorkTools(WorkQuery work, SessionEnvironment session, TimeZoneInfo zone)
{
    /// <summary>
    /// The description of the start_work tool. Tells the model to call it when a job begins, in its language.
    /// </summary>
    public const string StartWorkDescription =
        "Records the start of a job in the session's project, such as a phase step, a fix batch, a review "
        + "or a merge, so its window survives a context compaction. Call it when such a job begins, with a "
        + "short name (for example \"Phase 4 step 3\" or \"Fix batch 2\"), and call finish_work when it is "
        + "done. Several jobs of one project may be open at once, such as a fix batch inside a phase step. "
        + "Answers the job's id, name, project and start time (local with its offset); keep the id to finish "
        + "this job later. Without path the session's project (CLAUDE_PROJECT_DIR) is used. Writes only to "
        + "the local ClaudeUsage database.";

    /// <summary>
    /// The description of the finish_work tool.
    /// </summary>
    public const string FinishWorkDescription =
        "Records the end of a job begun with start_work and returns its token figures: the job's id, name, "
        + "project, start and finish time, and under tokens the same answer as get_token_usage for the window "
        + "from the start to the finish (tokens of the main session and its subagents, per model, sessions, "
        + "weekly percent at both ends). With id that job is finished; without id the newest open job of the "
        + "session's project. An error names the id or the project when no such job is open. Writes only to "
        + "the local ClaudeUsage database.";

    /// <summary>
    /// The description of the list_work tool.
    /// </summary>
    public const string ListWorkDescription =
        "Lists the jobs recorded with start_work in a project, newest first, as rows for a usage table (such "
        + "as a docs/token-usage.md): each with id, name, start, finish (null while open) and, once finished, "
        + "under tokens the same answer as get_token_usage for its window (null while open). Without since "
        + "every job is listed. Without path the session's project (CLAUDE_PROJECT_DIR) is used. Times are "
        + "local with their offset. Reads the local ClaudeUsage database.";

    /// <summary>Help for the name parameter, in its language.</summary>
    public const string NameDescription = "A short name of the job, for example \"Phase 4 step 3\".";

    /// <summary>Help for the id parameter, in its language.</summary>
    public const string IdDescription =
        "The id start_work answered. Without it the newest open job of the project is finished.";

    /// <summary>Help for the since parameter, in its language.</summary>
    public const string SinceDescription =
        "Lists only jobs started at or after this time, ISO 8601, for example 2026-11-20 or "
        + "2026-11-20T09:00 (local time). Without it every job is listed.";

    /// <summary>
    /// Starts a named job in a Claude Code project.
    /// </summary>
    /// <param name="name">A short name of the job, for example "Phase 4 step 3".</param>
    /// <param name="path">The project path on this computer. Defaults to the session's project root.</param>
    [McpServerTool(
        Name = "start_work",
        Title = "Start a job",
        ReadOnly = false,
        Destructive = false,
        Idempotent = false,
        OpenWorld = false,
        UseStructuredContent = true,
        OutputSchemaType = typeof(Answers.StartedWorkAnswer))]
    [Description(StartWorkDescription)]
    public CallToolResult StartWork(
        [Description(NameDescription)] string name,
        [Description(TokenTools.PathDescription)] string? path = null) =>
        ToolResults.From(() => work.Start(name, session.PathOr(path), session.DistroName));

    /// <summary>
    /// Ends a job begun with start_work and returns its token figures.
    /// </summary>
    /// <param name="id">The id start_work answered. Without it the newest open job of the project is finished.</param>
    /// <param name="path">The project path on this computer. Defaults to the session's project root.</param>
    [McpServerTool(
        Name = "finish_work",
        Title = "Finish a job",
        ReadOnly = false,
        Destructive = false,
        Idempotent = false,
        OpenWorld = false,
        UseStructuredContent = true,
        OutputSchemaType = typeof(Answers.WorkAnswer))]
    [Description(FinishWorkDescription)]
    public CallToolResult FinishWork(
        [Description(IdDescription)] long? id = null,
        [Description(TokenTools.PathDescription)] string? path = null) =>
        ToolResults.From(() => work.Finish(id, session.PathOr(path), session.DistroName));

    /// <summary>
    /// Lists the jobs of a project, each with its token figures once its job is finished.
    /// </summary>
    /// <param name="path">The project path on this computer. Defaults to the session's project root.</param>
    /// <param name="since">Lists only jobs started at or after this time, ISO 8601. Without it every job is listed.</param>
    [McpServerTool(
        Name = "list_work",
        Title = "Jobs of a project",
        ReadOnly = true,
        Idempotent = true,
        OpenWorld = false,
        UseStructuredContent = true,
        OutputSchemaType = typeof(Answers.WorkListAnswer))]
    [Description(ListWorkDescription)]
    public CallToolResult ListWork(
        [Description(TokenTools.PathDescription)] string? path = null,
        [Description(SinceDescription)] string? since = null) =>
        ToolResults.From(() => work.List(
            session.PathOr(path),
            session.DistroName,
            string.IsNullOrWhiteSpace(since) ? null : TimeArgument.Parse(nameof(since), since, zone)));
}
