/*
 * Order header for a table, with the total, discount and refund details, an optional session link
 * and its lines in Items.
 */
namespace RalteTor.Edge.Data;

public class LocalOrder
{
    public long Id { get; set; }
    public long? CloudId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public decimal DiscountAmount { get; set; }
    public long? DiscountAuthorizedBy { get; set; }
    public string? DiscountReason { get; set; }
    public string LocalUuid { get; set; } = Guid.NewGuid().ToString("N");
    public string? RefundReason { get; set; }
    public DateTimeOffset? RefundedAt { get; set; }
    public long? SessionId { get; set; }
    public string Status { get; set; } = "";
    public SyncStatus SyncStatus { get; set; }
    public long TableId { get; set; }
    /// <summary>
    /// A stored decimal; nothing here sums it from Items.
    /// </summary>
    public decimal Total { get; set; }
    public string? TransferredFromTable { get; set; }
    public string? AddedByName { get; set; }
    /// <summary>
    /// An empty list by default, so lines can be added to a new order without a null check.
    /// </summary>
    public List<LocalOrderItem> Items { get; set; } = new();
}
