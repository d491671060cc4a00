/*
 * Schema migration that adds a CatalogMutationQueue table when applied and removes it when rolled
 * back, so Up and Down are exact inverses and reverting discards any rows the table holds.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RalteTor.Edge.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(EdgeDbContext))]
    [Migration("20260815025105_AddCatalogMutationOutbox")]
    public partial class AddCatalogMutationOutbox : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Creates five required columns, storing both timestamps as TEXT and the deleted flag
            // as INTEGER.
            migrationBuilder.CreateTable(
                name: "CatalogMutationQueue",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", maxLength: 12, nullable: false),
                    GameId = table.Column<int>(type: "INTEGER", maxLength: 30, nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", maxLength: 30, nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", maxLength: 30, nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", maxLength: 1, nullable: false)
                },
                constraints: table =>
                {
                    // Id, a string of at most 12 characters, is the only key, so rows may repeat a
                    // GameId but never an Id.
                    table.PrimaryKey("PK_CatalogMutationQueue", x => x.Id);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops the whole table, losing every queued row with it.
            migrationBuilder.DropTable(
                name: "CatalogMutationQueue");
        }
    }
}
