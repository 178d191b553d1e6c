/*
 * Registers the data layer as singletons: the paths, a context factory for the same SQLite file
 * UsageDatabase migrates, and three stores.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace ClaudeUsage.Data;

public static class UsageDataServiceCollectionExtensions
{
    public static IServiceCollection AddClaudeUsageData(this IServiceCollection services, DataPaths paths)
    {
        services.AddSingleton(paths);
        // The factory has singleton lifetime like the stores, but each context it creates is a new
        // instance.
        services.AddDbContextFactory<UsageDbContext>(o => o.UseSqlite(UsageDatabase.ConnectionString(paths)), ServiceLifetime.Singleton);
        services.AddSingleton<SnapshotStore>();
        services.AddSingleton<TranscriptStore>();
        services.AddSingleton<WorkStore>();
        return services;
    }
}
