/*
 * A synced table category with an optional default tariff id and a sort position.
 */
namespace RalteTor.Edge.Data;

public class SnapshotTableCategory
{
    public long Id { get; set; }
    public long? DefaultTariffId { get; set; }
    public string Name { get; set; } = "";
    public int SortOrder { get; set; }
    public DateTimeOffset SyncedAt { get; set; }
}
