/*
 * Registers the ingest services as singletons, so each provider holds one instance of each;
 * discovery is built by a factory because it also takes the user profile folder and the WSL UNC
 * root as plain values alongside injected services.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ClaudeUsage.Ingest;

public static class IngestServiceCollectionExtensions
{
    private const string WslUncRoot = @"\\wsl.localhost";

    public static IServiceCollection AddClaudeUsageIngest(this IServiceCollection services)
    {
        services.AddSingleton<IWslDistributions, WslDistributions>();
        services.AddSingleton(sp => new TranscriptSourceDiscovery(
            sp.GetRequiredService<IWslDistributions>(),
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
            WslUncRoot,
            sp.GetRequiredService<ILogger<TranscriptSourceDiscovery>>()));
        services.AddSingleton<ProjectKeyResolver>();
        services.AddSingleton<TranscriptIngestor>();
        return services;
    }
}
