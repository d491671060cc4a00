/*
 * One sync batch run with its direction, success and failure counts, and start time; FinishedAt
 * stays null until it is set.
 */
namespace RalteTor.Edge.Data;

public class SyncLog
{
    public long Id { get; set; }
    public string BatchId { get; set; } = "";
    public SyncDirection Direction { get; set; }
    public int FailCount { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
    public int OkCount { get; set; }
    public DateTimeOffset StartedAt { get; set; }
}
