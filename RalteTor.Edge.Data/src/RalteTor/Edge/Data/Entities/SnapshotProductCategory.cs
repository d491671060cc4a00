/*
 * Copy of one product category with name, sort order, active flag, revision and last synced JSON.
 */
namespace RalteTor.Edge.Data;

public class SnapshotProductCategory
{
    public long Id { get; set; }
    public bool IsActive { get; set; }
    public string? LastSyncedJson { get; set; }
    public string Name { get; set; } = "";
    public string? PublicId { get; set; }
    public int Revision { get; set; }
    public int SortOrder { get; set; }
    public DateTimeOffset SyncedAt { get; set; }
}
