/*
 * One waiting-list entry with name, party size and phone, plus a status and nullable seated and
 * cancelled times.
 */
namespace RalteTor.Edge.Data;

public class LocalWaitingCustomer
{
    public long Id { get; set; }
    public DateTimeOffset? CancelledAt { get; set; }
    public long? CloudId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public string CustomerName { get; set; } = "";
    public string LocalUuid { get; set; } = Guid.NewGuid().ToString("N");
    public string? Notes { get; set; }
    public int PartySize { get; set; }
    public string? Phone { get; set; }
    public DateTimeOffset? SeatedAt { get; set; }
    public string Status { get; set; } = "";
    public SyncStatus SyncStatus { get; set; }
}
