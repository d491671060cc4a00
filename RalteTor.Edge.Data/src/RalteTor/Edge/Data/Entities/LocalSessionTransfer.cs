/*
 * Records time and money moved from one session to another, with the source table name, the
 * duration and an optional tariff name.
 */
namespace RalteTor.Edge.Data;

public class LocalSessionTransfer
{
    public long Id { get; set; }
    public decimal Amount { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public int DurationMinutes { get; set; }
    public long FromSessionId { get; set; }
    public string FromTableName { get; set; } = "";
    public string LocalUuid { get; set; } = Guid.NewGuid().ToString("N");
    public SyncStatus SyncStatus { get; set; }
    public string? TariffName { get; set; }
    public long ToSessionId { get; set; }
}
