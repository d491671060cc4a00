namespace RalteTor.Edge.Data;

/// <summary>A customer request from the cloud (order, waiter call, table open, tournament join)
/// waiting for the till; unique per Kind + CloudRequestId.</summary>
public class CustomerInboxItem
{
    public long Id { get; set; }
    public string Kind { get; set; } = "";
    public long CloudRequestId { get; set; }
    public string? SessionUuid { get; set; }
    public string? TableName { get; set; }
    public string? TablePublicId { get; set; }
    public string? CustomerName { get; set; }
    public string PayloadJson { get; set; } = "";
    public string Status { get; set; } = "";
    public string? Resolution { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? ResolvedAt { get; set; }
}
