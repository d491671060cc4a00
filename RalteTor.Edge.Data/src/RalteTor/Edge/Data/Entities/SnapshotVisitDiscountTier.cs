/*
 * A discount percentage tied to a visit number, as synced.
 */
namespace RalteTor.Edge.Data;

public class SnapshotVisitDiscountTier
{
    public long Id { get; set; }
    public decimal DiscountPercent { get; set; }
    public DateTimeOffset SyncedAt { get; set; }
    public int VisitNumber { get; set; }
}
