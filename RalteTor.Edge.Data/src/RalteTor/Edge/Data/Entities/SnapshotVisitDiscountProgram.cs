/*
 * A synced visit-discount program's active flag and its HoldLastTier switch.
 */
namespace RalteTor.Edge.Data;

public class SnapshotVisitDiscountProgram
{
    public long Id { get; set; }
    public bool HoldLastTier { get; set; }
    public bool IsActive { get; set; }
    public DateTimeOffset SyncedAt { get; set; }
}
