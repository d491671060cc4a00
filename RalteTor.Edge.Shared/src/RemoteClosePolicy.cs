/*
 * Defines two immutable records exchanged when an edge till asks a server to close a table.
 * RemoteCloseCommand carries the request: the till's expected gross, payment split, and discount
 * or approval details. RemoteCloseResult carries the outcome. The command replaces the record's
 * built-in member printing, so its ToString shows a chosen subset of fields.
 */
#nullable enable
namespace RalteTor.Edge.Shared;

/// <summary>
/// Only Ok is required; every other field defaults to null, false or zero, so a result can carry
/// just the fields that matter for success or failure.
/// </summary>
public sealed record RemoteCloseResult(
    bool Ok,
    long? SessionId = null,
    bool AlreadyClosed = false,
    string? Error = null,
    int StatusCode = 0,
    string? Code = null,
    string? Message = null,
    string? CloseKind = null,
    decimal? Gross = null,
    decimal? Discount = null,
    decimal? Net = null,
    decimal? CollectedNow = null,
    decimal? CurrentAmount = null,
    bool Replayed = false,
    int? RetryAfterSeconds = null,
    int? RemainingAttempts = null,
    string? CloseRequestId = null);

/// <summary>
/// Versioned edge-to-server close intent.
/// </summary>
public sealed record RemoteCloseCommand(
    string CloseRequestId,
    long TableId,
    string CloseKind,
    long CredentialId,
    decimal ExpectedGross,
    DateTimeOffset? QuotedAt,
    string? PaymentMethod = null,
    decimal? CashAmount = null,
    decimal? CardAmount = null,
    decimal? DiscountAmount = null,
    decimal? DiscountPercent = null,
    string? DiscountReason = null,
    string? FreeReason = null,
    long? ApproverId = null,
    string? ApprovalCode = null,
    bool UseBonus = false)
{
    /// <summary>Wire/version contract for tills emitting the new request shape.</summary>
    public const int ContractVersion = 2;

    /// <summary>
    /// The record's ToString calls this to fill the text between the braces, and returning true
    /// tells it that members were written. CashAmount, CardAmount, DiscountReason and FreeReason
    /// are left out of that text.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append($"CloseRequestId = {CloseRequestId}, TableId = {TableId}, CloseKind = {CloseKind}, CredentialId = {CredentialId}, ");
        builder.Append($"ExpectedGross = {ExpectedGross}, QuotedAt = {QuotedAt}, PaymentMethod = {PaymentMethod}, ");
        builder.Append($"DiscountAmount = {DiscountAmount}, DiscountPercent = {DiscountPercent}, ApproverId = {ApproverId}, ");
        // ApprovalCode prints only as null or ***, so its value never appears in ToString output.
        builder.Append($"ApprovalCode = {(ApprovalCode == null ? "null" : "***")}, UseBonus = {UseBonus}");
        return true;
    }
}
