/*
 * Copy of one coupon's rules: type, value, limits, date and time windows, usage counts and the
 * time it was synced.
 */
namespace RalteTor.Edge.Data;

public class SnapshotCoupon
{
    public long Id { get; set; }
    /// <summary>
    /// A nullable string, like ValidFromTime and ValidToTime.
    /// </summary>
    public string? ApplicableDays { get; set; }
    public string Code { get; set; } = "";
    public DateTimeOffset? EndsAt { get; set; }
    public bool FirstTimeOnly { get; set; }
    public bool IsActive { get; set; }
    public decimal? MaxDiscount { get; set; }
    public decimal? MinAmount { get; set; }
    public string Name { get; set; } = "";
    public DateTimeOffset? StartsAt { get; set; }
    public DateTimeOffset SyncedAt { get; set; }
    public string Type { get; set; } = "";
    public int UsageCount { get; set; }
    /// <summary>
    /// Null limits are different from a limit of zero.
    /// </summary>
    public int? UsageLimit { get; set; }
    public int? UsagePerCustomer { get; set; }
    public string? ValidFromTime { get; set; }
    public string? ValidToTime { get; set; }
    public decimal Value { get; set; }
}
