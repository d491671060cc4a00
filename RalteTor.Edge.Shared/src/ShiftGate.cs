using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Shared shift-open gate for every cashier-surface tile opener.
/// Centralised so the pattern is not copy-pasted per route. Default policy is
/// required=true: while the cafe setting exists and reports required, a
/// tile opener ensures a shift first.
///
/// Fail-open posture (deliberate, honest): when the API origin or shift-policy
/// endpoint cannot be reached, the gate returns true silently - tile openers
/// must never dead-end because the publisher is offline. The server independently enforces
/// the policy on shift-scoped writes, so fail-open here cannot bypass
/// enforced policy; access/voice routes fail closed without granting extra
/// local shift authority.
/// </summary>
public static class ShiftGate
{
    /// <summary>
    /// Polite Turkish message for a cancelled shift-open dialog state. No raw
    /// codes, IDs or exception text leak; hosts use this when a navigation is
    /// denied by the returned false.
    /// </summary>
    public const string CancelledMessage = "Vardiya açılmadan işlem yapılamaz.";

    /// <summary>
    /// Returns true when navigation may proceed (no active shift required, or
    /// the caller already has one, or the operator just opened one via
    /// <paramref name="openShiftDialog"/>). Returns false when a shift is
    /// required but the operator cancelled the open dialog - callers must not
    /// navigate in that case.
    /// </summary>
    /// <param name="http">Loopback HTTP client (the UI's cafe client).</param>
    /// <param name="openShiftDialog">Host hook that shows the shift dialog and
    /// returns true once a shift is open (or one already was).</param>
    /// <param name="ct">Cancellation token.</param>
    public static Task<bool> EnsureShiftOpenAsync(
        HttpClient http, Func<bool> openShiftDialog, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(openShiftDialog);

        // The sync dialog hook is wrapped in a completed task so both overloads share one core
        // path and one set of fail-open rules.
        return EnsureShiftOpenCoreAsync(
            http,
            () => Task.FromResult(openShiftDialog()),
            ct);
    }

    /// <summary>
    /// Async modal overload for hosts whose shift-open prompt must show a
    /// Yetkili PIN field and call the authenticated shift-open action instead
    /// of trusting an anonymous local endpoint.
    /// </summary>
    public static Task<bool> EnsureShiftOpenAsync(
        HttpClient http, Func<Task<bool>> openShiftDialogAsync, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(openShiftDialogAsync);

        return EnsureShiftOpenCoreAsync(http, openShiftDialogAsync, ct);
    }

    private static async Task<bool> EnsureShiftOpenCoreAsync(
        HttpClient http,
        Func<Task<bool>> openShiftDialogAsync,
        CancellationToken ct)
    {
        try
        {
            using HttpResponseMessage policyResponse =
                await http.GetAsync("/api/local/shift-policy", ct);
            // Any non-success status, including 404 when the route is not adopted, lets navigation
            // proceed; the server still enforces policy on shift-scoped writes.
            if (!policyResponse.IsSuccessStatusCode)
            {
                return true; // origin unreachable / not adopted - fail-open
            }

            var policy = await policyResponse.Content.ReadFromJsonAsync<ShiftPolicyView>(
                Json, ct);
            // A null policy body falls through to the shift check, so an empty policy response
            // behaves like required=true, matching the product default.
            if (policy is not null && !policy.Required)
            {
                return true; // shift not required - no nag
            }

            using HttpResponseMessage shiftResponse =
                await http.GetAsync("/api/local/shifts/current", ct);
            // Checked only after the policy says required; a failing shift endpoint fails open
            // like the policy call.
            if (!shiftResponse.IsSuccessStatusCode)
            {
                return true; // shift endpoint unreachable - fail-open
            }

            // Read the raw body once and decide in C#. The publisher's
            // shift-current may return 200 with EITHER the live shift object
            // OR a null/empty body (NULL from SQLite). HasOpenShift is the
            // extracted, unit-testable decision: a non-empty object without a
            // non-null closedAt and without an explicit `open:false` -> true;
            // null / no body / non-object / empty `{}` / non-null closedAt /
            // `open:false` -> false (require open). All fail-open paths
            // short-circuit above BEFORE this runs.
            string shiftBody = await shiftResponse.Content.ReadAsStringAsync(ct);
            // A false here does not return early; control leaves the try block and reaches the
            // dialog below.
            if (HasOpenShift(shiftBody))
            {
                return true;
            }
        }
        catch (HttpRequestException)
        {
            // These catches cover only the HTTP and parse phase; the dialog call after the try
            // block runs outside them, so its exceptions propagate to the caller.
            return true; // offline / connection refused - fail-open
        }
        catch (TaskCanceledException)
        {
            // TaskCanceledException is also raised when ct itself is cancelled, so a caller
            // cancellation returns true rather than throwing.
            return true; // timeout - fail-open
        }
        catch (JsonException)
        {
            return true; // malformed response - fail-open
        }

        // Shift required and none open - ask the host to open one.
        return await openShiftDialogAsync();
    }

    /// <summary>
    /// Web defaults make property matching case-insensitive and camelCase, so a "required" JSON
    /// field binds to ShiftPolicyView.Required.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Shift-is-open decision for a /api/local/shifts/current body (no I/O,
    /// extracted for unit tests). Closed sentinels:
    /// an empty or whitespace body, a non-object root (e.g. <c>null</c>),
    /// any non-null `closedAt` (the publisher's OWN auto-close sentinel -
    /// shift-current auto-closes stale shifts and still emits the stale
    /// non-null id), an explicit `open:false` and an empty `{}`. Any other
    /// object is treated as a concrete open shift -> true. Malformed JSON
    /// propagates JsonException for the caller's fail-open catch.
    /// </summary>
    public static bool HasOpenShift(string? rawJson)
    {
        // Whitespace-only counts as empty so JsonDocument.Parse never sees it and never throws for
        // it.
        if (string.IsNullOrWhiteSpace(rawJson))
        {
            return false; // NULL / empty body - missing endpoint = require open
        }

        using JsonDocument json = JsonDocument.Parse(rawJson);
        JsonElement root = json.RootElement;
        // A literal null, an array or a scalar root is never an open shift.
        if (root.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        // Only a present, non-null closedAt closes the shift; "closedAt": null still counts as
        // open.
        if (root.TryGetProperty("closedAt", out JsonElement closedAt)
            && closedAt.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null))
        {
            return false; // non-null closedAt = closed - RE-bounce fix
        }

        // Only the JSON literal false closes; "open": "false" as a string or 0 is ignored.
        if (root.TryGetProperty("open", out JsonElement open)
            && open.ValueKind == JsonValueKind.False)
        {
            return false;
        }

        // An empty {} is closed; any object with at least one property, e.g. {"id":7}, is open.
        return root.EnumerateObject().Any();
    }
}
