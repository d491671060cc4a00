/*
 * A synced tariff's pricing fields stored as one row, with category ids and the last synced
 * payload kept as JSON text. Three unmapped members travel with it in memory only.
 */
using System.ComponentModel.DataAnnotations.Schema;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Data;

public class SnapshotTariff
{
    public long Id { get; set; }
    public string? CategoryIdsJson { get; set; }
    public DateTimeOffset? CloudUpdatedAt { get; set; }
    public int? DurationMinutes { get; set; }
    public decimal HourlyRate { get; set; }
    public int IncrementMinutes { get; set; }
    public decimal IncrementPrice { get; set; }
    public bool IsActive { get; set; }
    public string? LastSyncedJson { get; set; }
    public decimal MinCharge { get; set; }
    public int MinDurationMinutes { get; set; }
    public int MinimumMinutes { get; set; }
    public string Name { get; set; } = "";
    public decimal OpeningFee { get; set; }
    public bool PricingIncludesPlayers { get; set; }
    public string? PublicId { get; set; }
    public int Revision { get; set; }
    public int RoundingStep { get; set; }
    public string RoundingType { get; set; } = "";
    public DateTimeOffset SyncedAt { get; set; }
    public string Type { get; set; } = "";
    // Pricing context carried with the tariff while a session is priced (from settings or the
    // session's frozen contract); not stored.
    [NotMapped] public bool HighestMinCharge { get; set; }
    [NotMapped] public bool MinChargePerPeriod { get; set; }
    /// <summary>
    /// EF does not load this from the database. After a query it holds Block, the enum's zero
    /// member, until a caller sets it.
    /// </summary>
    [NotMapped] public TariffSlotRule SlotRule { get; set; }
}
