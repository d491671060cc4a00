/*
 * Plain record of one cash movement; its shift and credential links are optional ids.
 */
namespace RalteTor.Edge.Data;

public class LocalCashMovement
{
    public long Id { get; set; }
    public decimal Amount { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public long? CredentialId { get; set; }
    /// <summary>
    /// Each new instance starts with a fresh 32-character GUID string that has no hyphens.
    /// </summary>
    public string LocalUuid { get; set; } = Guid.NewGuid().ToString("N");
    public string? Note { get; set; }
    public string? PaymentMethod { get; set; }
    public long? ShiftId { get; set; }
    public SyncStatus SyncStatus { get; set; }
    public string Type { get; set; } = "";
}
