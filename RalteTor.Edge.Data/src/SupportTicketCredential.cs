using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RalteTor.Edge.Data.Migrations;

/// <inheritdoc />
[DbContext(typeof(EdgeDbContext))]
[Migration("20261205000000_SupportTicketCredential")]
public partial class SupportTicketCredential : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so existing ticket rows get NULL and need no default. This migration id sorts
        // after SupportTickets, which creates the table.
        migrationBuilder.AddColumn<long>(
            name: "CredentialId",
            table: "SupportTickets",
            type: "INTEGER",
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(
            name: "CredentialId",
            table: "SupportTickets");
    }
}
