using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

// ─── SessionService contracts ───

public sealed record DiscountLine(
    string Type,
    decimal Amount,
    string? Label = null);

/// <summary>
/// Payment, discount, coupon, points and manager PIN fields are all optional with defaults, so
/// callers set only what applies.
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
    DateTimeOffset? QuotedAt = null,
    IReadOnlyList<DiscountLine>? DiscountBreakdown = null,
    decimal? CashAmount = null,
    decimal? CardAmount = null,
    bool ApplyVisitDiscount = false,
    bool ApplyCampaign = false,
    string? ManagerPin = null);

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
