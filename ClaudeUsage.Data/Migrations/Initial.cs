/*
 * Creates the two-table SQLite schema for usage readings, and Down removes it again. Up builds
 * RawUsageResponses first because UsageSnapshots holds a required foreign key to it. The indexes
 * are added once both tables exist. Each snapshot row points at one stored raw body. The unique
 * Sha256 index lets many snapshots share a body while keeping one row per hash. Down drops the
 * tables in the reverse order.
 */
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable


namespace ClaudeUsage.Data.Migrations
{
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Autoincrement makes SQLite never reuse the Id of a deleted row, so an old Id held
            // elsewhere can't later point to a different body.
            migrationBuilder.CreateTable(
                name: "RawUsageResponses",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Sha256 = table.Column<string>(type: "TEXT", nullable: false),
                    Body = table.Column<string>(type: "TEXT", nullable: false),
                    FirstSeenAt = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RawUsageResponses", x => x.Id);
                });

            // Every metric column is nullable, so a reading whose response lacks a five-hour or
            // seven-day figure is still stored, with NULL in those columns. Only FetchedAt and the
            // raw link are required.
            migrationBuilder.CreateTable(
                name: "UsageSnapshots",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    FetchedAt = table.Column<long>(type: "INTEGER", nullable: false),
                    RawUsageResponseId = table.Column<long>(type: "INTEGER", nullable: false),
                    FiveHourUtilization = table.Column<double>(type: "REAL", nullable: true),
                    FiveHourResetsAt = table.Column<long>(type: "INTEGER", nullable: true),
                    FiveHourLimitDollars = table.Column<double>(type: "REAL", nullable: true),
                    FiveHourUsedDollars = table.Column<double>(type: "REAL", nullable: true),
                    FiveHourRemainingDollars = table.Column<double>(type: "REAL", nullable: true),
                    SevenDayUtilization = table.Column<double>(type: "REAL", nullable: true),
                    SevenDayResetsAt = table.Column<long>(type: "INTEGER", nullable: true),
                    SevenDayLimitDollars = table.Column<double>(type: "REAL", nullable: true),
                    SevenDayUsedDollars = table.Column<double>(type: "REAL", nullable: true),
                    SevenDayRemainingDollars = table.Column<double>(type: "REAL", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UsageSnapshots", x => x.Id);
                    // Restrict blocks deleting a raw response while any snapshot still refers to
                    // it, so those snapshots must be removed first.
                    table.ForeignKey(
                        name: "FK_UsageSnapshots_RawUsageResponses_RawUsageResponseId",
                        column: x => x.RawUsageResponseId,
                        principalTable: "RawUsageResponses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Unique, so inserting a second raw response with the same Sha256 fails. Code that
            // stores a body has to reuse the existing row for that hash rather than add another.
            migrationBuilder.CreateIndex(
                name: "IX_RawUsageResponses_Sha256",
                table: "RawUsageResponses",
                column: "Sha256",
                unique: true);

            // Lets queries that filter or sort snapshots by fetch time use an index instead of
            // scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_UsageSnapshots_FetchedAt",
                table: "UsageSnapshots",
                column: "FetchedAt");

            migrationBuilder.CreateIndex(
                name: "IX_UsageSnapshots_RawUsageResponseId",
                table: "UsageSnapshots",
                column: "RawUsageResponseId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // UsageSnapshots goes first because its foreign key depends on RawUsageResponses.
            migrationBuilder.DropTable(
                name: "UsageSnapshots");

            migrationBuilder.DropTable(
                name: "RawUsageResponses");
        }
    }
}
