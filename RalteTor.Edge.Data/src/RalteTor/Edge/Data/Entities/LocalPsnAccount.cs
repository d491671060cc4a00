/*
 * Holds one account with its game list, status and notes, and up to two table assignments.
 */
namespace RalteTor.Edge.Data;

public class LocalPsnAccount
{
    public long Id { get; set; }
    public string AccountName { get; set; } = "";
    public string? BackupCode { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>
    /// A single string that defaults to empty, not a collection.
    /// </summary>
    public string Games { get; set; } = "";
    public string LocalUuid { get; set; } = Guid.NewGuid().ToString("N");
    public string? Notes { get; set; }
    public string Password { get; set; } = "";
    public long? PrimaryTableId { get; set; }
    public long? SecondaryTableId { get; set; }
    public string Status { get; set; } = "";
    public DateTimeOffset UpdatedAt { get; set; }
}
