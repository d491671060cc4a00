/*
 * Copy of one promotion: type, value, cap, minimum basket, category and day filters, date and time
 * windows, priority, usage counts and an offline flag.
 */
namespace RalteTor.Edge.Data;

public class SnapshotPromotion
{
    public long Id { get; set; }
    /// <summary>
    /// Category and day filters are comma-separated strings, and null when not set.
    /// </summary>
    public string? ApplicableCategoriesCsv { get; set; }
    public string? DaysOfWeekCsv { get; set; }
    public string? EndTime { get; set; }
    public DateTimeOffset? EndsAt { get; set; }
    public bool FirstTimeOnly { get; set; }
    public bool IsActive { get; set; }
    public string? LastSyncedJson { get; set; }
    public decimal? MaxDiscount { get; set; }
    public decimal? MinBasket { get; set; }
    public string Name { get; set; } = "";
    public bool OfflineAllowed { get; set; }
    /// <summary>
    /// An int; no ordering rule is applied here.
    /// </summary>
    public int Priority { get; set; }
    public string? PublicId { get; set; }
    public int Revision { get; set; }
    public string? StartTime { get; set; }
    public DateTimeOffset? StartsAt { get; set; }
    public DateTimeOffset SyncedAt { get; set; }
    public string Type { get; set; } = "";
    public int UsageCount { get; set; }
    public int? UsageLimit { get; set; }
    public int? UsagePerCustomer { get; set; }
    public decimal Value { get; set; }
}
