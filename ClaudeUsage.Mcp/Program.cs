/*
 * Picks the data paths under the local application data folder and runs the database migration
 * before either mode starts. With no arguments it runs the stdio tool server until it stops and
 * returns 0. With any argument it builds the same service registrations and hands the resolved
 * queries, session, zone and console writers to CommandLine, whose result becomes the exit code.
 */
using ClaudeUsage.Data;
using ClaudeUsage.Mcp;
using ClaudeUsage.Mcp.Projects;
using ClaudeUsage.Mcp.Queries;
using Microsoft.Extensions.DependencyInjection;

// ClaudeUsage.Mcp.exe is one binary with two modes: with no arguments it serves the MCP tools
// over stdio; with arguments it answers the command given. The answer is printed on standard
// output, its errors on standard error, and the exit code says how it went.
var paths = DataPaths.Release(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
UsageDatabase.Migrate(paths);

if (args.Length == 0)
{
    await McpServerHost.RunAsync(paths);
    return 0;
}

// The provider is disposed when the program returns, after Run has printed its answer.
using var provider = new ServiceCollection().AddClaudeUsageMcp(paths).BuildServiceProvider();
var command = new CommandLine(
    provider.GetRequiredService<UsageQuery>(),
    provider.GetRequiredService<TokenQuery>(),
    provider.GetRequiredService<WorkQuery>(),
    provider.GetRequiredService<SessionEnvironment>(),
    provider.GetRequiredService<TimeZoneInfo>(),
    Console.Out,
    Console.Error);
return command.Run(args);
