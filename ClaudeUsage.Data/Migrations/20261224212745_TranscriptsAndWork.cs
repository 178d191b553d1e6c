/*
 * Creates the SQLite tables for projects, transcript read positions, transcript messages and work
 * records, with their keys and indexes; Down drops them again. Messages and work records each
 * point at a project through a foreign key with Restrict, so rows must be added after their
 * project and removed before it. Every timestamp is kept as a long in an INTEGER column rather
 * than as text, and booleans are INTEGER too.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ClaudeUsage.Data.Migrations
{
    /// <inheritdoc />
    public partial class TranscriptsAndWork : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Id autoincrements; Key is made unique by IX_Projects_Key further down, so two
            // projects can never share a key.
            migrationBuilder.CreateTable(
                name: "Projects",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Key = table.Column<string>(type: "TEXT", nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: false),
                    FirstSeenAt = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Projects", x => x.Id);
                });

            // Holds no foreign keys, so it stands apart from the other tables;
            // IX_TranscriptFiles_Path allows at most one row per path.
            migrationBuilder.CreateTable(
                name: "TranscriptFiles",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Path = table.Column<string>(type: "TEXT", nullable: false),
                    Source = table.Column<string>(type: "TEXT", nullable: false),
                    Offset = table.Column<long>(type: "INTEGER", nullable: false),
                    LastReadAt = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TranscriptFiles", x => x.Id);
                });

            // The nullable columns here are exactly the nullable properties of TranscriptMessage:
            // RequestId, GitBranch, the two cache creation splits, Speed and ServiceTier; every
            // other column must have a value.
            migrationBuilder.CreateTable(
                name: "TranscriptMessages",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    MessageId = table.Column<string>(type: "TEXT", nullable: false),
                    RequestId = table.Column<string>(type: "TEXT", nullable: true),
                    SessionId = table.Column<string>(type: "TEXT", nullable: false),
                    Timestamp = table.Column<long>(type: "INTEGER", nullable: false),
                    ProjectId = table.Column<long>(type: "INTEGER", nullable: false),
                    Cwd = table.Column<string>(type: "TEXT", nullable: false),
                    GitBranch = table.Column<string>(type: "TEXT", nullable: true),
                    Model = table.Column<string>(type: "TEXT", nullable: false),
                    IsSidechain = table.Column<bool>(type: "INTEGER", nullable: false),
                    InputTokens = table.Column<long>(type: "INTEGER", nullable: false),
                    OutputTokens = table.Column<long>(type: "INTEGER", nullable: false),
                    CacheCreationInputTokens = table.Column<long>(type: "INTEGER", nullable: false),
                    CacheCreation5mInputTokens = table.Column<long>(type: "INTEGER", nullable: true),
                    CacheCreation1hInputTokens = table.Column<long>(type: "INTEGER", nullable: true),
                    CacheReadInputTokens = table.Column<long>(type: "INTEGER", nullable: false),
                    Speed = table.Column<string>(type: "TEXT", nullable: true),
                    ServiceTier = table.Column<string>(type: "TEXT", nullable: true),
                    IsFinal = table.Column<bool>(type: "INTEGER", nullable: false),
                    Machine = table.Column<string>(type: "TEXT", nullable: false),
                    Source = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TranscriptMessages", x => x.Id);
                    // With Restrict, deleting a project that still has messages fails instead of
                    // removing those messages with it.
                    table.ForeignKey(
                        name: "FK_TranscriptMessages_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // FinishedAt is the only nullable column, so a work record can be stored before its
            // end is known.
            migrationBuilder.CreateTable(
                name: "WorkRecords",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    ProjectId = table.Column<long>(type: "INTEGER", nullable: false),
                    StartedAt = table.Column<long>(type: "INTEGER", nullable: false),
                    FinishedAt = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WorkRecords", x => x.Id);
                    // Same Restrict rule as for messages: a project with work records cannot be
                    // deleted.
                    table.ForeignKey(
                        name: "FK_WorkRecords_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Unique, so inserting a project whose Key already exists violates the index.
            migrationBuilder.CreateIndex(
                name: "IX_Projects_Key",
                table: "Projects",
                column: "Key",
                unique: true);

            // Unique per path; adding a second row for a file already tracked fails, so its
            // existing row has to be updated instead.
            migrationBuilder.CreateIndex(
                name: "IX_TranscriptFiles_Path",
                table: "TranscriptFiles",
                column: "Path",
                unique: true);

            // Unique, so storing a message whose MessageId is already present violates the index
            // rather than creating a duplicate.
            migrationBuilder.CreateIndex(
                name: "IX_TranscriptMessages_MessageId",
                table: "TranscriptMessages",
                column: "MessageId",
                unique: true);

            // Backs the ProjectId foreign key, so messages of one project are found without
            // scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_TranscriptMessages_ProjectId",
                table: "TranscriptMessages",
                column: "ProjectId");

            // Lets queries filter or sort messages by Timestamp without reading every row.
            migrationBuilder.CreateIndex(
                name: "IX_TranscriptMessages_Timestamp",
                table: "TranscriptMessages",
                column: "Timestamp");

            // ProjectId leads this composite index, so it also covers the foreign key and
            // WorkRecords needs no separate ProjectId index; within a project the rows are ordered
            // by StartedAt.
            migrationBuilder.CreateIndex(
                name: "IX_WorkRecords_ProjectId_StartedAt",
                table: "WorkRecords",
                columns: new[] { "ProjectId", "StartedAt" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // TranscriptFiles references nothing, so dropping it first is harmless.
            migrationBuilder.DropTable(
                name: "TranscriptFiles");

            // TranscriptMessages and WorkRecords are dropped before Projects, since their foreign
            // keys reference it and SQLite would otherwise refuse or leave dangling references.
            migrationBuilder.DropTable(
                name: "TranscriptMessages");

            migrationBuilder.DropTable(
                name: "WorkRecords");

            // Dropped last, once no table refers to it any more.
            migrationBuilder.DropTable(
                name: "Projects");
        }
    }
}
