/*
 * Holds one table's synced record as a flat row. The category name and sort order sit beside the
 * category id, and the raw synced JSON is kept as text.
 */
namespace RalteTor.Edge.Data;

public class SnapshotTable
{
    public long Id { get; set; }
    public long? CategoryId { get; set; }
    public string CategoryName { get; set; } = "";
    public int CategorySort { get; set; }
    public long? DefaultTariffId { get; set; }
    public string? DefaultTariffPublicId { get; set; }
    public string Icon { get; set; } = "";
    public bool IsActive { get; set; }
    public string? LastSyncedJson { get; set; }
    public string Name { get; set; } = "";
    public long? OwnDefaultTariffId { get; set; }
    public string? PublicId { get; set; }
    public int Revision { get; set; }
    public string Status { get; set; } = "";
    public DateTimeOffset SyncedAt { get; set; }
    public string Type { get; set; } = "";
    public string Zone { get; set; } = "";
    public string? TypeLabel { get; set; }
    /// <summary>
    /// Null on rows that existed before the QrCode column was added, since that migration gives no
    /// default.
    /// </summary>
    public string? QrCode { get; set; }
}
