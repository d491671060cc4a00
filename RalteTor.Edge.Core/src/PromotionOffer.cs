namespace RalteTor.Edge.Core;

// The offer shown to a customer at session start: the single best discount
// (what EvaluateAsync returns) plus the RAW promotion value (so the screen can show
// "X% off" / "RM 5.00 off") and the pre/post-discount amounts. None (below) = nothing
// applies / no active promo.
public sealed record PromotionOffer(bool IsActive, long PromotionId, string Name, string DiscountType,
    decimal Value, decimal BaseAmount, decimal DiscountAmount, bool IsUnbounded)
{
    /// <summary>
    /// Shared sentinel for "nothing applies". Callers test IsActive rather than reference equality,
    /// and every amount is zero, so it never discounts anything.
    /// </summary>
    public static readonly PromotionOffer None = new(
        IsActive: false, PromotionId: 0, Name: string.Empty, DiscountType: string.Empty,
        Value: 0m, BaseAmount: 0m, DiscountAmount: 0m, IsUnbounded: false);
}
