/*
 * One order line, linked by OrderId, with quantity, unit price, an optional product id, and a
 * kitchen status and ready time.
 */
namespace RalteTor.Edge.Data;

public class LocalOrderItem
{
    public long Id { get; set; }
    public DateTimeOffset? KitchenReadyAt { get; set; }
    public string KitchenStatus { get; set; } = "";
    public string Name { get; set; } = "";
    public long OrderId { get; set; }
    public long? ProductId { get; set; }
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
}
