using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace RalteTor.Edge.Data.Migrations;

[DbContext(typeof(EdgeDbContext))]
[Migration("20261031215600_TableEditor")]
public partial class TableEditor : Migration { public TableEditor() { } }

/// <summary>Gaming Cafe Tables: the table editor's stable identity (PublicId), revision and
/// last-synced copy, the own default tariff, and IsActive (new rows default to active).</summary>
public partial class TableEditor
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<string>(
            name: "DefaultTariffPublicId",
            table: "Tables",
            type: "TEXT",
            nullable: true);

        // Non-null with a default of true, so every existing table comes out active.
        migrationBuilder.AddColumn<bool>(
            name: "IsActive",
            table: "Tables",
            type: "INTEGER",
            nullable: false,
            defaultValue: true);

        migrationBuilder.AddColumn<string>(
            name: "LastSyncedJson",
            table: "Tables",
            type: "TEXT",
            nullable: true);

        // Nullable, so existing tables get no own default tariff.
        migrationBuilder.AddColumn<long>(
            name: "OwnDefaultTariffId",
            table: "Tables",
            type: "INTEGER",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "PublicId",
            table: "Tables",
            type: "TEXT",
            nullable: true);

        // Existing rows start at revision 0.
        migrationBuilder.AddColumn<int>(
            name: "Revision",
            table: "Tables",
            type: "INTEGER",
            nullable: false,
            defaultValue: 0);

        // Unique on a nullable column. SQLite lets many rows hold NULL, so only non-null PublicIds
        // must differ.
        migrationBuilder.CreateIndex(
            name: "IX_Tables_PublicId",
            table: "Tables",
            column: "PublicId",
            unique: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The index covers PublicId, so it is dropped before the columns.
        migrationBuilder.DropIndex(
            name: "IX_Tables_PublicId",
            table: "Tables");

        migrationBuilder.DropColumn(
            name: "Revision",
            table: "Tables");

        migrationBuilder.DropColumn(
            name: "PublicId",
            table: "Tables");

        migrationBuilder.DropColumn(
            name: "OwnDefaultTariffId",
            table: "Tables");

        migrationBuilder.DropColumn(
            name: "LastSyncedJson",
            table: "Tables");

        migrationBuilder.DropColumn(
            name: "IsActive",
            table: "Tables");

        migrationBuilder.DropColumn(
            name: "DefaultTariffPublicId",
            table: "Tables");
    }
}
