using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RalteTor.Edge.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(EdgeDbContext))]
    [Migration("20261114160102_TableTypeLabel")]
    public partial class TableTypeLabel : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable so existing table rows stay valid without a default; SQLite adds the
            // column in place and older rows read as null.
            migrationBuilder.AddColumn<string>(
                name: "TypeLabel",
                table: "Tables",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any stored labels; rolling back loses that data
            // permanently.
            migrationBuilder.DropColumn(
                name: "TypeLabel",
                table: "Tables");
        }
    }
}
