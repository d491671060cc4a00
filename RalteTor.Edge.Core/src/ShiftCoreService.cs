/*
 * Immutable request records for opening, handing over and closing shifts and for cash movements.
 * The JsonPropertyName attributes map the till's JSON keys onto differently named properties.
 */
using System.Text.Json.Serialization;

namespace RalteTor.Edge.Core
{
    // The till sends the opener as "cashier".
    public sealed record OpenShiftRequest([property: JsonPropertyName("cashier")] string OpenedBy, decimal OpeningFloat);

    public sealed record ShiftHandoverRequest(
        decimal CountedCash, string IncomingName, decimal OpeningFloat,
        string? IncomingPin = null);

    /// <summary>
    /// MutationId defaults to null when the idempotencyKey field is absent.
    /// </summary>
    public sealed record CashMovementRequest(
        decimal Amount, string Type, [property: JsonPropertyName("reason")] string Note,
        [property: JsonPropertyName("idempotencyKey")] string? MutationId = null);

    public sealed record CloseShiftRequest(decimal CountedCash);
}
