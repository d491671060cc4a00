/*
 * Adds three independent SQLite tables, one for gamepad assets, one for their service records and
 * one for PSN accounts, and removes them again on rollback. Each table gets an autoincrementing
 * 64-bit Id as its primary key and a unique index on its LocalUuid text column. The columns that
 * hold other ids are plain nullable or non-null integers with no foreign key constraints. The
 * database therefore stores these links but never checks them. Down simply drops the three tables
 * that Up created.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RalteTor.Edge.Data.Migrations
{
    public partial class AddPsnAccountsAndGamepadManagement : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQLite has no separate date storage class, so the DateTimeOffset columns are held as
            // TEXT. AssignedTableId and LastCountedAt are nullable, so an asset can exist without
            // an assignment or a count. AssetCode, LocalUuid, Model and Status must always be
            // supplied on insert.
            migrationBuilder.CreateTable(
                name: "GamepadAssets",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AssetCode = table.Column<string>(type: "TEXT", nullable: false),
                    AssignedTableId = table.Column<long>(type: "INTEGER", nullable: true),
                    Condition = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastCountedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    LocalUuid = table.Column<string>(type: "TEXT", nullable: false),
                    Model = table.Column<string>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GamepadAssets", x => x.Id);
                });

            // GamepadAssetId is required but has no foreign key to GamepadAssets. Deleting an
            // asset therefore neither cascades to its service records nor is blocked by them. Cost
            // is a decimal stored as TEXT. ReturnDate is nullable while SentDate is not, so a
            // record can exist before the item comes back.
            migrationBuilder.CreateTable(
                name: "GamepadServiceRecords",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Cost = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    GamepadAssetId = table.Column<long>(type: "INTEGER", nullable: false),
                    IssueDescription = table.Column<string>(type: "TEXT", nullable: false),
                    LocalUuid = table.Column<string>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    RepairVendor = table.Column<string>(type: "TEXT", nullable: false),
                    ReturnDate = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    SentDate = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GamepadServiceRecords", x => x.Id);
                });

            // Unlike the other two tables, PsnAccounts has both CreatedAt and UpdatedAt and two
            // optional table ids, PrimaryTableId and SecondaryTableId. Neither of those ids is
            // constrained, so both may hold the same value or point at no existing row.
            migrationBuilder.CreateTable(
                name: "PsnAccounts",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AccountName = table.Column<string>(type: "TEXT", nullable: false),
                    BackupCode = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    Games = table.Column<string>(type: "TEXT", nullable: false),
                    LocalUuid = table.Column<string>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    Password = table.Column<string>(type: "TEXT", nullable: false),
                    PrimaryTableId = table.Column<long>(type: "INTEGER", nullable: true),
                    SecondaryTableId = table.Column<long>(type: "INTEGER", nullable: true),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PsnAccounts", x => x.Id);
                });

            // The three unique indexes let rows be looked up by LocalUuid without relying on the
            // autoincrement Id. An insert or update that repeats an existing LocalUuid in the same
            // table fails with a constraint error. A null LocalUuid is already refused by the NOT
            // NULL column.
            migrationBuilder.CreateIndex(
                name: "IX_GamepadAssets_LocalUuid",
                table: "GamepadAssets",
                column: "LocalUuid",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_GamepadServiceRecords_LocalUuid",
                table: "GamepadServiceRecords",
                column: "LocalUuid",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_PsnAccounts_LocalUuid",
                table: "PsnAccounts",
                column: "LocalUuid",
                unique: true);
        }

        /// <summary>
        /// Down reverses Up completely and discards every row in the three tables. Dropping a table
        /// also removes its LocalUuid index, so no explicit DropIndex calls are needed.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "GamepadAssets");

            migrationBuilder.DropTable(
                name: "GamepadServiceRecords");

            // The drop order is free because no table references another through a foreign key.
            migrationBuilder.DropTable(
                name: "PsnAccounts");
        }
    }
}
