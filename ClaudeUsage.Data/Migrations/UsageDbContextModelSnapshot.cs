/*
 * Records the model as it stands after the latest migration. Entity Framework compares this
 * against the current entity classes when it generates a new migration, to work out what changed.
 * It repeats the schema built by Initial and TranscriptsAndWork: six entities, their column types,
 * keys and indexes, and the required links from snapshots, messages and work records to their
 * parents. If it is edited by hand without a
 * matching migration, the next generated migration will add or drop the difference.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace ClaudeUsage.Data.Migrations
{
    [DbContext(typeof(UsageDbContext))]
    partial class UsageDbContextModelSnapshot : ModelSnapshot
    {
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "10.0.12");

            modelBuilder.Entity("ClaudeUsage.Data.Entities.RawUsageResponse", b =>
                {
                    // ValueGeneratedOnAdd tells EF that the database fills in Id on insert. New
                    // entities are saved with no Id set, and the generated value is read back
                    // afterwards.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // IsRequired on Body and Sha256 matches their NOT NULL columns, so the
                    // database rejects a row with either left null.
                    b.Property<string>("Body")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("FirstSeenAt")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Sha256")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("Sha256")
                        .IsUnique();

                    // The null second argument is the schema; SQLite has none, so the table name
                    // stands alone.
                    b.ToTable("RawUsageResponses", (string)null);
                });

            modelBuilder.Entity("ClaudeUsage.Data.Entities.UsageSnapshot", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<long>("FetchedAt")
                        .HasColumnType("INTEGER");

                    // Properties are listed alphabetically here. The table's column order comes
                    // from the CreateTable call in Initial, not from this list.
                    b.Property<double?>("FiveHourLimitDollars")
                        .HasColumnType("REAL");

                    b.Property<double?>("FiveHourRemainingDollars")
                        .HasColumnType("REAL");

                    b.Property<long?>("FiveHourResetsAt")
                        .HasColumnType("INTEGER");

                    b.Property<double?>("FiveHourUsedDollars")
                        .HasColumnType("REAL");

                    b.Property<double?>("FiveHourUtilization")
                        .HasColumnType("REAL");

                    b.Property<long>("RawUsageResponseId")
                        .HasColumnType("INTEGER");

                    b.Property<double?>("SevenDayLimitDollars")
                        .HasColumnType("REAL");

                    b.Property<double?>("SevenDayRemainingDollars")
                        .HasColumnType("REAL");

                    b.Property<long?>("SevenDayResetsAt")
                        .HasColumnType("INTEGER");

                    b.Property<double?>("SevenDayUsedDollars")
                        .HasColumnType("REAL");

                    b.Property<double?>("SevenDayUtilization")
                        .HasColumnType("REAL");

                    b.HasKey("Id");

                    b.HasIndex("FetchedAt");

                    b.HasIndex("RawUsageResponseId");

                    b.ToTable("UsageSnapshots", (string)null);
                });

            modelBuilder.Entity("ClaudeUsage.Data.Entities.Project", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("DisplayName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("FirstSeenAt")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Key")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("Key")
                        .IsUnique();

                    b.ToTable("Projects");
                });

            modelBuilder.Entity("ClaudeUsage.Data.Entities.TranscriptFile", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<long>("LastReadAt")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Offset")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Path")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Source")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("Path")
                        .IsUnique();

                    b.ToTable("TranscriptFiles");
                });

            modelBuilder.Entity("ClaudeUsage.Data.Entities.TranscriptMessage", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<long?>("CacheCreation1hInputTokens")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("CacheCreation5mInputTokens")
                        .HasColumnType("INTEGER");

                    b.Property<long>("CacheCreationInputTokens")
                        .HasColumnType("INTEGER");

                    b.Property<long>("CacheReadInputTokens")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Cwd")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("GitBranch")
                        .HasColumnType("TEXT");

                    b.Property<long>("InputTokens")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsFinal")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsSidechain")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Machine")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("MessageId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Model")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("OutputTokens")
                        .HasColumnType("INTEGER");

                    b.Property<long>("ProjectId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("RequestId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ServiceTier")
                        .HasColumnType("TEXT");

                    b.Property<string>("SessionId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Source")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Speed")
                        .HasColumnType("TEXT");

                    b.Property<long>("Timestamp")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("MessageId")
                        .IsUnique();

                    b.HasIndex("ProjectId");

                    b.HasIndex("Timestamp");

                    b.ToTable("TranscriptMessages");
                });

            modelBuilder.Entity("ClaudeUsage.Data.Entities.WorkRecord", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<long?>("FinishedAt")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<long>("ProjectId")
                        .HasColumnType("INTEGER");

                    b.Property<long>("StartedAt")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("ProjectId", "StartedAt");

                    b.ToTable("WorkRecords");
                });

            // The relationship is declared apart from this entity's properties. WithMany() has no
            // argument, so RawUsageResponse has no collection of its snapshots, and the link can
            // only be followed from a snapshot.
            modelBuilder.Entity("ClaudeUsage.Data.Entities.UsageSnapshot", b =>
                {
                    b.HasOne("ClaudeUsage.Data.Entities.RawUsageResponse", "RawUsageResponse")
                        .WithMany()
                        .HasForeignKey("RawUsageResponseId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // Registers the RawUsageResponse property on UsageSnapshot as the navigation
                    // for this link, so the raw response can be loaded together with its snapshot.
                    b.Navigation("RawUsageResponse");
                });

            modelBuilder.Entity("ClaudeUsage.Data.Entities.TranscriptMessage", b =>
                {
                    b.HasOne("ClaudeUsage.Data.Entities.Project", "Project")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Project");
                });

            modelBuilder.Entity("ClaudeUsage.Data.Entities.WorkRecord", b =>
                {
                    b.HasOne("ClaudeUsage.Data.Entities.Project", "Project")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("Project");
                });
#pragma warning restore 612, 618
        }
    }
}
