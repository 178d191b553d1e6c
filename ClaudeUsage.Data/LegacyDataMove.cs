/*
 * Moves the settings and cache files from the legacy folder into their current locations. A file
 * already at its new location is never overwritten, and a failed move is only logged.
 */
using Microsoft.Extensions.Logging;

namespace ClaudeUsage.Data;

public static class LegacyDataMove
{
    public static void Run(string legacyRoot, DataPaths paths, ILogger logger)
    {
        // File.Move needs the target folder to exist, so the root is created first; in debug this
        // also creates the release root, which is where the cache moves to.
        Directory.CreateDirectory(paths.Root);

        MoveIfAbsent(Path.Combine(legacyRoot, Path.GetFileName(paths.SettingsPath)), paths.SettingsPath, logger);
        MoveIfAbsent(Path.Combine(legacyRoot, Path.GetFileName(paths.CachePath)), paths.CachePath, logger);
    }

    private static void MoveIfAbsent(string from, string to, ILogger logger)
    {
        // Skipping when the target exists makes repeat runs do nothing and lets newer files win.
        if (!File.Exists(from) || File.Exists(to)) return;

        try
        {
            File.Move(from, to);
            logger.LogInformation("Moved {From} to {To}", from, to);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not move {From} to {To}; continuing without it", from, to);
        }
    }
}
