/*
 * Maps six entity types to SQLite and stores every DateTimeOffset as Unix milliseconds. Unique
 * indexes on Sha256, project Key, MessageId and file Path back the deduplication the stores
 * perform. Snapshots, messages and work records point to parents with Restrict, so a parent still
 * referenced cannot be deleted. A design-time factory gives the command-line tools a context.
 */
using ClaudeUsage.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace ClaudeUsage.Data;

public sealed class UsageDbContext : DbContext
{
    /// <summary>Stored as Unix milliseconds.</summary>
    private static readonly ValueConverter<DateTimeOffset, long> UnixMs = new(
        v => v.ToUnixTimeMilliseconds(),
        v => DateTimeOffset.FromUnixTimeMilliseconds(v));

    /// <summary>
    /// A null value stays a null column instead of becoming zero.
    /// </summary>
    private static readonly ValueConverter<DateTimeOffset?, long?> NullableUnixMs = new(
        v => v.HasValue ? v.Value.ToUnixTimeMilliseconds() : null,
        v => v.HasValue ? DateTimeOffset.FromUnixTimeMilliseconds(v.Value) : null);

    public UsageDbContext(DbContextOptions<UsageDbContext> options)
        : base(options)
    {
    }

    public DbSet<RawUsageResponse> RawUsageResponses => Set<RawUsageResponse>();
    public DbSet<UsageSnapshot> UsageSnapshots => Set<UsageSnapshot>();
    public DbSet<Project> Projects => Set<Project>();
    public DbSet<TranscriptMessage> TranscriptMessages => Set<TranscriptMessage>();
    public DbSet<TranscriptFile> TranscriptFiles => Set<TranscriptFile>();
    public DbSet<WorkRecord> WorkRecords => Set<WorkRecord>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<RawUsageResponse>(e =>
        {
            // A second row with the same body hash fails on save.
            e.HasIndex(r => r.Sha256).IsUnique();
            e.Property(r => r.FirstSeenAt).HasConversion(UnixMs);
        });

        modelBuilder.Entity<UsageSnapshot>(e =>
        {
            e.HasIndex(s => s.FetchedAt);
            e.Property(s => s.FetchedAt).HasConversion(UnixMs);
            e.Property(s => s.FiveHourResetsAt).HasConversion(NullableUnixMs);
            e.Property(s => s.SevenDayResetsAt).HasConversion(NullableUnixMs);

            // Several snapshots may share one raw response, which cannot be deleted while any
            // snapshot refers to it.
            e.HasOne(s => s.RawUsageResponse)
                .WithMany()
                .HasForeignKey(s => s.RawUsageResponseId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<Project>(e =>
        {
            e.HasIndex(p => p.Key).IsUnique();
            e.Property(p => p.FirstSeenAt).HasConversion(UnixMs);
        });

        modelBuilder.Entity<TranscriptMessage>(e =>
        {
            // Duplicate ids within one save would fail here, which is why Upsert folds copies
            // first.
            e.HasIndex(m => m.MessageId).IsUnique();
            e.HasIndex(m => m.Timestamp);
            // Because the stored integer orders like the instant, the Timestamp index serves time
            // ordering.
            e.Property(m => m.Timestamp).HasConversion(UnixMs);

            // A project's history is never removed along with it.
            e.HasOne(m => m.Project)
                .WithMany()
                .HasForeignKey(m => m.ProjectId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<TranscriptFile>(e =>
        {
            // SaveOffset's SingleOrDefault by path relies on this uniqueness.
            e.HasIndex(f => f.Path).IsUnique();
            e.Property(f => f.LastReadAt).HasConversion(UnixMs);
        });

        modelBuilder.Entity<WorkRecord>(e =>
        {
            // Ordered ProjectId first, then StartedAt within each project.
            e.HasIndex(w => new { w.ProjectId, w.StartedAt });
            e.Property(w => w.StartedAt).HasConversion(UnixMs);
            e.Property(w => w.FinishedAt).HasConversion(NullableUnixMs);

            e.HasOne(w => w.Project)
                .WithMany()
                .HasForeignKey(w => w.ProjectId)
                .OnDelete(DeleteBehavior.Restrict);
        });
    }
}

/// <summary>
/// Used when a migration is added from the command line, where there is no host to build the context.
/// </summary>
internal sealed class UsageDbContextFactory : IDesignTimeDbContextFactory<UsageDbContext>
{
    /// <summary>
    /// Uses a fixed relative file, resolved against the tool's working directory, not the DataPaths
    /// location.
    /// </summary>
    public UsageDbContext CreateDbContext(string[] args)
        => new(new DbContextOptionsBuilder<UsageDbContext>().UseSqlite("Data Source=design-time.db").Options);
}
