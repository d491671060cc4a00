/*
 * Immutable records carry a game exchange request in and its stored form out: a request lists item
 * inputs, and a view holds totals, status and, optionally, its item views.
 */
namespace RalteTor.Edge.Core;

/// <summary>
/// Items maps to the JSON name "lines"; the other fields default to null when left out.
/// </summary>
public sealed record CreateGameExchangeRequest(
    [property: System.Text.Json.Serialization.JsonPropertyName("lines")] IReadOnlyList<GameExchangeItemInput> Items,
    string? CustomerName = null,
    string? CustomerPhone = null,
    string? PaymentMethod = null,
    string? Notes = null);

public sealed record GameExchangeItemView(
    long Id,
    string Direction,
    long? GameId,
    string Name,
    decimal UnitPrice,
    int Quantity,
    decimal LineTotal);

/// <summary>
/// Items defaults to null, so a view can be built without its item views.
/// </summary>
public sealed record GameExchangeView(
    long Id,
    string ExchangeNo,
    string? CustomerName,
    string? CustomerPhone,
    decimal GivenTotal,
    decimal TakenTotal,
    decimal NetAmount,
    string Status,
    string? PaymentMethod,
    string? Notes,
    DateTimeOffset CreatedAt,
    bool PendingCloud,
    IReadOnlyList<GameExchangeItemView>? Items = null);
