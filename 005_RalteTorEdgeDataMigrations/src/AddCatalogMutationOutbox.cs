using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RalteTor.Edge.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddCatalogMutationOutbox : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops queued catalog changes not yet uploaded; their rows are lost, not
            // restored.
            migrationBuilder.DropTable(name: "CatalogMutations");

            // Recorded sync conflicts are discarded too.
            migrationBuilder.DropTable(name: "CatalogSyncConflicts");
        }
    }
}
