/*
 * Copy of one device with its number, name, type, status and sync time.
 */
namespace RalteTor.Edge.Data;

public class SnapshotDevice
{
    public long Id { get; set; }
    public string DeviceNo { get; set; } = "";
    public string Name { get; set; } = "";
    public string Status { get; set; } = "";
    public DateTimeOffset SyncedAt { get; set; }
    public string Type { get; set; } = "";
}
