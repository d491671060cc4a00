/*
 * Immutable positional records holding a remote-close request body and its two possible replies,
 * an acknowledgement or a refusal; they carry data only and compare by value.
 */
using System;

namespace RalteTor.Edge.UI;

/// <summary>
/// Trailing fields default to null, and Replayed to false, so a caller can build one from the first
/// four values alone.
/// </summary>
internal sealed record RemoteCloseAck(
    bool Ok,
    bool AlreadyClosed,
    long? SessionId,
    string Message,
    string? CloseKind = null,
    decimal? Gross = null,
    decimal? Discount = null,
    decimal? Net = null,
    decimal? CollectedNow = null,
    bool Replayed = false,
    string? CloseRequestId = null);

/// <summary>
/// All five values must be passed by position; the three numeric ones accept null.
/// </summary>
internal sealed record RemoteCloseRefusal(
    string Error,
    string Code,
    decimal? CurrentAmount,
    int? RetryAfterSeconds,
    int? RemainingAttempts);

/// <summary>Edge remote-close body.</summary>
internal sealed record RemoteCloseBody(
    string CloseRequestId,
    string CloseKind,
    decimal ExpectedGross,
    DateTimeOffset? QuotedAt,
    string PaymentMethod,
    decimal? CashAmount,
    decimal? CardAmount,
    decimal? DiscountAmount,
    decimal? DiscountPercent,
    string? DiscountReason,
    string? FreeReason,
    bool UseBonus,
    long? ApproverId = null,
    string? ApprovalCode = null);
