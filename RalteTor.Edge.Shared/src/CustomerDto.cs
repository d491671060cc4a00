namespace RalteTor.Edge.Shared;

/// <summary>
/// Kiosk / edge tarafında müşteri özeti.
/// </summary>
public sealed record CustomerDto(
    long Id,
    string Name,
    decimal Balance,
    int LoyaltyPoints = 0,
    int BonusMinutes = 0,
    DateTimeOffset? BirthDate = null,
    string? Phone = null,
    string? PortalCode = null,
    string? QrTokenHash = null,
    string? Email = null,
    string? Notes = null,
    string? LoyaltyTierName = null);
