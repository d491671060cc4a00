/*
 * Immutable record for one ordered item; an omitted Station becomes "kitchen" and an omitted
 * CreatedAt becomes default(DateTimeOffset).
 */
namespace RalteTor.Edge.UI;

internal sealed record KitchenRow(
    long Id, long OrderId, long TableId, string Name, int Quantity, string Status,
    string Station = "kitchen", string? TableName = null, DateTimeOffset CreatedAt = default,
    long? InboxItemId = null);
