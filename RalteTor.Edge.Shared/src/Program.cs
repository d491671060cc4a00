/*
 * Value-equality records holding loyalty program settings and a single visit-discount tier.
 */
namespace RalteTor.Edge.Shared;

public sealed record LoyaltyProgramPayload(
    decimal PointsPerCurrency,
    decimal PointValue,
    int MinPointsToRedeem,
    bool IsActive);

public sealed record VisitDiscountTierPayload(int VisitNumber, decimal DiscountPercent);
