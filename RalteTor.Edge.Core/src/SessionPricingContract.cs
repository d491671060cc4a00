/*
 * Freezes a tariff and its schedules into a versioned snapshot, so that a session's pricing can be
 * stored as JSON and rebuilt later. FromRows copies the row data into nested records and stamps
 * the Window slot rule. ToJson and FromJson round-trip the snapshot through one shared static set
 * of serializer options. Materialize turns a decoded snapshot back into tariff and schedule
 * objects for pricing code.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

public sealed record SessionPricingContract(int Version, long TariffId, int TariffRevision,
    DateTimeOffset FrozenAt, SessionPricingContract.ContractTariff Tariff,
    IReadOnlyList<SessionPricingContract.ContractSchedule> Schedules,
    string? TariffPublicId = null, int? SlotRule = null)
{
    /// <summary>
    /// FromRows stamps this value, but FromJson does not check it when reading.
    /// </summary>
    public const int CurrentVersion = 1;

    /// <summary>
    /// Case-insensitive reading also accepts PascalCase names. Nullable fields such as
    /// TariffPublicId are left out of the written JSON when they are null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Schedules whose TariffId differs from the tariff's are dropped, so callers may pass a
    /// combined list. The two min-charge flags come from the caller, not from the tariff row.
    /// </summary>
    public static SessionPricingContract FromRows(SnapshotTariff tariff,
        IEnumerable<SnapshotTariffSchedule> allSchedules, DateTimeOffset frozenAt,
        bool highestMinCharge = false, bool minChargePerPeriod = false) =>
        new(CurrentVersion, tariff.Id, tariff.Revision, frozenAt,
            new ContractTariff(tariff.Type, tariff.HourlyRate, tariff.OpeningFee,
                tariff.MinimumMinutes, tariff.IncrementMinutes, tariff.IncrementPrice,
                tariff.MinCharge, tariff.RoundingStep, tariff.RoundingType, tariff.DurationMinutes,
                highestMinCharge, minChargePerPeriod),
            allSchedules.Where(x => x.TariffId == tariff.Id)
                .Select(x => new ContractSchedule(x.DayOfWeek, x.StartTime, x.EndTime, x.Price, x.IsActive, x.OpeningFee, x.MinCharge))
                .ToList(),
            tariff.PublicId,
            (int)TariffSlotRule.Window);

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// Blank input, malformed JSON and JSON without a tariff object all yield null rather than an
    /// exception.
    /// </summary>
    public static SessionPricingContract? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var c = JsonSerializer.Deserialize<SessionPricingContract>(json, Json);
            // Tariff is declared non-nullable, but deserialization leaves it null when the
            // property is absent, so this check is needed.
            return c is not null && c.Tariff is not null ? c : null;
        }
        catch (JsonException) { return null; }
    }

    // The slot rule travels with the snapshot, so tariff edits do not touch a
    // session already in progress. An envelope written without it deserializes
    // with a null rule and computes as Block.
    [JsonIgnore]
    public TariffSlotRule FrozenSlotRule => SlotRule == (int)TariffSlotRule.Window
        ? TariffSlotRule.Window : TariffSlotRule.Block;

    /// <summary>
    /// The snapshot does not carry the tariff name, so Name is set empty, and the rebuilt tariff is
    /// always marked active.
    /// </summary>
    public (SnapshotTariff Tariff, IReadOnlyList<SnapshotTariffSchedule> Schedules) Materialize()
    {
        var t = new SnapshotTariff
        {
            Id = TariffId, Name = string.Empty, Type = Tariff.Type, HourlyRate = Tariff.HourlyRate,
            OpeningFee = Tariff.OpeningFee, MinimumMinutes = Tariff.MinimumMinutes,
            IncrementMinutes = Tariff.IncrementMinutes, IncrementPrice = Tariff.IncrementPrice,
            MinCharge = Tariff.MinCharge, RoundingStep = Tariff.RoundingStep,
            RoundingType = Tariff.RoundingType, DurationMinutes = Tariff.DurationMinutes,
            HighestMinCharge = Tariff.HighestMinCharge,
            MinChargePerPeriod = Tariff.MinChargePerPeriod,
            SlotRule = FrozenSlotRule,
            IsActive = true
        };
        // Schedule Ids are synthetic 1-based positions, not the original row Ids: three schedules
        // get Ids 1, 2 and 3.
        var s = Schedules.Select((x, i) => new SnapshotTariffSchedule
        {
            Id = i + 1, TariffId = TariffId, DayOfWeek = x.DayOfWeek, StartTime = x.StartTime,
            EndTime = x.EndTime, Price = x.Price, IsActive = x.IsActive, OpeningFee = x.OpeningFee,
            MinCharge = x.MinCharge
        }).ToList();
        return (t, s);
    }

    // Planners reject non-positive rates as a data error; snapshot decode must not,
    // or a zero edge-tariff session would be permanently unreadable.
    public sealed record ContractTariff(string Type, decimal HourlyRate, decimal OpeningFee,
        int MinimumMinutes, int IncrementMinutes, decimal IncrementPrice, decimal MinCharge,
        int RoundingStep, string RoundingType, int? DurationMinutes, bool HighestMinCharge = false,
        bool MinChargePerPeriod = false);

    public sealed record ContractSchedule(int? DayOfWeek, string? StartTime, string? EndTime,
        decimal Price, bool IsActive, decimal OpeningFee, decimal? MinCharge = null);
}
