/*
 * One stretch of a session under a single tariff, with its player count, billed minutes, variable
 * amount and pricing snapshot.
 */
namespace RalteTor.Edge.Data;

public class LocalSessionTariffPeriod
{
    public long Id { get; set; }
    public int BilledMinutes { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>
    /// Nullable, while StartedAt is required.
    /// </summary>
    public DateTimeOffset? EndedAt { get; set; }
    public string LocalUuid { get; set; } = Guid.NewGuid().ToString("N");
    public int PlayerCount { get; set; }
    public string? PricingSnapshotJson { get; set; }
    public long SessionId { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public SyncStatus SyncStatus { get; set; }
    public long TariffId { get; set; }
    public string TariffName { get; set; } = "";
    public decimal VariableAmount { get; set; }
}
