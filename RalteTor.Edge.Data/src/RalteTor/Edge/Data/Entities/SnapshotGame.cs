/*
 * Copy of one game with buy and sell prices and an optional barcode, platform and image link.
 */
namespace RalteTor.Edge.Data;

public class SnapshotGame
{
    public long Id { get; set; }
    public string? Barcode { get; set; }
    public decimal BuyPrice { get; set; }
    public string? ImageUrl { get; set; }
    public bool IsActive { get; set; }
    public string Name { get; set; } = "";
    public string? Platform { get; set; }
    public decimal SellPrice { get; set; }
    public DateTimeOffset? SyncedAt { get; set; }
}
