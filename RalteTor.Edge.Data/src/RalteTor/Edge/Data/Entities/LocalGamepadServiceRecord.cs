/*
 * One repair send-out for a gamepad, linked by GamepadAssetId, with the vendor, issue, cost, sent
 * date and return date.
 */
namespace RalteTor.Edge.Data;

public class LocalGamepadServiceRecord
{
    public long Id { get; set; }
    public decimal Cost { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public long GamepadAssetId { get; set; }
    public string IssueDescription { get; set; } = "";
    public string LocalUuid { get; set; } = Guid.NewGuid().ToString("N");
    public string? Notes { get; set; }
    public string RepairVendor { get; set; } = "";
    /// <summary>
    /// Nullable, while SentDate is required.
    /// </summary>
    public DateTimeOffset? ReturnDate { get; set; }
    public DateTimeOffset SentDate { get; set; }
    public string Status { get; set; } = "";
}
