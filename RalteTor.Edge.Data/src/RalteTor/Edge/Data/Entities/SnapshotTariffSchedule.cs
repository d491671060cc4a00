/*
 * A tariff's priced time slot, with start and end kept as text and an optional day of week and
 * minimum charge.
 */
namespace RalteTor.Edge.Data;

public class SnapshotTariffSchedule
{
    public long Id { get; set; }
    public int? DayOfWeek { get; set; }
    public string EndTime { get; set; } = "";
    public bool IsActive { get; set; }
    public decimal? MinCharge { get; set; }
    public decimal OpeningFee { get; set; }
    public decimal Price { get; set; }
    public string StartTime { get; set; } = "";
    public DateTimeOffset SyncedAt { get; set; }
    public long TariffId { get; set; }
}
