namespace RalteTor.Edge.Shared;

/// <summary>
/// Kiosk / edge tarafında sadakat programı özeti.
/// </summary>
public sealed record LoyaltyProgramDto(
    decimal PointsPerCurrency,
    decimal PointValue,
    int MinPointsToRedeem,
    bool IsActive,
    int ActiveEdgeDevices = 1,
    string? CafeCode = null,
    int Revision = 0);
