/*
 * A minutes ticket identified by barcode, with sale price and time, a validity rule, an expiry and
 * the session it was used in.
 */
namespace RalteTor.Edge.Data;

public class LocalTicket
{
    public long Id { get; set; }
    public string Barcode { get; set; } = "";
    public long? CloudId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>
    /// Nullable, as is ExpiresAt; both sit next to the ValidityRule string.
    /// </summary>
    public int? DaysAfterSale { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public string LocalUuid { get; set; } = Guid.NewGuid().ToString("N");
    public int Minutes { get; set; }
    public string? PromotionNote { get; set; }
    public DateTimeOffset? SoldAt { get; set; }
    public decimal SoldPrice { get; set; }
    public string Status { get; set; } = "";
    public SyncStatus SyncStatus { get; set; }
    public DateTimeOffset? UsedAt { get; set; }
    public long? UsedSessionId { get; set; }
    public string ValidityRule { get; set; } = "";
}
