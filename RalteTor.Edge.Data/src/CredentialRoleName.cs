/*
 * An Entity Framework Core migration that adds a nullable text column, RoleName, to the
 * OverrideCredentials table, and removes it again when the migration is reverted.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using RalteTor.Edge.Data;

#nullable disable

namespace RalteTor.Edge.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(EdgeDbContext))]
    [Migration("20261114155336_CredentialRoleName")]
    public partial class CredentialRoleName : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, existing rows receive null and no default value is
            // needed.
            migrationBuilder.AddColumn<string>(
                name: "RoleName",
                table: "OverrideCredentials",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverting drops the column together with any role names stored in it.
            migrationBuilder.DropColumn(
                name: "RoleName",
                table: "OverrideCredentials");
        }
    }
}
