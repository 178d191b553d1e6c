/*
 * Sets up one throwaway profile per test. It holds a temp folder with a fully migrated database,
 * the MCP service graph built over it with a fixed session environment, and a transcript folder
 * that Ingest appends to. Tests put data in through Ingest, using lines from Line, or through
 * SnapshotStore, using bodies from UsageBody, and read it back through Get. Dispose must run last,
 * releasing the provider and pooled connections before deleting the folder.
 */
using ClaudeUsage.Data;
using ClaudeUsage.Ingest;
using ClaudeUsage.Mcp;
using ClaudeUsage.Mcp.Projects;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging.Abstractions;

namespace ClaudeUsage.Tests;

/// <summary>
/// A scratch profile: a migrated database, a transcript folder, and the services that ClaudeUsage.Mcp joins.
/// </summary>
internal sealed class Scratch : IDisposable
{
    /// <summary>
    /// The project folder that every transcript line reports as cwd and that the session
    /// environment hands out.
    /// </summary>
    public const string ProjectDir = "/work/app";

    public Scratch()
    {
        Root = Directory.CreateTempSubdirectory("claude-usage-").FullName;
        Paths = DataPaths.Release(Root);
        UsageDatabase.Migrate(Paths);
        // The registered SessionEnvironment is removed and replaced by one that answers ProjectDir
        // for the project-folder variable and null for any other name.
        Provider = new ServiceCollection()
            .AddLogging()
            .AddClaudeUsageMcp(Paths)
            .RemoveAll<SessionEnvironment>()
            .AddSingleton(new SessionEnvironment(name => name == SessionEnvironment.ProjectDirVariable ? ProjectDir : null))
            .BuildServiceProvider();
    }

    public string Root { get; }
    public DataPaths Paths { get; }
    public ServiceProvider Provider { get; }
    public string Transcripts => Path.Combine(Root, ".claude", "projects");

    public T Get<T>() where T : notnull => Provider.GetRequiredService<T>();

    /// <summary>Appends assistant lines to a transcript and runs the real ingestor over the scratch profile.</summary>
    public IngestResult Ingest(params string[] lines)
    {
        // The folder name is ProjectDir with each slash turned into a dash. AppendAllLines adds to
        // the same session file on every call, so a second call grows the file.
        var file = Path.Combine(Transcripts, "-work-app", "session.jsonl");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.AppendAllLines(file, lines);
        // A fresh discovery and ingestor are built on each call, and the TranscriptStore is taken
        // from the provider so the ingest writes into the scratch database. The WSL folder given
        // lies under Root but is never created.
        var discovery = new TranscriptSourceDiscovery(
            new WslDistributions(NullLogger<WslDistributions>.Instance, Path.Combine(Root, "no-wsl")),
            Root, Root, NullLogger<TranscriptSourceDiscovery>.Instance);
        var ingestor = new TranscriptIngestor(discovery, new ProjectKeyResolver(), Get<TranscriptStore>(),
            NullLogger<TranscriptIngestor>.Instance);
        return ingestor.RunOnce(CancellationToken.None);
    }

    /// <summary>
    /// The triple-dollar raw string interpolates only inside {{{ }}}, so single braces stay literal
    /// JSON. Input, cache write and cache read are fixed at 10, 3 and 100, and final false writes a
    /// null stop_reason.
    /// </summary>
    public static string Line(string id, string at, long output, bool final = true, string model = "claude-test") =>
        $$$"""{"type":"assistant","sessionId":"s1","timestamp":"{{{at}}}","cwd":"{{{ProjectDir}}}","message":{"id":"{{{id}}}","model":"{{{model}}}","stop_reason":{{{(final ? "\"end_turn\"" : "null")}}},"usage":{"input_tokens":10,"output_tokens":{{{output}}},"cache_creation_input_tokens":3,"cache_read_input_tokens":100} } }""";

    /// <summary>
    /// The five-hour figure is always 12.5 and resets six days before the weekly reset.
    /// </summary>
    public static string UsageBody(double weekly, DateTimeOffset resetsAt) =>
        $$$"""{"five_hour":{"utilization":12.5,"resets_at":"{{{resetsAt.AddDays(-6):O}}}"},"seven_day":{"utilization":{{{weekly}}},"resets_at":"{{{resetsAt:O}}}"}}""";

    public void Dispose()
    {
        // The provider is disposed and the connection pools cleared before the folder, with its
        // database file, is deleted.
        Provider.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(Root, recursive: true);
    }
}
