/*
 * Immutable records carrying an adopted order, its line items and a payment, compared by value.
 */
namespace RalteTor.Edge.Shared;

public sealed record AdoptedOrderDto(
    long CloudOrderId,
    string LocalUuid,
    decimal Total,
    IReadOnlyList<AdoptedOrderItemDto> Items);

/// <summary>
/// ProductId is nullable, so a line item need not reference a product.
/// </summary>
public sealed record AdoptedOrderItemDto(
    long? ProductId,
    string Name,
    int Quantity,
    decimal UnitPrice,
    decimal TotalPrice);

public sealed record AdoptedPaymentDto(
    decimal Amount,
    string Method,
    string Type,
    DateTimeOffset? PaidAt);
