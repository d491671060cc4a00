/*
 * Holds one device taken in for service, with the required ReceivedAt and the nullable ReadyAt and
 * DeliveredAt. It also keeps cost fields, customer details and a sync status.
 */
namespace RalteTor.Edge.Data;

public class LocalDeviceService
{
    public long Id { get; set; }
    public long? CloudId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public string CustomerName { get; set; } = "";
    public string? CustomerPhone { get; set; }
    /// <summary>
    /// A nullable timestamp stored on the row itself.
    /// </summary>
    public DateTimeOffset? DeletedAt { get; set; }
    public DateTimeOffset? DeliveredAt { get; set; }
    public string DeviceName { get; set; } = "";
    public string? DeviceType { get; set; }
    /// <summary>
    /// Both costs are nullable decimals, so a missing cost is different from a cost of zero.
    /// </summary>
    public decimal? EstimatedCost { get; set; }
    public decimal? FinalCost { get; set; }
    public bool IsPaid { get; set; }
    public string LocalUuid { get; set; } = Guid.NewGuid().ToString("N");
    public string? Notes { get; set; }
    public string? Problem { get; set; }
    public DateTimeOffset? ReadyAt { get; set; }
    public DateTimeOffset ReceivedAt { get; set; }
    public string? SerialNumber { get; set; }
    public string ServiceNo { get; set; } = "";
    public string? StaffName { get; set; }
    public string Status { get; set; } = "";
    public SyncStatus SyncStatus { get; set; }
    /// <summary>
    /// Defaults to an empty string, as ServiceNo and Status do; nothing here fills them.
    /// </summary>
    public string TrackingToken { get; set; } = "";
}
