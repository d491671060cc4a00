/*
 * One log entry that ties an internal IP and a MAC to a user, a timestamp and an optional session.
 */
namespace RalteTor.Edge.Data;

public class LocalIpLog
{
    public long Id { get; set; }
    public string InternalIp { get; set; } = "";
    public string LocalUuid { get; set; } = Guid.NewGuid().ToString("N");
    public string Mac { get; set; } = "";
    public long? SessionId { get; set; }
    public SyncStatus SyncStatus { get; set; }
    public DateTimeOffset Timestamp { get; set; }
    public string User { get; set; } = "";
}
