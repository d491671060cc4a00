/*
 * Salted hash of one credential's pattern, keyed by CredentialId, with no separate Id.
 */
namespace RalteTor.Edge.Data;

public class LocalStaffPattern
{
    public long CredentialId { get; set; }
    public string PatternHash { get; set; } = "";
    public string PatternSalt { get; set; } = "";
    public DateTimeOffset UpdatedAt { get; set; }
}
