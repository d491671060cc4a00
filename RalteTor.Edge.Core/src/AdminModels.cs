/*
 * Immutable request payloads for admin and console actions, declared as positional records whose
 * parameters become read-only properties; where a JSON field name differs from the property name,
 * it is pinned with JsonPropertyName for System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace RalteTor.Edge.Core;

public sealed record RotateCustomerQrRequest(string? ManagerPin = null, string? Reason = null);

public sealed record UpdateDeviceServiceRequest(
    string CustomerName,
    string DeviceName,
    string? CustomerPhone = null,
    string? DeviceType = null,
    string? SerialNumber = null,
    string? Problem = null,
    decimal? EstimatedCost = null,
    string? Notes = null);

public sealed record DeleteCatalogEntryRequest(string? ManagerPin = null, string? Reason = null);

public sealed record ConsoleProbeRequest(string Address);

// The till sends the key as "key".
public sealed record ConsoleCredentialRequest([property: JsonPropertyName("key")] string RegistKey);

/// <summary>
/// Only AutomationEnabled is renamed, read from the JSON field "enabled"; TableId and
/// WakeOnSessionStart keep their property names.
/// </summary>
public sealed record ConsoleAutomationRequest(long? TableId, [property: JsonPropertyName("enabled")] bool AutomationEnabled, bool WakeOnSessionStart);

public sealed record ConsoleAcceptanceRequest(string Address, int? Repeats);

/// <summary>
/// Every field is optional and named in snake_case by attribute.
/// </summary>
public sealed record CustomerMessageLocalRequest(
    [property: JsonPropertyName("session_id")] long? SessionId = null,
    [property: JsonPropertyName("table_id")] long? TableId = null,
    [property: JsonPropertyName("template_key")] string? Template = null,
    [property: JsonPropertyName("custom_title")] string? Title = null,
    [property: JsonPropertyName("message")] string? Body = null,
    [property: JsonPropertyName("idempotency_key")] string? IdempotencyKey = null);
