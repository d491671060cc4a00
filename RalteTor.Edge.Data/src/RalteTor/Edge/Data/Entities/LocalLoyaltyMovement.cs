/*
 * One change to a customer's loyalty points, with a signed Delta and the points before and after.
 * It has optional order, payment and session links.
 */
namespace RalteTor.Edge.Data;

public class LocalLoyaltyMovement
{
    public long Id { get; set; }
    public long? CloudId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public long CustomerId { get; set; }
    public int Delta { get; set; }
    public string? IdempotencyKey { get; set; }
    public string LocalUuid { get; set; } = Guid.NewGuid().ToString("N");
    public decimal? MonetaryValue { get; set; }
    public long? OrderId { get; set; }
    public long? PaymentId { get; set; }
    /// <summary>
    /// Stored on its own; nothing here checks that PointsBefore plus Delta equals this value.
    /// </summary>
    public int PointsAfter { get; set; }
    public int PointsBefore { get; set; }
    public string Reason { get; set; } = "";
    public long? SessionId { get; set; }
    public SyncStatus SyncStatus { get; set; }
}
