/*
 * Holds the state of one play session at a table: timing and pause data, tariff and player count,
 * and refund details. It keeps money fields for the total, paid, prepaid, discount, free and
 * transferred amounts. It also carries customer verification data with a bind version.
 */
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Data;

public class LocalSession
{
    public long Id { get; set; }
    public DateTimeOffset? ArrivedAt { get; set; }
    /// <summary>
    /// Both auto-pause fields are nullable and stay empty unless an auto-pause is recorded.
    /// </summary>
    public DateTimeOffset? AutoPauseEndsAt { get; set; }
    public int? AutoPausedPlannedMinutes { get; set; }
    public long? CloudId { get; set; }
    public long? CustomerId { get; set; }
    public decimal DiscountAmount { get; set; }
    public long? DiscountAuthorizedBy { get; set; }
    public string? DiscountReason { get; set; }
    public DateTimeOffset? EndedAt { get; set; }
    public decimal FreeAmount { get; set; }
    public string? FreeReason { get; set; }
    public bool IsFree { get; set; }
    public string LocalUuid { get; set; } = Guid.NewGuid().ToString("N");
    public decimal PaidAmount { get; set; }
    /// <summary>
    /// Pause intervals are kept as JSON text that defaults to an empty string, not to an empty JSON
    /// array.
    /// </summary>
    public string PausedIntervalsJson { get; set; } = "";
    public int? PlannedMinutes { get; set; }
    public int PlayerCount { get; set; }
    public decimal PrepaidAmount { get; set; }
    /// <summary>
    /// Nullable JSON text. LocalSessionTariffPeriod has a field with the same name for each period.
    /// </summary>
    public string? PricingSnapshotJson { get; set; }
    public string? RefundReason { get; set; }
    public DateTimeOffset? RefundedAt { get; set; }
    public long? RefundedBy { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public SessionState Status { get; set; }
    public SyncStatus SyncStatus { get; set; }
    public long TableId { get; set; }
    public long TariffId { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal TransferredAmount { get; set; }
    public string? TransferredFrom { get; set; }
    /// <summary>
    /// An int that starts at zero on a new instance.
    /// </summary>
    public int CustomerBindVersion { get; set; }
    public string? CustomerProof { get; set; }
    public string? CustomerVerificationCode { get; set; }
    /// <summary>
    /// Nullable expiry that goes with CustomerVerificationCode.
    /// </summary>
    public DateTimeOffset? CustomerVerificationExpiresAt { get; set; }
    public string? CustomerVerifiedVisitDaysJson { get; set; }
}
