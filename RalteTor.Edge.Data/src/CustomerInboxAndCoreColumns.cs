/*
 * Adds the CustomerInboxItems table with its indexes, plus new columns on Sessions,
 * OverrideCredentials, Customers, Orders and Tournaments. Down undoes each step in exactly the
 * reverse order, ending with the table. EF Core runs this migration after InitialCreate because
 * its migration id sorts later.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RalteTor.Edge.Data.Migrations
{
    /// <summary>Customer inbox items, and the session customer-proof, staff approval PIN, report scope, loyalty tier, order author and tournament revision columns.</summary>
    [DbContext(typeof(EdgeDbContext))]
    [Migration("20261207000000_CustomerInboxAndCoreColumns")]
    public partial class CustomerInboxAndCoreColumns : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // No foreign key is declared, so the database neither checks nor cascades SessionUuid,
            // TableName, TablePublicId or CloudRequestId. Kind, CloudRequestId, PayloadJson,
            // Status and CreatedAt are required. Resolution and ResolvedAt may stay null. The
            // Sqlite:Autoincrement annotation means SQLite never reuses an Id freed by a deleted
            // row.
            migrationBuilder.CreateTable(
                name: "CustomerInboxItems",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    CloudRequestId = table.Column<long>(type: "INTEGER", nullable: false),
                    SessionUuid = table.Column<string>(type: "TEXT", nullable: true),
                    TableName = table.Column<string>(type: "TEXT", nullable: true),
                    TablePublicId = table.Column<string>(type: "TEXT", nullable: true),
                    CustomerName = table.Column<string>(type: "TEXT", nullable: true),
                    PayloadJson = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    Resolution = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    ResolvedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CustomerInboxItems", x => x.Id);
                });

            // This unique pair lets the same CloudRequestId appear once for each Kind. For
            // example, a second row with the same Kind and CloudRequestId 42 is rejected, but the
            // same 42 under a different Kind is accepted.
            migrationBuilder.CreateIndex(
                name: "IX_CustomerInboxItems_Kind_CloudRequestId",
                table: "CustomerInboxItems",
                columns: new[] { "Kind", "CloudRequestId" },
                unique: true);

            // Non-unique, so many inbox items can point at one session. Rows with a null
            // SessionUuid are also indexed.
            migrationBuilder.CreateIndex(
                name: "IX_CustomerInboxItems_SessionUuid",
                table: "CustomerInboxItems",
                column: "SessionUuid");

            // Non-unique lookup by the text Status column.
            migrationBuilder.CreateIndex(
                name: "IX_CustomerInboxItems_Status",
                table: "CustomerInboxItems",
                column: "Status");

            // SQLite requires a default when a NOT NULL column is added to a table that may
            // already hold rows. Existing sessions therefore start at 0.
            migrationBuilder.AddColumn<int>(
                name: "CustomerBindVersion",
                table: "Sessions",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // Nullable with no default, so existing sessions read null here. The same holds for
            // the other three new Sessions columns below.
            migrationBuilder.AddColumn<string>(
                name: "CustomerProof",
                table: "Sessions",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "CustomerVerificationCode",
                table: "Sessions",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "CustomerVerificationExpiresAt",
                table: "Sessions",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "CustomerVerifiedVisitDaysJson",
                table: "Sessions",
                type: "TEXT",
                nullable: true);

            // Sits beside the existing required PinHash and PinSalt columns, which stay untouched.
            // Existing credentials get null in both ApprovalPinHash and ApprovalPinSalt.
            migrationBuilder.AddColumn<string>(
                name: "ApprovalPinHash",
                table: "OverrideCredentials",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ApprovalPinSalt",
                table: "OverrideCredentials",
                type: "TEXT",
                nullable: true);

            // Nullable text, so credentials that already exist carry no report scope until one is
            // written.
            migrationBuilder.AddColumn<string>(
                name: "ReportCategoryScopeJson",
                table: "OverrideCredentials",
                type: "TEXT",
                nullable: true);

            // Nullable, so customers already in the table read null here.
            migrationBuilder.AddColumn<string>(
                name: "LoyaltyTierName",
                table: "Customers",
                type: "TEXT",
                nullable: true);

            // Nullable, so orders created before this migration carry no value here.
            migrationBuilder.AddColumn<string>(
                name: "AddedByName",
                table: "Orders",
                type: "TEXT",
                nullable: true);

            // NOT NULL with a default, like CustomerBindVersion, so existing tournaments start at
            // revision 0.
            migrationBuilder.AddColumn<int>(
                name: "CloudRevision",
                table: "Tournaments",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards any data written into them since Up ran.
            migrationBuilder.DropColumn(
                name: "CloudRevision",
                table: "Tournaments");

            migrationBuilder.DropColumn(
                name: "AddedByName",
                table: "Orders");

            migrationBuilder.DropColumn(
                name: "LoyaltyTierName",
                table: "Customers");

            migrationBuilder.DropColumn(
                name: "ReportCategoryScopeJson",
                table: "OverrideCredentials");

            migrationBuilder.DropColumn(
                name: "ApprovalPinSalt",
                table: "OverrideCredentials");

            migrationBuilder.DropColumn(
                name: "ApprovalPinHash",
                table: "OverrideCredentials");

            migrationBuilder.DropColumn(
                name: "CustomerVerifiedVisitDaysJson",
                table: "Sessions");

            migrationBuilder.DropColumn(
                name: "CustomerVerificationExpiresAt",
                table: "Sessions");

            migrationBuilder.DropColumn(
                name: "CustomerVerificationCode",
                table: "Sessions");

            migrationBuilder.DropColumn(
                name: "CustomerProof",
                table: "Sessions");

            migrationBuilder.DropColumn(
                name: "CustomerBindVersion",
                table: "Sessions");

            // The table is dropped last, after every column removal, and its three indexes go with
            // it.
            migrationBuilder.DropTable(
                name: "CustomerInboxItems");
        }
    }
}
