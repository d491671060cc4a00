/*
 * Plain row for one change to a customer's balance, with the amounts before and after, the delta
 * and a reason. It also holds optional order, payment and session links, an idempotency key and a
 * sync status.
 */
namespace RalteTor.Edge.Data;

public class LocalBalanceMovement
{
    public long Id { get; set; }
    public long? AuthBy { get; set; }
    public decimal BalanceAfter { get; set; }
    public decimal BalanceBefore { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public long CustomerId { get; set; }
    public decimal Delta { get; set; }
    public string? IdempotencyKey { get; set; }
    /// <summary>
    /// An instance created in code gets a new Guid as 32 hex digits with no hyphens ("N" format);
    /// rows loaded from the database replace it with the stored value.
    /// </summary>
    public string LocalUuid { get; set; } = Guid.NewGuid().ToString("N");
    public string? Note { get; set; }
    public long? OrderId { get; set; }
    public long? PaymentId { get; set; }
    public string? PaymentMethod { get; set; }
    public string Reason { get; set; } = "";
    public long? SessionId { get; set; }
    public SyncStatus SyncStatus { get; set; }
}
