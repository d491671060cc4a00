/*
 * Immutable records that carry JSON request data for waiting-list entries, agent pairing, device
 * rentals and returns, rental payments, expenses and reservations. They hold no logic;
 * System.Text.Json binds them through their constructors.
 */
using System.Text.Json.Serialization;

namespace RalteTor.Edge.Core;

public sealed record CreateWaitingRequest(string CustomerName, string? Phone, int PartySize, string? Notes);

public sealed record PairAgentRequest(long StationId);
/// <summary>
/// Phone and IdNumber may be left out of the JSON and then stay null.
/// </summary>
public sealed record RentRequest(long DeviceId, string CustomerName, decimal Amount, int? DueMinutes, string? Phone = null, string? IdNumber = null);
public sealed record ReturnRentalRequest(decimal ExtraFee = 0, string? ReturnCondition = null, string? Condition = null);
// The floor sends the method as "method", the closed-module list as "paymentMethod".
public sealed record MarkRentalPaidRequest(string? PaymentMethod, string? Method = null);
/// <summary>
/// ExpenseDate and MutationId are read from "incurredAt" and "idempotencyKey", not their property
/// names. PaidFromDrawer is true when it is omitted.
/// </summary>
public sealed record CreateExpenseRequest(string Category, string Title, decimal Amount,
    [property: JsonPropertyName("incurredAt")] DateTimeOffset? ExpenseDate,
    [property: JsonPropertyName("idempotencyKey")] string? MutationId = null, bool PaidFromDrawer = true);

/// <summary>Masa rezervasyonu isteği.</summary>
public sealed record ReservationRequest(
    long? TableId,
    string CustomerName,
    string? Phone,
    DateTimeOffset ReservedAt,
    int PartySize,
    string? Note,
    int DurationMinutes = 60,
    string? MutationId = null);
