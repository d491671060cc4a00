/*
 * Migration that creates the SupportTickets table on SQLite and drops it on rollback. Up builds
 * the table first and then its unique LocalUuid index, because the index needs the column to
 * exist.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RalteTor.Edge.Data.Migrations
{
    /// <summary>Gaming Cafe Phase 26 — the local support ticket ledger.</summary>
    [DbContext(typeof(EdgeDbContext))]
    [Migration("20261010000000_SupportTickets")]
    public partial class SupportTickets : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // DateTimeOffset is stored as TEXT and SyncStatus as INTEGER, the same way entity
            // enums are kept. CloudId is nullable, so a row can exist without a cloud id.
            migrationBuilder.CreateTable(
                name: "SupportTickets",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Body = table.Column<string>(type: "TEXT", nullable: false),
                    Category = table.Column<string>(type: "TEXT", nullable: false),
                    CloudId = table.Column<long>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LocalUuid = table.Column<string>(type: "TEXT", nullable: false),
                    Priority = table.Column<string>(type: "TEXT", nullable: false),
                    Subject = table.Column<string>(type: "TEXT", nullable: false),
                    SyncStatus = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SupportTickets", x => x.Id);
                });

            // Unique, so a second row with the same LocalUuid fails to insert and each ticket's
            // local identifier appears only once.
            migrationBuilder.CreateIndex(
                name: "IX_SupportTickets_LocalUuid",
                table: "SupportTickets",
                column: "LocalUuid",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table removes every stored ticket along with its index.
            migrationBuilder.DropTable(
                name: "SupportTickets");
        }
    }
}
