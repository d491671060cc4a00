using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RalteTor.Edge.Data.Migrations
{
    public partial class AddPsnAccountsAndGamepadManagement : Migration
    {
        /// <summary>
        /// Rolls back this migration by dropping its three tables, so any rows stored in them are
        /// lost and are not restored.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops run in this order; a table referenced by another table's foreign key must be
            // dropped after that table.
            migrationBuilder.DropTable(
                name: "GamepadAssets");

            migrationBuilder.DropTable(
                name: "GamepadServiceRecords");

            migrationBuilder.DropTable(
                name: "PsnAccounts");
        }
    }
}
