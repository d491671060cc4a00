/*
 * Copy of one customer campaign, with discount percent, day and time windows, a stacking flag, a
 * revision and the last synced JSON.
 */
namespace RalteTor.Edge.Data;

public class SnapshotCustomerCampaign
{
    public long Id { get; set; }
    /// <summary>
    /// Days are a comma-separated string, and the times are nullable strings.
    /// </summary>
    public string? DaysOfWeekCsv { get; set; }
    public decimal DiscountPercent { get; set; }
    public string? EndTime { get; set; }
    public DateTimeOffset? EndsOn { get; set; }
    public bool IsActive { get; set; }
    public string? LastSyncedJson { get; set; }
    public string Name { get; set; } = "";
    public string? PublicId { get; set; }
    public int Revision { get; set; }
    public bool StacksWithVisitDiscount { get; set; }
    public string? StartTime { get; set; }
    public DateTimeOffset? StartsOn { get; set; }
    public DateTimeOffset SyncedAt { get; set; }
    public string Type { get; set; } = "";
}
