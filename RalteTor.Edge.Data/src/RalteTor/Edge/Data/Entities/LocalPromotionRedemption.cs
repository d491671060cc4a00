/*
 * One promotion use with the basket total and the discount granted, tied to a PromotionId and
 * optionally to a session and a customer.
 */
namespace RalteTor.Edge.Data;

public class LocalPromotionRedemption
{
    public long Id { get; set; }
    public decimal BasketTotal { get; set; }
    public long? CloudId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public long? CustomerId { get; set; }
    public decimal DiscountAmount { get; set; }
    public string? IdempotencyKey { get; set; }
    public string LocalUuid { get; set; } = Guid.NewGuid().ToString("N");
    public long PromotionId { get; set; }
    public long? SessionId { get; set; }
    public SyncStatus SyncStatus { get; set; }
}
