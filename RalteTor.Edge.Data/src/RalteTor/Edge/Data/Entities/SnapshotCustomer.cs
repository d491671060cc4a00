/*
 * Copy of one customer with balance, loyalty points and tier, bonus minutes, contact details and
 * sync fields.
 */
namespace RalteTor.Edge.Data;

public class SnapshotCustomer
{
    public long Id { get; set; }
    public decimal Balance { get; set; }
    public DateTimeOffset? BirthDate { get; set; }
    public int BonusMinutes { get; set; }
    public DateTimeOffset? CreatedAt { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }
    public string? Email { get; set; }
    /// <summary>
    /// Nullable and with no default, unlike LocalUuid on the Local entities.
    /// </summary>
    public string? LocalUuid { get; set; }
    public int LoyaltyPoints { get; set; }
    public string Name { get; set; } = "";
    public string? Notes { get; set; }
    public string? Phone { get; set; }
    public string? PortalCode { get; set; }
    /// <summary>
    /// Holds a hash, not the token itself.
    /// </summary>
    public string? QrTokenHash { get; set; }
    public SyncStatus SyncStatus { get; set; }
    public DateTimeOffset SyncedAt { get; set; }
    public string? LoyaltyTierName { get; set; }
}
