/*
 * Declares immutable records carrying loyalty program settings, earn and redeem outcomes,
 * redemption quotes and point movement entries.
 */
namespace RalteTor.Edge.Core;

/// <summary>
/// The last three parameters are optional, defaulting to one active edge device, no cafe code and
/// revision zero, so calls giving only the first four values still compile.
/// </summary>
public sealed record LoyaltyProgramView(
    decimal PointsPerCurrency, decimal PointValue, int MinPointsToRedeem, bool IsActive,
    int ActiveEdgeDevices = 1, string? CafeCode = null, int Revision = 0);
public sealed record LoyaltyEarn(int Earned, int Balance);
public sealed record LoyaltyRedeem(bool Ok, int Points, decimal Value, int Balance, string? Message);

/// <summary>Simulación de canje.</summary>
public sealed record LoyaltyRedeemQuote(
    decimal Value, int UsablePoints, int? MaxPoints, string? Message = null);

public sealed record LoyaltyMovementView(
    int Delta, string? Reason, int PointsAfter, decimal? MonetaryValue, DateTimeOffset CreatedAt);
