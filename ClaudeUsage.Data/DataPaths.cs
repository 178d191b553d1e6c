/*
 * Builds the folder and file locations the tracker uses under a given local app data folder.
 * Release keeps the database, settings, cache and logs together in one data folder. Debug moves
 * only the database and settings into a dev subfolder and keeps pointing at the release cache and
 * log folder.
 */
namespace ClaudeUsage.Data;

public sealed record DataPaths(
    string Root,
    string DatabasePath,
    string SettingsPath,
    string CachePath,
    bool CacheIsReadOnly,
    string LogDirectory)
{
    private const string DataFolderName = "ClaudeUsageData";
    private const string LegacyFolderName = "ClaudeUsage";
    private const string DatabaseFileName = "claude-usage.db";
    private const string SettingsFileName = "settings.json";
    private const string CacheFileName = "usage-cache.json";
    private const string LogFolderName = "Logs";

    public static DataPaths Release(string localAppData)
    {
        var root = Path.Combine(localAppData, DataFolderName);

        return new DataPaths(
            root,
            Path.Combine(root, DatabaseFileName),
            Path.Combine(root, SettingsFileName),
            Path.Combine(root, CacheFileName),
            CacheIsReadOnly: false,
            LogDirectory: Path.Combine(root, LogFolderName));
    }

    public static DataPaths Debug(string localAppData)
    {
        var release = Release(localAppData);
        var devRoot = Path.Combine(release.Root, "dev");

        // The debug set reuses the release cache path but sets CacheIsReadOnly to true; nothing in
        // this record enforces that flag, so callers must check it before writing.
        return new DataPaths(
            devRoot,
            Path.Combine(devRoot, DatabaseFileName),
            Path.Combine(devRoot, SettingsFileName),
            CachePath: release.CachePath,
            CacheIsReadOnly: true,
            LogDirectory: release.LogDirectory);
    }

    /// <summary>
    /// The legacy root sits beside the data folder, not inside it, for example
    /// localAppData\ClaudeUsage next to localAppData\ClaudeUsageData.
    /// </summary>
    public static string LegacyRoot(string localAppData) => Path.Combine(localAppData, LegacyFolderName);
}
