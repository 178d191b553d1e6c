/*
 * Points every context at the same SQLite file: the DI registration reuses ConnectionString, and
 * Migrate builds its own short-lived context to apply pending migrations.
 */
using Microsoft.EntityFrameworkCore;

namespace ClaudeUsage.Data;

/// <summary>
/// Builds the store's connection string and brings a database in line with the model.
/// </summary>
public static class UsageDatabase
{
    public static string ConnectionString(DataPaths paths)
        => $"Data Source={paths.DatabasePath}";

    /// <summary>
    /// Creates the data folder and migrates the database, then switches it to WAL.
    /// </summary>
    public static void Migrate(DataPaths paths)
    {
        // SQLite creates a missing database file but not missing folders.
        Directory.CreateDirectory(paths.Root);

        var options = new DbContextOptionsBuilder<UsageDbContext>()
            .UseSqlite(ConnectionString(paths))
            .Options;

        using var db = new UsageDbContext(options);
        db.Database.Migrate();

        // WAL mode is stored in the database file itself, so later connections keep it.
        db.Database.ExecuteSqlRaw("PRAGMA journal_mode=WAL;");
    }
}
