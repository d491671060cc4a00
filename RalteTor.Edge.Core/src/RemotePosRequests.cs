namespace RalteTor.Edge.Core;

/// <summary>
/// Body for POST api/pos/remote-close/sessions/{id}. Field names match CloseSessionRequestDto
/// so the Core proxy can relay close requests verbatim.
/// </summary>
public sealed record RemoteCloseRequest(
    string CloseKind,
    decimal ExpectedGross,
    DateTimeOffset? QuotedAt,
    string? CloseRequestId = null,
    string? PaymentMethod = null,
    decimal? CashAmount = null,
    decimal? CardAmount = null,
    decimal? DiscountAmount = null,
    decimal? DiscountPercent = null,
    string? DiscountReason = null,
    string? FreeReason = null,
    long? ApproverId = null,
    string? ApprovalCode = null,
    bool UseBonus = false
);

/// <summary>
/// Body for a remote session cancel. Both fields are optional.
/// </summary>
public sealed record RemoteCancelRequest(
    string? Reason = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("idempotencyKey")] string? RequestId = null
);

/// <summary>
/// Body for re-queueing skipped items. Ids is optional: a body that omits it binds to null rather
/// than an empty list, so a handler sees null and an empty array as two separate cases. The list is
/// read-only and may hold duplicate ids.
/// </summary>
public sealed record RequeueSkippedRequest(IReadOnlyList<long>? Ids = null);

/// <summary>Body for POST api/pos/remote-coupon/validate.</summary>
public sealed record ValidateCouponRequest(string Code, decimal Amount, long? CustomerId = null);

/// <summary>Body for POST api/pos/remote-redeem. SessionId scopes the redeem to a tab.</summary>
public sealed record RedeemValueRequest(int Points, decimal? MaxValue = null, long? CustomerId = null, long? SessionId = null);
