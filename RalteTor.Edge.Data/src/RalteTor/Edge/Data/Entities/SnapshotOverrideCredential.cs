/*
 * Copy of one staff credential with role, permissions JSON, a salted PIN hash and an optional
 * second salted approval PIN hash.
 */
namespace RalteTor.Edge.Data;

public class SnapshotOverrideCredential
{
    public long Id { get; set; }
    public bool CanDiscount { get; set; }
    public string Name { get; set; } = "";
    public string? PermissionsJson { get; set; }
    public string PinHash { get; set; } = "";
    public string PinSalt { get; set; } = "";
    public string Role { get; set; } = "";
    public string? RoleSlug { get; set; }
    public DateTimeOffset SyncedAt { get; set; }
    public string? RoleName { get; set; }
    public string? ApprovalPinHash { get; set; }
    public string? ApprovalPinSalt { get; set; }
    /// <summary>
    /// Nullable JSON text, like PermissionsJson.
    /// </summary>
    public string? ReportCategoryScopeJson { get; set; }
}
