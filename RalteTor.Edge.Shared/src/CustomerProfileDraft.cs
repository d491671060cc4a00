namespace RalteTor.Edge.Shared;

/// <summary>
/// Kiosk → Cloud müşteri profili güncelleme request body'si. <see cref="Name"/> required.
/// </summary>
public sealed record CustomerProfileDraft(
    string Name,
    string? Phone = null,
    string? Email = null,
    DateTimeOffset? BirthDate = null,
    string? Notes = null);
