/*
 * Migration that adds a nullable QrCode text column to Tables and removes it on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RalteTor.Edge.Data.Migrations
{
    /// <summary>The table's order-QR code from the cloud snapshot, which the order-QR sheet prints.</summary>
    [DbContext(typeof(EdgeDbContext))]
    [Migration("20261208000000_TableQrCode")]
    public partial class TableQrCode : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // No default value is given, so rows already present get NULL, which the nullable
            // QrCode property on SnapshotTable accepts.
            migrationBuilder.AddColumn<string>(
                name: "QrCode",
                table: "Tables",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards every stored code.
            migrationBuilder.DropColumn(
                name: "QrCode",
                table: "Tables");
        }
    }
}
