/*
 * Immutable request records that carry the inputs for seating on a tariff, verifying a backup,
 * checking or installing updates, setting a kitchen status, and adjusting or entering stock.
 */
namespace RalteTor.Edge.Core;

/// <summary>
/// When only TariffId and PlannedMinutes are given, the defaults give zero prepaid by cash for one
/// player, with no time budget and no customer.
/// </summary>
public sealed record SeatRequest(
    long TariffId,
    int? PlannedMinutes,
    decimal PrepaidAmount = 0m,
    string PrepaidMethod = "cash",
    int PlayerCount = 1,
    decimal? TimeBudgetAmount = null,
    long? CustomerId = null);
public sealed record VerifyBackupRequest(string Path);
public sealed record UpdateCheckRequest(Shared.UpdateManifest Manifest, string? Channel = null);
public sealed record UpdateInstallNowRequest(string? Consent = null, bool ConfirmOpenSessions = false);
public sealed record KitchenStatusRequest(string Status);
/// <summary>
/// MutationId defaults to null, so callers may leave it out.
/// </summary>
public sealed record StockAdjustRequest(long ProductId, decimal NewQuantity, string Reason, string? MutationId = null);
public sealed record StockEntryRequest(long ProductId, decimal Quantity, decimal? UnitCost, string? MutationId = null);
