/*
 * Holds one coupon use: the basket total, the discount given and its type, with optional order,
 * session and customer links.
 */
namespace RalteTor.Edge.Data;

public class LocalCouponUsage
{
    public long Id { get; set; }
    public decimal BasketTotal { get; set; }
    public string? CouponCode { get; set; }
    public long CouponId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public long? CustomerId { get; set; }
    public decimal DiscountAmount { get; set; }
    public string? DiscountType { get; set; }
    /// <summary>
    /// Nullable, so a usage can be stored without a key.
    /// </summary>
    public string? IdempotencyKey { get; set; }
    public string LocalUuid { get; set; } = Guid.NewGuid().ToString("N");
    public long? OrderId { get; set; }
    public long? SessionId { get; set; }
    public SyncStatus SyncStatus { get; set; }
}
