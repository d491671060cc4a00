/*
 * Header of a game exchange, with the totals of games given and taken, a net amount and its lines
 * in Items.
 */
namespace RalteTor.Edge.Data;

public class LocalGameExchange
{
    public long Id { get; set; }
    public long? CloudId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }
    public string ExchangeNo { get; set; } = "";
    public decimal GivenTotal { get; set; }
    public string LocalUuid { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Stored next to GivenTotal and TakenTotal; nothing here computes it from them.
    /// </summary>
    public decimal NetAmount { get; set; }
    public string? Notes { get; set; }
    public string? PaymentMethod { get; set; }
    public string Status { get; set; } = "";
    public SyncStatus SyncStatus { get; set; }
    public decimal TakenTotal { get; set; }
    /// <summary>
    /// Starts as an empty list, so it is never null on a new instance.
    /// </summary>
    public List<LocalGameExchangeItem> Items { get; set; } = new();
}
