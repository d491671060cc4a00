/*
 * Declares immutable records whose properties carry System.Text.Json name attributes, so each one
 * reads and writes snake_case JSON keys instead of the C# property names. They hold no behaviour
 * or shared state. When deserializing, the serializer fills each record through its positional
 * constructor, matching the JSON keys to the parameters by name.
 */
using System.Text.Json.Serialization;

namespace RalteTor.Edge.Shared;

/// <summary>
/// The property SessionLocalUuid maps to the key session_uuid. If joined_at is missing from the
/// JSON, JoinedAt takes its parameter default of null.
/// </summary>
public sealed record CustomerJoinCommandPayload(
    [property: JsonPropertyName("session_uuid")] string SessionLocalUuid,
    [property: JsonPropertyName("customer_id")] long CustomerId,
    [property: JsonPropertyName("customer_name")] string CustomerName,
    [property: JsonPropertyName("joined_at")] DateTimeOffset? JoinedAt = null);

/// <summary>
/// LocalProductId may be null and IsMapped is a separate flag, so the JSON carries each of them on
/// its own.
/// </summary>
public sealed record CustomerInboxOrderLineDto(
    [property: JsonPropertyName("cloud_product_id")] long CloudProductId,
    [property: JsonPropertyName("local_product_id")] long? LocalProductId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("qty")] int Quantity,
    [property: JsonPropertyName("price")] decimal UnitPrice,
    [property: JsonPropertyName("note")] string? Note,
    [property: JsonPropertyName("is_mapped")] bool IsMapped);

/// <summary>
/// Type is a plain string rather than an enum, so any text in the type key is kept as it is.
/// CloudSessionId, TableName and CustomerName may be null.
/// </summary>
public sealed record CustomerWaiterCommandPayload(
    [property: JsonPropertyName("waiter_request_id")] long WaiterRequestId,
    [property: JsonPropertyName("session_uuid")] string SessionUuid,
    [property: JsonPropertyName("cloud_session_id")] long? CloudSessionId,
    [property: JsonPropertyName("table_name")] string? TableName,
    [property: JsonPropertyName("customer_name")] string? CustomerName,
    [property: JsonPropertyName("type")] string Type);

/// <summary>
/// Mode is also an unchecked string. CustomerId may be null, and ExpiresAt falls back to null when
/// expires_at is absent.
/// </summary>
public sealed record CustomerTableOpenCommandPayload(
    [property: JsonPropertyName("table_request_id")] long TableRequestId,
    [property: JsonPropertyName("table_public_id")] string TablePublicId,
    [property: JsonPropertyName("table_name")] string TableName,
    [property: JsonPropertyName("customer_id")] long? CustomerId,
    [property: JsonPropertyName("customer_name")] string CustomerName,
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("expires_at")] DateTimeOffset? ExpiresAt = null);

/// <summary>
/// EntryFee is a decimal, so a fee such as 12.50 stays exact instead of becoming a binary
/// floating-point value. ExpiresAt defaults to null.
/// </summary>
public sealed record CustomerTournamentJoinCommandPayload(
    [property: JsonPropertyName("tournament_request_id")] long TournamentRequestId,
    [property: JsonPropertyName("tournament_local_uuid")] string TournamentLocalUuid,
    [property: JsonPropertyName("tournament_name")] string TournamentName,
    [property: JsonPropertyName("customer_id")] long? CustomerId,
    [property: JsonPropertyName("customer_name")] string CustomerName,
    [property: JsonPropertyName("entry_fee")] decimal EntryFee,
    [property: JsonPropertyName("expires_at")] DateTimeOffset? ExpiresAt = null);
