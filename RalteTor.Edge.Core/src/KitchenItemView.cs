namespace RalteTor.Edge.Core;

/// <summary>Flat row for the kitchen monitor.</summary>
public sealed record KitchenItemView(
    long Id, long OrderId, long TableId, string TableName,
    string Name, int Quantity, string Status, string Station = "kitchen", DateTimeOffset CreatedAt = default, DateTimeOffset? ReadyAt = default, long? InboxItemId = default);
