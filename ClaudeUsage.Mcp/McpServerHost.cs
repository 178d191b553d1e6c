/*
 * Builds a generic host whose only output channel on stdout is the MCP stdio transport, registers
 * the shared services, and exposes every tool type in the assembly.
 */
using ClaudeUsage.Data;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;

namespace ClaudeUsage.Mcp;

/// <summary>
/// Serves the MCP tools over stdio, for an MCP host that launches the program.
/// </summary>
internal static class McpServerHost
{
    public static Task RunAsync(DataPaths paths)
    {
        var builder = Host.CreateApplicationBuilder();
        builder.Logging.ClearProviders();
        // A Trace threshold sends every console log line to standard error, leaving standard
        // output to the protocol messages.
        builder.Logging.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace);
        builder.Logging.SetMinimumLevel(LogLevel.Information);
        // Entity Framework Core categories log only Warning and above.
        builder.Logging.AddFilter("Microsoft.EntityFrameworkCore", LogLevel.Warning);

        builder.Services.AddClaudeUsageMcp(paths);
        builder.Services
            .AddMcpServer()
            .WithStdioServerTransport()
            .WithToolsFromAssembly();

        return builder.Build().RunAsync();
    }
}
