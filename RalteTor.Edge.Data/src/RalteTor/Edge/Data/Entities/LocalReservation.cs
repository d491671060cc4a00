/*
 * One reservation with customer name, party size, time and duration, optionally linked to a
 * customer, table and session.
 */
namespace RalteTor.Edge.Data;

public class LocalReservation
{
    public long Id { get; set; }
    public long? CloudId { get; set; }
    public long? CustomerId { get; set; }
    public string CustomerName { get; set; } = "";
    /// <summary>
    /// The duration is stored as whole minutes in an int.
    /// </summary>
    public int DurationMinutes { get; set; }
    public string LocalUuid { get; set; } = Guid.NewGuid().ToString("N");
    public string? Note { get; set; }
    public int PartySize { get; set; }
    public string? Phone { get; set; }
    public DateTimeOffset ReservedAt { get; set; }
    public long? SessionId { get; set; }
    public string Status { get; set; } = "";
    public SyncStatus SyncStatus { get; set; }
    public long? TableId { get; set; }
}
