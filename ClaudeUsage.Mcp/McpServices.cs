/*
 * Registers the services both modes resolve, so the tools and the command line use the same
 * queries, clock, zone and session.
 */
using ClaudeUsage.Data;
using ClaudeUsage.Mcp.Projects;
using ClaudeUsage.Mcp.Queries;
using Microsoft.Extensions.DependencyInjection;

namespace ClaudeUsage.Mcp;

/// <summary>
/// The MCP server's services.
/// </summary>
internal static class McpServices
{
    /// <summary>
    /// Registers the data the tools read, the clock, the time zone, the session and the queries.
    /// </summary>
    public static IServiceCollection AddClaudeUsageMcp(this IServiceCollection services, DataPaths paths)
    {
        services.AddClaudeUsageData(paths);
        services.AddSingleton(TimeProvider.System);
        // The local zone is read once here and the same instance is used for every later request.
        services.AddSingleton(TimeZoneInfo.Local);

        // The session the program was launched for, and the queries built over it.
        services.AddSingleton(SessionEnvironment.Process);
        // Each query is a singleton, so one instance serves every tool call and command.
        services.AddSingleton<UsageQuery>();
        services.AddSingleton<TokenQuery>();
        services.AddSingleton<WorkQuery>();

        return services;
    }
}
