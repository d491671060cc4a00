using System.Text.Json.Serialization;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

// ─── SessionService contracts ───

public sealed record DiscountLine(
    string Type,
    decimal Amount,
    string? Label = null);

/// <summary>
/// Payment, discount, coupon, points and manager PIN fields are all optional with defaults, so
/// callers set only what applies. The till names the quote moment "billedAt" and the breakdown
/// "discountLines"; its quick free close sends "free"/"reason", and a long-open retry carries the
/// approver PIN as "longOpenManagerPin" or "longOpenApprovalToken".
/// </summary>
public sealed record CloseSessionRequest(
    string PaymentMethod,
    long? CustomerId,
    DiscountInput Discount,
    string? CouponCode = null,
    int? PointsToRedeem = null,
    bool UseBonus = false,
    decimal? FinalPayment = null,
    bool FreeClose = false,
    string? FreeReason = null,
    string? FreeManagerPin = null,
    [property: JsonPropertyName("billedAt")] DateTimeOffset? QuotedAt = null,
    [property: JsonPropertyName("discountLines")] IReadOnlyList<DiscountLine>? DiscountBreakdown = null,
    decimal? CashAmount = null,
    decimal? CardAmount = null,
    bool ApplyVisitDiscount = false,
    bool ApplyCampaign = false,
    string? ManagerPin = null,
    bool Free = false,
    string? Reason = null,
    string? LongOpenManagerPin = null,
    string? LongOpenApprovalToken = null)
{
    public bool FreeClose { get; init; } = FreeClose || Free;
    public string? FreeReason { get; init; } = FreeReason ?? Reason;
    public string? ManagerPin { get; init; } = ManagerPin ?? LongOpenManagerPin ?? LongOpenApprovalToken;
}

public sealed record AttachCustomerRequest(long? CustomerId);

public sealed record CustomerQrVerifyRequest(string Qr)
{
    /// <summary>
    /// ToString is overridden so logging the record never prints the QR value; the
    /// compiler-generated version would include it.
    /// </summary>
    public override string ToString() => "CustomerQrVerifyRequest { Qr = *** }";
}

public sealed record CustomerApprovalVerifyRequest(
    long CustomerId,
    ProgramApproval Approval,
    string? Reason = null);
