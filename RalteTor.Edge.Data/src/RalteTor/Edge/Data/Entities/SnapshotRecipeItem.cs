/*
 * Links a component product to a product in a decimal quantity, with its sync time.
 */
namespace RalteTor.Edge.Data;

public class SnapshotRecipeItem
{
    public long Id { get; set; }
    public long ComponentProductId { get; set; }
    public long ProductId { get; set; }
    public decimal Quantity { get; set; }
    public DateTimeOffset SyncedAt { get; set; }
}
