/*
 * One payment with amount, method, type and discount, optionally linked to an order, session,
 * receivable or customer.
 */
namespace RalteTor.Edge.Data;

public class LocalPayment
{
    public long Id { get; set; }
    public decimal Amount { get; set; }
    public long? CustomerId { get; set; }
    public decimal DiscountAmount { get; set; }
    public string? IdempotencyKey { get; set; }
    public string LocalUuid { get; set; } = Guid.NewGuid().ToString("N");
    public string Method { get; set; } = "";
    public string? Note { get; set; }
    public long? OrderId { get; set; }
    public long? ReceivableId { get; set; }
    public long? SessionId { get; set; }
    public SyncStatus SyncStatus { get; set; }
    /// <summary>
    /// The payment's only timestamp; there is no separate CreatedAt.
    /// </summary>
    public DateTimeOffset TakenAt { get; set; }
    public string Type { get; set; } = "";
}
