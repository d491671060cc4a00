/*
 * Names the six origin strings a discount breakdown entry may carry and tests a value against
 * them; matching is exact and case-sensitive, and null is unknown.
 */
namespace RalteTor.Edge.Shared;

/// <summary>
/// Adisyondaki indirim kökeni `type` değerleri.
/// </summary>
public static class DiscountBreakdownType
{
    public const string Manual = "manual";
    public const string Loyalty = "loyalty";
    public const string Campaign = "campaign";
    public const string Coupon = "coupon";
    public const string Promotion = "promotion";

    public const string Free = "free";

    private static readonly HashSet<string> Known =
        new(StringComparer.Ordinal) { Manual, Loyalty, Campaign, Coupon, Promotion, Free };

    public static bool IsKnown(string? type) => type is not null && Known.Contains(type);
}
