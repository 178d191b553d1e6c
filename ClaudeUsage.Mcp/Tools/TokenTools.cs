/*
 * Exposes token counting as the get_token_usage MCP tool. The description constants are the text
 * the host receives for the tool and its parameters. The tool resolves the project path from the
 * session, parses since and until in the injected zone, and passes them to TokenQuery. The result,
 * or the reason there is none, comes back through ToolResults.From.
 */
using System.ComponentModel;
using ClaudeUsage.Mcp.Arguments;
using ClaudeUsage.Mcp.Projects;
using ClaudeUsage.Mcp.Queries;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace ClaudeUsage.Mcp.Tools;

/// <summary>
/// Marks the class so WithToolsFromAssembly finds its tools.
/// </summary>
[McpServerToolType]
internal sealed class TokenTools
{
    public const string GetTokenUsageDescription =
        "Counts the tokens Claude Code used in one project within a time window, from the " +
        "transcripts ClaudeUsage has read: input, output, cache write and cache read tokens " +
        "and their total, split into the main session and its subagents and per model, the " +
        "number of sessions, and the weekly usage percent at the start and the end of the " +
        "window. For a job's figures, pass the time the job started as since and the time it " +
        "finished as until (until defaults to now). Without path the session's project " +
        "(CLAUDE_PROJECT_DIR) is used. Times are ISO 8601; a time without an offset is local " +
        "time, and the answer gives local times with their offset. ClaudeUsage reads the " +
        "transcripts every few minutes: transcriptsReadAt says when it last read them, so the " +
        "last minutes of the window may not be counted yet. Reads the local ClaudeUsage " +
        "database; it does not call the Claude API.";

    public const string SinceDescription =
        "Start of the window, ISO 8601, for example 2026-11-20T09:00 (local time) or " +
        "2026-11-20T09:00:00+01:00. Messages at or after it count.";

    public const string UntilDescription =
        "End of the window, ISO 8601 as since; messages before it count. Defaults to now.";

    public const string PathDescription =
        "The project folder (Windows, or Linux in a WSL session). Defaults to the session's " +
        "project root.";

    private readonly TokenQuery _tokens;
    private readonly SessionEnvironment _session;
    private readonly TimeZoneInfo _zone;

    public TokenTools(TokenQuery tokens, SessionEnvironment session, TimeZoneInfo zone)
    {
        _tokens = tokens;
        _session = session;
        _zone = zone;
    }

    /// <summary>
    /// ReadOnly, Idempotent and OpenWorld are hints for the host. UseStructuredContent with
    /// OutputSchemaType publishes a schema built from TokenAnswer alongside the text.
    /// </summary>
    [McpServerTool(Name = "get_token_usage", Title = "Claude Code tokens of a project",
        ReadOnly = true, Idempotent = true, OpenWorld = false,
        UseStructuredContent = true, OutputSchemaType = typeof(Answers.TokenAnswer))]
    [Description(GetTokenUsageDescription)]
    public CallToolResult GetTokenUsage(
        [Description(SinceDescription)] string since,
        [Description(UntilDescription)] string? until = null,
        [Description(PathDescription)] string? path = null)
    {
        // Parsing happens inside the lambda, so an AnswerException raised while reading a time
        // becomes an error result like a failing query. A blank or whitespace until, such as "  ",
        // is passed as null rather than parsed.
        return ToolResults.From(() => _tokens.Run(
            _session.PathOr(path), _session.DistroName,
            TimeArgument.Parse(nameof(since), since, _zone),
            string.IsNullOrWhiteSpace(until) ? null : TimeArgument.Parse(nameof(until), until, _zone)));
    }
}
