using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ClaudeUsage.Data.Migrations
{
    [DbContext(typeof(UsageDbContext))]
    [Migration("20261005190228_Initial")]
    partial class Initial
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "10.0.12");

            modelBuilder.Entity("ClaudeUsage.Data.Entities.RawUsageResponse", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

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

                    b.ToTable("RawUsageResponses");
                });

            modelBuilder.Entity("ClaudeUsage.Data.Entities.UsageSnapshot", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<long>("FetchedAt")
                        .HasColumnType("INTEGER");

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

                    b.ToTable("UsageSnapshots");
                });

            modelBuilder.Entity("ClaudeUsage.Data.Entities.UsageSnapshot", b =>
                {
                    b.HasOne("ClaudeUsage.Data.Entities.RawUsageResponse", "RawUsageResponse")
                        .WithMany()
                        .HasForeignKey("RawUsageResponseId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("RawUsageResponse");
                });
#pragma warning restore 612, 618
        }
    }
}
