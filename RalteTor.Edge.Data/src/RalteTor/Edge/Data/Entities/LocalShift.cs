/*
 * One cash shift, from its opening float to an optional closing count, with who opened and who
 * closed it.
 */
namespace RalteTor.Edge.Data;

public class LocalShift
{
    public long Id { get; set; }
    public DateTimeOffset? ClosedAt { get; set; }
    public string? ClosedBy { get; set; }
    /// <summary>
    /// Nullable, so a count that was never recorded is different from a count of zero.
    /// </summary>
    public decimal? ClosingCount { get; set; }
    public long? HandedOverToCredentialId { get; set; }
    public string LocalUuid { get; set; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset OpenedAt { get; set; }
    public string OpenedBy { get; set; } = "";
    public decimal OpeningFloat { get; set; }
    public SyncStatus SyncStatus { get; set; }
}
