using RalteTor.Edge.Data.Entities;
using RalteTor.Edge.Data.Orders;
using RalteTor.Edge.Data.Shifts;
using RalteTor.Edge.Data.Tables;
using RalteTor.Edge.Shared.Tables;
using RalteTor.Edge.Sync.Events;

namespace RalteTor.Edge.Core
{
    /// <summary>
    /// Order for a table; SessionId is optional and may be null.
    /// </summary>
    public sealed record CreateOrderRequest(long TableId, long? SessionId,
        List<OrderItemInput> Items);

    /// <summary>
    /// By is nullable and ManagerPin defaults to null, so either may be omitted from the request.
    /// </summary>
    public sealed record DecreaseOrderItemRequest(int? By, string? ManagerPin = null);
    public sealed record RemoveOrderItemRequest(string? ManagerPin = null);

    /// <summary>
    /// Discount and CustomerId are optional; Method is free text.
    /// </summary>
    public sealed record PayRequest(string Method, long? CustomerId, DiscountInput? Discount);
}
