/*
 * Checks the rules beneath the commands one at a time, mostly without the MCP services. The
 * migration tests open the SQLite file directly through Tables and Count to see which tables exist
 * and how many rows they hold, one of them on a database stopped at its first migration. The
 * parsing, path and percent tests call static helpers with fixed inputs. The ingest test runs
 * Scratch.Ingest twice over one growing transcript and reads the totals back through TokenQuery.
 */
using ClaudeUsage.Data;
using ClaudeUsage.Mcp.Answers;
using ClaudeUsage.Mcp.Arguments;
using ClaudeUsage.Mcp.Projects;
using ClaudeUsage.Mcp.Queries;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.DependencyInjection;

namespace ClaudeUsage.Tests;

/// <summary>
/// The rules that the jobs rest on: the schema's migrations, time arguments, path matching, the
/// weekly percent and ingest.
/// </summary>
public sealed class RuleTests
{
    /// <summary>
    /// Lists table names from sqlite_master in name order, on a connection of its own that is
    /// closed before returning.
    /// </summary>
    private static List<string> Tables(DataPaths paths)
    {
        using var connection = new SqliteConnection(UsageDatabase.ConnectionString(paths));
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name";
        using var reader = command.ExecuteReader();
        var names = new List<string>();
        while (reader.Read())
        {
            names.Add(reader.GetString(0));
        }

        return names;
    }

    private static long Count(DataPaths paths, string table)
    {
        using var connection = new SqliteConnection(UsageDatabase.ConnectionString(paths));
        connection.Open();
        using var command = connection.CreateCommand();
        // The name goes into the SQL in double quotes, so it is read as an identifier; only the
        // literal table names in this class are passed.
        command.CommandText = $"SELECT COUNT(*) FROM \"{table}\"";
        // SQLite hands back COUNT(*) as a 64-bit integer, so the cast to long holds.
        return (long)command.ExecuteScalar()!;
    }

    [Fact]
    public void Migrate_builds_every_table_on_a_new_file()
    {
        using var scratch = new Scratch();

        // Subset takes the superset first. All six named tables must exist, and further tables,
        // such as the migration history, are allowed.
        Assert.Subset(Tables(scratch.Paths).ToHashSet(),
            new[] { "Projects", "RawUsageResponses", "TranscriptFiles", "TranscriptMessages", "UsageSnapshots", "WorkRecords" }.ToHashSet());
    }

    [Fact]
    public void Migrate_brings_a_file_with_only_the_first_migration_up_to_date_and_keeps_its_rows()
    {
        var root = Directory.CreateTempSubdirectory("claude-usage-").FullName;
        try
        {
            // The test builds its own folder instead of using Scratch, because Scratch migrates
            // the file fully when it is created.
            var paths = DataPaths.Release(root);
            Directory.CreateDirectory(paths.Root);
            var options = new DbContextOptionsBuilder<UsageDbContext>().UseSqlite(UsageDatabase.ConnectionString(paths)).Options;
            using (var db = new UsageDbContext(options))
            {
                // Migrates only up to the named first migration, leaving the later tables out.
                db.GetService<IMigrator>().Migrate("20261005190228_Initial");
            }

            Assert.DoesNotContain("WorkRecords", Tables(paths));
            // The snapshot goes in through the data services on the old schema. The checks below
            // then expect one row in each of UsageSnapshots and RawUsageResponses to survive the
            // upgrade.
            using (var provider = new ServiceCollection().AddClaudeUsageData(paths).BuildServiceProvider())
            {
                provider.GetRequiredService<SnapshotStore>().Record(DateTimeOffset.UtcNow,
                    Scratch.UsageBody(20, DateTimeOffset.UtcNow.AddDays(1)));
            }

            UsageDatabase.Migrate(paths);

            Assert.Contains("WorkRecords", Tables(paths));
            Assert.Contains("TranscriptMessages", Tables(paths));
            Assert.Equal(1, Count(paths, "UsageSnapshots"));
            Assert.Equal(1, Count(paths, "RawUsageResponses"));
        }
        finally
        {
            // Pooled connections can keep the database file open; clearing them first lets the
            // folder be deleted.
            SqliteConnection.ClearAllPools();
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public void Time_arguments_keep_an_offset_take_the_zone_otherwise_and_refuse_what_is_not_a_time()
    {
        // A fixed +1 hour zone with no daylight rules, so the expected offsets do not depend on
        // the machine's zone.
        var zone = TimeZoneInfo.CreateCustomTimeZone("plus-one", TimeSpan.FromHours(1), "plus-one", "plus-one");

        // Surrounding spaces are trimmed, and a time without an offset takes the zone's +1.
        Assert.True(TimeArgument.TryParse(" 2026-11-20T09:00 ", zone, out var local));
        Assert.Equal(new DateTimeOffset(2026, 11, 20, 9, 0, 0, TimeSpan.FromHours(1)), local);
        // A space in place of T, fractional seconds and Z all parse, and Z is kept as UTC: .5
        // becomes 500 ms.
        Assert.True(TimeArgument.TryParse("2026-11-20 09:00:30.5Z", zone, out var utc));
        Assert.Equal(new DateTimeOffset(2026, 11, 20, 9, 0, 30, 500, TimeSpan.Zero), utc);
        // A bare date means midnight in the zone.
        Assert.True(TimeArgument.TryParse("2026-11-20", zone, out var day));
        Assert.Equal(new DateTimeOffset(2026, 11, 20, 0, 0, 0, TimeSpan.FromHours(1)), day);

        // Rejected inputs: month 13, text after a valid offset, a word, and null.
        Assert.False(TimeArgument.TryParse("2026-13-01", zone, out _));
        Assert.False(TimeArgument.TryParse("2026-11-20T09:00+05:00x", zone, out _));
        Assert.False(TimeArgument.TryParse("yesterday", zone, out _));
        Assert.False(TimeArgument.TryParse(null, zone, out _));
        // Parse throws instead of returning false, and its message quotes the refused value.
        var error = Assert.Throws<AnswerException>(() => TimeArgument.Parse("--since", "soon", zone));
        Assert.Contains("'soon'", error.Message);
    }

    [Theory]
    [InlineData(@"C:\work\app", @"C:\work", true)]
    [InlineData("C:/Work/App", @"c:\work\", true)]
    [InlineData(@"C:\work", "C:/work", true)]
    [InlineData(@"C:\workshop", @"C:\work", false)]
    [InlineData("/home/me/work/app", "/home/me/work", true)]
    [InlineData("/home/me/Work", "/home/me/work", false)]
    [InlineData("/home/me/workshop", "/home/me/work", false)]
    [InlineData(@"C:\work", "/work", false)]
    [InlineData("", "/work", false)]
    public void Paths_match_at_or_under_a_folder_by_whole_names(string path, string cwd, bool expected)
    {
        // Windows paths match in any case and with either slash, and a trailing separator on the
        // folder is ignored. POSIX paths are case-sensitive. A name that is only a prefix, as
        // workshop is of work, does not match. A Windows path never matches a POSIX folder, and an
        // empty path matches nothing.
        Assert.Equal(expected, PathMatch.IsAtOrUnder(path, cwd));
    }

    [Fact]
    public void Weekly_percent_is_gone_once_its_reset_has_passed()
    {
        var now = DateTimeOffset.UtcNow;

        // A percent is kept only while its reset lies ahead of now. A passed reset, a missing
        // reset or a missing percent each give null.
        Assert.NotNull(WeeklyPercentAt.From(40, now.AddMinutes(1), now));
        Assert.Null(WeeklyPercentAt.From(40, now.AddMinutes(-1), now));
        Assert.Null(WeeklyPercentAt.From(40, null, now));
        Assert.Null(WeeklyPercentAt.From(null, now.AddDays(1), now));
    }

    [Fact]
    public void Ingest_keeps_one_copy_of_a_message_and_reads_only_the_new_lines_of_a_grown_file()
    {
        using var scratch = new Scratch();
        // Sums the main figures from 2026-11-20 on for the project folder, passing no distro.
        TokenCounts Main() => scratch.Get<TokenQuery>()
            .Run(Scratch.ProjectDir, null, new DateTimeOffset(2026, 11, 20, 0, 0, 0, TimeSpan.Zero)).Main;

        // Two lines share message id m1: an unfinished one with 5 output tokens, then the final
        // one with 40. Only one row may result, and it must hold the final 40.
        var first = scratch.Ingest(
            Scratch.Line("m1", "2026-11-20T09:00:00Z", 5, final: false),
            Scratch.Line("m1", "2026-11-20T09:00:00Z", 40));
        Assert.Equal(1, first.New);
        Assert.Equal(40, Main().Output);

        // Appends m2 to the same file. Nothing is updated, so m1 is not read again, and output
        // becomes 40+60=100 with input 10+10=20.
        var grown = scratch.Ingest(Scratch.Line("m2", "2026-11-20T10:00:00Z", 60));
        Assert.Equal(1, grown.New);
        Assert.Equal(0, grown.Updated);
        Assert.Equal(100, Main().Output);
        Assert.Equal(20, Main().Input);
    }
}
