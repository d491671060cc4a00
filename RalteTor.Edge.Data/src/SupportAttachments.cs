using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RalteTor.Edge.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(EdgeDbContext))]
    [Migration("20261206000000_SupportAttachments")]
    public partial class SupportAttachments : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // There is no foreign key to SupportTickets. Rows link by the TicketLocalUuid text, so
            // deleting a ticket leaves its attachments. DateTimeOffset columns are stored as TEXT.
            migrationBuilder.CreateTable(
                name: "SupportAttachments",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AttachmentUuid = table.Column<string>(type: "TEXT", nullable: false),
                    TicketLocalUuid = table.Column<string>(type: "TEXT", nullable: false),
                    FileName = table.Column<string>(type: "TEXT", nullable: false),
                    Format = table.Column<string>(type: "TEXT", nullable: false),
                    SizeBytes = table.Column<long>(type: "INTEGER", nullable: false),
                    Sha256 = table.Column<string>(type: "TEXT", nullable: false),
                    Position = table.Column<int>(type: "INTEGER", nullable: false),
                    CredentialId = table.Column<long>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    Attempts = table.Column<int>(type: "INTEGER", nullable: false),
                    NextAttemptAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    LastError = table.Column<string>(type: "TEXT", nullable: true),
                    UploadedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    SkippedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SupportAttachments", x => x.Id);
                });

            // Unique, so saving a second row with the same AttachmentUuid fails.
            migrationBuilder.CreateIndex(
                name: "IX_SupportAttachments_AttachmentUuid",
                table: "SupportAttachments",
                column: "AttachmentUuid",
                unique: true);

            // Not unique, because one ticket may hold several attachments.
            migrationBuilder.CreateIndex(
                name: "IX_SupportAttachments_TicketLocalUuid",
                table: "SupportAttachments",
                column: "TicketLocalUuid");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops the table together with its rows, so every attachment record is lost on
            // rollback.
            migrationBuilder.DropTable(
                name: "SupportAttachments");
        }
    }
}
