/*
 * Plain data row for a catalog entity whose local and remote versions have diverged. It keeps both
 * JSON snapshots and revisions, an optional base snapshot, the conflicting fields and related
 * operation ids as JSON, and a state with optional resolution type and time.
 */
namespace RalteTor.Edge.Data;

public class CatalogSyncConflict
{
    public long Id { get; set; }
    public string? BaseSnapshotJson { get; set; }
    public string ConflictingFieldsJson { get; set; } = "";
    public DateTimeOffset DetectedAt { get; set; }
    public string DetectedSource { get; set; } = "";
    public string EntityPublicId { get; set; } = "";
    public string EntityType { get; set; } = "";
    public long LocalEntityId { get; set; }
    public int LocalRevision { get; set; }
    public string LocalSnapshotJson { get; set; } = "";
    public string RelatedOperationIdsJson { get; set; } = "";
    public int RemoteRevision { get; set; }
    public string RemoteSnapshotJson { get; set; } = "";
    public string? ResolutionType { get; set; }
    public DateTimeOffset? ResolvedAt { get; set; }
    public CatalogConflictState State { get; set; }
}
