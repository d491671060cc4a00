/*
 * Plain row for one logged action: its description plus an optional amount, entity reference,
 * credential, user name and Via value.
 */
namespace RalteTor.Edge.Data;

public class LocalActivityLog
{
    public long Id { get; set; }
    public string Action { get; set; } = "";
    public decimal? Amount { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public long? CredentialId { get; set; }
    public string Description { get; set; } = "";
    public long? EntityId { get; set; }
    public string? EntityType { get; set; }
    public string? LocalUuid { get; set; }
    public string? UserName { get; set; }
    public string? Via { get; set; }
}
