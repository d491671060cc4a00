/*
 * Adds two SQLite tables for catalog sync. The first holds catalog mutations; each row carries a
 * JSON payload with its hash, an idempotency key, retry bookkeeping and remote entity and revision
 * results. The second records sync conflicts, holding local and remote snapshots as JSON, an
 * optional base snapshot, and both revisions. Up creates both tables before any index, because
 * each index needs its table to exist. Down removes both tables.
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
            // The Sqlite:Autoincrement annotation stops SQLite from reusing the Id of a deleted
            // row, so Ids keep rising in insertion order. The SQLite provider stores
            // DateTimeOffset columns as TEXT. BaseRevision, CompletedAt, LastAttemptAt, both
            // LastError columns, RemoteEntityId and RemoteRevision may be null on insert, but
            // NextAttemptAt must always hold a value.
            migrationBuilder.CreateTable(
                name: "CatalogMutations",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AttemptCount = table.Column<int>(type: "INTEGER", nullable: false),
                    BaseRevision = table.Column<int>(type: "INTEGER", nullable: true),
                    CompletedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    EntityPublicId = table.Column<string>(type: "TEXT", nullable: false),
                    EntityType = table.Column<string>(type: "TEXT", nullable: false),
                    IdempotencyKey = table.Column<string>(type: "TEXT", nullable: false),
                    LastAttemptAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    LastErrorCode = table.Column<string>(type: "TEXT", nullable: true),
                    LastErrorMessage = table.Column<string>(type: "TEXT", nullable: true),
                    LocalEntityId = table.Column<long>(type: "INTEGER", nullable: false),
                    NextAttemptAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    OperationId = table.Column<string>(type: "TEXT", nullable: false),
                    OperationType = table.Column<int>(type: "INTEGER", nullable: false),
                    PayloadHash = table.Column<string>(type: "TEXT", nullable: false),
                    PayloadJson = table.Column<string>(type: "TEXT", nullable: false),
                    RemoteEntityId = table.Column<long>(type: "INTEGER", nullable: true),
                    RemoteRevision = table.Column<int>(type: "INTEGER", nullable: true),
                    State = table.Column<int>(type: "INTEGER", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Id alone is the key; nothing in this schema makes IdempotencyKey,
                    // OperationId or PayloadHash unique, so duplicates of those values are
                    // accepted.
                    table.PrimaryKey("PK_CatalogMutations", x => x.Id);
                });

            // Only BaseSnapshotJson, ResolutionType and ResolvedAt may be null here, so every
            // conflict row must carry both local and remote snapshots and revisions when it is
            // written.
            migrationBuilder.CreateTable(
                name: "CatalogSyncConflicts",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    BaseSnapshotJson = table.Column<string>(type: "TEXT", nullable: true),
                    ConflictingFieldsJson = table.Column<string>(type: "TEXT", nullable: false),
                    DetectedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    DetectedSource = table.Column<string>(type: "TEXT", nullable: false),
                    EntityPublicId = table.Column<string>(type: "TEXT", nullable: false),
                    EntityType = table.Column<string>(type: "TEXT", nullable: false),
                    LocalEntityId = table.Column<long>(type: "INTEGER", nullable: false),
                    LocalRevision = table.Column<int>(type: "INTEGER", nullable: false),
                    LocalSnapshotJson = table.Column<string>(type: "TEXT", nullable: false),
                    RelatedOperationIdsJson = table.Column<string>(type: "TEXT", nullable: false),
                    RemoteRevision = table.Column<int>(type: "INTEGER", nullable: false),
                    RemoteSnapshotJson = table.Column<string>(type: "TEXT", nullable: false),
                    ResolutionType = table.Column<string>(type: "TEXT", nullable: true),
                    ResolvedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    State = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Same single-column Id key as the mutation table; no foreign key links the
                    // two tables.
                    table.PrimaryKey("PK_CatalogSyncConflicts", x => x.Id);
                });

            // With EntityType and EntityPublicId leading and Id last, SQLite can find every
            // mutation for one entity and read it back in Id order without a separate sort.
            migrationBuilder.CreateIndex(
                name: "IX_CatalogMutations_EntityType_EntityPublicId_Id",
                table: "CatalogMutations",
                columns: new[] { "EntityType", "EntityPublicId", "Id" });

            // State comes first, so a lookup for rows in one state whose NextAttemptAt falls
            // before a given time can seek straight to them and scan them in time order.
            migrationBuilder.CreateIndex(
                name: "IX_CatalogMutations_State_NextAttemptAt",
                table: "CatalogMutations",
                columns: new[] { "State", "NextAttemptAt" });

            // Lets conflicts for one entity be narrowed to a given State through the index rather
            // than a table scan.
            migrationBuilder.CreateIndex(
                name: "IX_CatalogSyncConflicts_EntityType_EntityPublicId_State",
                table: "CatalogSyncConflicts",
                columns: new[] { "EntityType", "EntityPublicId", "State" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table also removes its indexes, so no DropIndex calls are needed.
            migrationBuilder.DropTable(name: "CatalogMutations");

            // There is no foreign key between the two tables, so the order of these two drops does
            // not matter.
            migrationBuilder.DropTable(name: "CatalogSyncConflicts");
        }
    }
}
