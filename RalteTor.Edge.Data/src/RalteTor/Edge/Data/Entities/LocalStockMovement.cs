/*
 * One stock change for a product, with a decimal Delta, the stock before and after, a type, a
 * reason and an optional unit cost.
 */
namespace RalteTor.Edge.Data;

public class LocalStockMovement
{
    public long Id { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public decimal Delta { get; set; }
    public string LocalUuid { get; set; } = Guid.NewGuid().ToString("N");
    public long ProductId { get; set; }
    public string Reason { get; set; } = "";
    public decimal StockAfter { get; set; }
    public decimal StockBefore { get; set; }
    public SyncStatus SyncStatus { get; set; }
    public string Type { get; set; } = "";
    public decimal? UnitCost { get; set; }
}
