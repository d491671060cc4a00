/*
 * An amount owed by one customer, with an optional authoriser, creator and note; unlike most
 * entities here it has no sync status field.
 */
namespace RalteTor.Edge.Data;

public class LocalReceivable
{
    public long Id { get; set; }
    public decimal Amount { get; set; }
    public long? AuthorizedBy { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public long? CredentialId { get; set; }
    public long CustomerId { get; set; }
    public string LocalUuid { get; set; } = Guid.NewGuid().ToString("N");
    public string? Note { get; set; }
}
