
/*
 * Immutable request records for creating orders, shrinking or removing items, and paying. None of
 * them validate their input.
 */
namespace RalteTor.Edge.Core
{
    public sealed record CreateOrderRequest(long TableId, long? SessionId,
        List<OrderItemInput> Items, long? OpenedForSessionId = null);

    /// <summary>
    /// Every member is nullable, so JSON fields left out of the request arrive as null.
    /// </summary>
    public sealed record DecreaseOrderItemRequest(int? By, string? ManagerPin = null, int? Quantity = null);
    public sealed record RemoveOrderItemRequest(string? ManagerPin = null);

    public sealed record PayRequest(string Method, long? CustomerId, DiscountInput? Discount);
}
