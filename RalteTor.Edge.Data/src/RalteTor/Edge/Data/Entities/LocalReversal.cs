/*
 * Records the reversal of one session, with a reason, an optional authoriser and the shift it came
 * from.
 */
namespace RalteTor.Edge.Data;

public class LocalReversal
{
    public long Id { get; set; }
    public long? AuthBy { get; set; }
    public long? CloudId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public string LocalUuid { get; set; } = Guid.NewGuid().ToString("N");
    public long? OriginShiftId { get; set; }
    public string Reason { get; set; } = "";
    public long SessionId { get; set; }
    public SyncStatus SyncStatus { get; set; }
}
