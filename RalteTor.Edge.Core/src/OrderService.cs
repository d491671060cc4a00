/*
 * Records that carry order data into and out of the order service: one input per requested item
 * line, one view per stored item line, and one view per order that holds its item lines.
 */
namespace RalteTor.Edge.Core;

// Order input and view records used by the order service.
public sealed record OrderItemInput(long? ProductId, string Name, int Quantity, decimal? UnitPrice);

/// <summary>
/// Kitchen fields default to null, so a view can be built without kitchen data.
/// </summary>
public sealed record OrderItemView(
    long Id,
    long? ProductId,
    string Name,
    int Quantity,
    decimal UnitPrice,
    decimal LineTotal,
    string? KitchenStatus = null,
    DateTimeOffset? KitchenReadyAt = null);

public sealed record OrderView(
    long Id,
    string LocalUuid,
    long TableId,
    long? SessionId,
    decimal Total,
    string Status,
    IReadOnlyList<OrderItemView> Items,
    string? TransferredFromTable = null,
    string? AddedByName = null,
    DateTimeOffset? CreatedAt = null);
