/*
 * Immutable records that carry one tariff's pricing and rounding settings, duration, category ids,
 * schedules and sync-related status for management screens, and an id-and-name pair for a
 * category.
 */
namespace RalteTor.Edge.Shared;

public sealed record TariffManageView(long Id, string PublicId, int Revision,
    string Name, string Type, decimal HourlyRate, decimal OpeningFee,
    int MinimumMinutes, int IncrementMinutes, decimal? IncrementPrice,
    decimal MinCharge, int RoundingStep, string RoundingType, bool IsActive,
    int? DurationMinutes, IReadOnlyList<long> CategoryIds,
    IReadOnlyList<TariffManageScheduleView> Schedules, bool Archived, bool LocalOnly,
    string SyncState, long? OpenConflictId, int PendingOps, string? RejectedChange = null);

public sealed record TariffCategoryView(long Id, string Name);
