/*
 * Drives the command line and the MCP tool classes against a fresh scratch profile and checks
 * their JSON answers and exit codes. Each test first fills the database through the real paths:
 * SnapshotStore.Record for usage polls, or Scratch.Ingest for transcript lines. It then answers
 * through Run, which captures stdout and stderr, or through Tool<T>, which builds a tool from the
 * scratch services. Answer unwraps a tool result, so commands and tools are checked by the same
 * JSON property reads.
 */
using System.Text.Json;
using ClaudeUsage.Data;
using ClaudeUsage.Mcp;
using ClaudeUsage.Mcp.Projects;
using ClaudeUsage.Mcp.Queries;
using ClaudeUsage.Mcp.Tools;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Protocol;

namespace ClaudeUsage.Tests;

/// <summary>
/// Each tool and each command of ClaudeUsage.Mcp, answered from a scratch database that the real
/// ingestor and SnapshotStore filled.
/// </summary>
public sealed class McpJobTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own database and folder,
    /// and Dispose removes them again.
    /// </summary>
    private readonly Scratch _scratch = new();

    public void Dispose() => _scratch.Dispose();

    /// <summary>
    /// Builds the command line from the same scratch services the tools use, with in-memory writers
    /// in place of the console. It returns the exit code together with everything written to each
    /// stream.
    /// </summary>
    private (int Code, string Out, string Err) Run(params string[] args)
    {
        var stdout = new StringWriter();
        var stderr = new StringWriter();
        var code = new CommandLine(_scratch.Get<UsageQuery>(), _scratch.Get<TokenQuery>(), _scratch.Get<WorkQuery>(),
            _scratch.Get<SessionEnvironment>(), _scratch.Get<TimeZoneInfo>(), stdout, stderr).Run(args);
        return (code, stdout.ToString(), stderr.ToString());
    }

    /// <summary>
    /// ActivatorUtilities fills the constructor from the provider, so a tool class need not itself
    /// be registered to be built.
    /// </summary>
    private T Tool<T>() => ActivatorUtilities.CreateInstance<T>(_scratch.Provider);

    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    /// <summary>
    /// Fails the test unless IsError is false or null. It then reads the first content block as
    /// text and parses it; a non-text block throws on the cast.
    /// </summary>
    private static JsonElement Answer(CallToolResult result)
    {
        Assert.NotEqual(true, result.IsError);
        return Json(((TextContentBlock)result.Content[0]).Text);
    }

    /// <summary>
    /// Stores one poll five minutes in the past whose weekly reset lies two days ahead;
    /// Scratch.UsageBody fixes the five-hour figure at 12.5.
    /// </summary>
    private void RecordUsage(double weekly) =>
        _scratch.Get<SnapshotStore>().Record(DateTimeOffset.UtcNow.AddMinutes(-5),
            Scratch.UsageBody(weekly, DateTimeOffset.UtcNow.AddDays(2)));

    [Fact]
    public void Usage_command_prints_the_newest_snapshot()
    {
        // Two polls are stored in order, and the answer must carry 40 from the later one, not 30.
        RecordUsage(30);
        RecordUsage(40);

        var (code, stdout, _) = Run("usage");

        Assert.Equal(CommandLine.Ok, code);
        var answer = Json(stdout);
        Assert.Equal(40, answer.GetProperty("weekly").GetProperty("percent").GetDouble());
        Assert.Equal(12.5, answer.GetProperty("fiveHour").GetProperty("percent").GetDouble());
        Assert.Equal(6, answer.GetProperty("dailyCap").GetProperty("day").GetInt32());
    }

    [Fact]
    public void Usage_without_a_snapshot_is_an_answer_error()
    {
        // No poll has been recorded in the fresh database.
        var (code, stdout, stderr) = Run("usage");

        Assert.Equal(CommandLine.AnswerError, code);
        Assert.Empty(stdout);
        Assert.Contains(UsageQuery.NotPolledMessage, stderr);
    }

    [Fact]
    public void Get_usage_tool_answers_the_snapshot()
    {
        RecordUsage(55);

        var answer = Answer(Tool<UsageTools>().GetUsage());

        Assert.Equal(55, answer.GetProperty("weekly").GetProperty("percent").GetDouble());
    }

    [Fact]
    public void Tokens_command_prints_the_figures_of_the_transcript()
    {
        // Every line carries 10 input, 3 cache-write and 100 cache-read tokens. m3 lies after the
        // until instant and must be left out.
        _scratch.Ingest(
            Scratch.Line("m1", "2026-11-20T09:00:00Z", 40),
            Scratch.Line("m2", "2026-11-20T10:00:00Z", 60, model: "claude-other"),
            Scratch.Line("m3", "2026-11-21T09:00:00Z", 500));

        var (code, stdout, _) = Run("tokens", "--since", "2026-11-20T00:00Z", "--until", "2026-11-21T00:00Z");

        Assert.Equal(CommandLine.Ok, code);
        var main = Json(stdout).GetProperty("main");
        // Only m1 and m2 fall in the window, summed across both models: input 10+10=20, output
        // 40+60=100, cache write 3+3=6, cache read 100+100=200.
        Assert.Equal(20, main.GetProperty("input").GetInt64());
        Assert.Equal(100, main.GetProperty("output").GetInt64());
        Assert.Equal(6, main.GetProperty("cacheWrite").GetInt64());
        Assert.Equal(200, main.GetProperty("cacheRead").GetInt64());
        // One entry each is expected for claude-test and claude-other.
        Assert.Equal(2, Json(stdout).GetProperty("byModel").GetArrayLength());
    }

    [Fact]
    public void Get_token_usage_tool_answers_the_window()
    {
        _scratch.Ingest(Scratch.Line("m1", "2026-11-20T09:00:00Z", 40));

        var answer = Answer(Tool<TokenTools>().GetTokenUsage("2026-11-20T00:00Z"));

        Assert.Equal(40, answer.GetProperty("main").GetProperty("output").GetInt64());
        // The single line's sessionId s1 counts as one session.
        Assert.Equal(1, answer.GetProperty("sessions").GetInt32());
        // A Windows session may pass an empty distro: the folder is still one of Windows.
        var empty = _scratch.Get<TokenQuery>().Run(Scratch.ProjectDir, "", DateTimeOffset.Parse("2026-11-20T00:00Z"));
        Assert.Equal(40, empty.Main.Output);
    }

    [Fact]
    public void Work_tools_start_finish_and_list_a_job()
    {
        // A line is ingested first, so the database holds transcript data for the session's
        // project folder.
        _scratch.Ingest(Scratch.Line("m1", "2026-11-20T09:00:00Z", 40));
        var tools = Tool<WorkTools>();

        var started = Answer(tools.StartWork("Phase 1"));
        // FinishWork with no id closes the open job, and the id check below requires that job to
        // be the one just started.
        var finished = Answer(tools.FinishWork());
        Answer(tools.StartWork("Phase 2"));
        var listed = Answer(tools.ListWork());

        Assert.Equal(started.GetProperty("id").GetInt64(), finished.GetProperty("id").GetInt64());
        // The finished job is expected to hold no output tokens, although m1 was ingested.
        Assert.Equal(0, finished.GetProperty("tokens").GetProperty("main").GetProperty("output").GetInt64());
        var rows = listed.GetProperty("records");
        // The newest job comes first. Phase 2 is still open, so its tokens are null, while the
        // finished Phase 1 carries an object.
        Assert.Equal("Phase 2", rows[0].GetProperty("name").GetString());
        Assert.Equal(JsonValueKind.Null, rows[0].GetProperty("tokens").ValueKind);
        Assert.Equal(JsonValueKind.Object, rows[1].GetProperty("tokens").ValueKind);
    }

    [Fact]
    public void Work_list_command_prints_the_jobs_of_the_path()
    {
        _scratch.Ingest(Scratch.Line("m1", "2026-11-20T09:00:00Z", 40));
        // The job is started in a subfolder, and listing by the project folder must still find it.
        Tool<WorkTools>().StartWork("Review", Scratch.ProjectDir + "/src");

        var (code, stdout, _) = Run("work", "list", "--path", Scratch.ProjectDir);

        Assert.Equal(CommandLine.Ok, code);
        Assert.Equal("Review", Json(stdout).GetProperty("records")[0].GetProperty("name").GetString());
    }

    [Fact]
    public void Finish_work_without_an_open_job_is_an_error()
    {
        _scratch.Ingest(Scratch.Line("m1", "2026-11-20T09:00:00Z", 40));

        // No job with id 99 was ever started.
        var result = Tool<WorkTools>().FinishWork(id: 99);

        Assert.True(result.IsError);
        Assert.Equal(WorkQuery.NotOpenMessage(99), ((TextContentBlock)result.Content[0]).Text);
    }

    [Theory]
    [InlineData("tokens")]
    [InlineData("tokens", "--since", "yesterday")]
    [InlineData("tokens", "--since", "2026-11-20", "--since", "2026-11-21")]
    [InlineData("work", "list", "--colour", "red")]
    [InlineData("usage", "now")]
    public void Bad_arguments_exit_with_the_usage_line(params string[] args)
    {
        // The cases in order are: tokens with no --since, a --since that is not a time, --since
        // given twice, an unknown option, and a stray word after usage. Each must print nothing to
        // stdout and put the usage line on stderr.
        var (code, stdout, stderr) = Run(args);

        Assert.Equal(CommandLine.UsageError, code);
        Assert.Empty(stdout);
        Assert.Contains(CommandLine.UsageLine, stderr);
    }

    [Fact]
    public void An_unknown_path_names_itself()
    {
        // /elsewhere was never ingested, so the lookup fails as an answer error rather than a
        // usage error, and the message names the path.
        var (code, _, stderr) = Run("work", "list", "--path", "/elsewhere");

        Assert.Equal(CommandLine.AnswerError, code);
        Assert.Contains(ProjectLookup.NoProjectMessage("/elsewhere", null), stderr);
    }
}
