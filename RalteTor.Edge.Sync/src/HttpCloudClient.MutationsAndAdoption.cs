/*
 * Wraps the cloud's edge endpoints for catalog mutations, program-settings changes that need
 * approval, setting an approval code, and listing or adopting remote sessions. Most public methods
 * send one request and turn a network failure or timeout into an "offline" result. They then map
 * the status code and the JSON error body to an outcome that tells the caller whether to retry,
 * resolve a conflict, sign in again or give up. The shared readers parse bodies defensively, so an
 * empty, non-object or malformed body gives nulls instead of an exception. A 409 whose body says
 * "stale_generation" is recognised by ReadFence before any other 409 meaning, and
 * ThrowIfStaleAsync raises that same body as a StaleGenerationException.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Sync;

/// <summary>
/// Bulut tarafına <see cref="ICloudClient"/> sözleşmesini HTTP/JSON üzerinden konuşur.
/// </summary>
public sealed partial class HttpCloudClient : ICloudClient
{
    /// <summary>
    /// Status 0 in the result means no HTTP response arrived. Applied is used only for 2xx.
    /// Transient results can be retried, Conflict and Duplicate need the caller to resolve the
    /// clash, SessionExpired needs a new sign-in, and Permanent should not be resent.
    /// </summary>
    public async Task<CatalogMutationResult> MutateCatalogAsync(CatalogMutationRequestDto request, CancellationToken ct = default)
    {
        HttpResponseMessage response;
        string body;
        try
        {
            using var requestMessage = new HttpRequestMessage(HttpMethod.Post, "api/edge/catalog/mutations");
            // The key is built only from OperationId, so resending the same operation after a
            // transient failure sends the same key. For example, OperationId "abc" gives
            // "catalog:abc".
            requestMessage.Headers.TryAddWithoutValidation("Idempotency-Key", "catalog:" + request.OperationId);
            // Parsing embeds the payload as a JSON value rather than an escaped string. Malformed
            // PayloadJson throws JsonException before anything is sent, and the handler below
            // reports it as invalid_payload.
            using var payload = JsonDocument.Parse(request.PayloadJson);
            requestMessage.Content = JsonContent.Create(new
            {
                operationId = request.OperationId,
                entityType = request.EntityType,
                operationType = request.OperationType,
                publicId = request.PublicId,
                remoteId = request.RemoteId,
                baseRevision = request.BaseRevision,
                payload = payload.RootElement.Clone()
            });
            response = await _http.SendAsync(requestMessage, ct);
            body = await response.Content.ReadAsStringAsync(ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // A connection failure, timeout or cancellation that surfaces as TaskCanceledException
            // becomes a Transient result with status 0.
            return new CatalogMutationResult(CatalogMutationOutcome.Transient, 0, "offline", ex.Message);
        }
        catch (JsonException ex)
        {
            return new CatalogMutationResult(CatalogMutationOutcome.Permanent, 0, "invalid_payload", ex.Message);
        }

        int status = (int)response.StatusCode;
        if (response.IsSuccessStatusCode)
            return new CatalogMutationResult(CatalogMutationOutcome.Applied, status, ResponseJson: body);

        (string? code, string? message, int? currentRevision) = ReadError(body);
        // This check must stay ahead of the general 409 handling. Otherwise a fence reply would be
        // read as a revision conflict or an idempotency mismatch instead of a retryable
        // stale_generation.
        if (response.StatusCode == HttpStatusCode.Conflict && ReadFence(body) is not null)
        {
            return new CatalogMutationResult(CatalogMutationOutcome.Transient, status, "stale_generation", message, ResponseJson: body);
        }
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            // The comparison ignores case, so "DUPLICATE_PUBLIC_ID" also counts as a duplicate.
            if (string.Equals(code, "duplicate_public_id", StringComparison.OrdinalIgnoreCase))
                return new CatalogMutationResult(CatalogMutationOutcome.Duplicate, status, code, message, ResponseJson: body);
            // A 409 that carries a current revision is a base-revision clash. A 409 without one is
            // Permanent, with the server's code or "idempotency_mismatch" when the code is
            // missing.
            if (currentRevision.HasValue)
                return new CatalogMutationResult(CatalogMutationOutcome.Conflict, status, "revision_conflict", message, ResponseJson: body);
            return new CatalogMutationResult(CatalogMutationOutcome.Permanent, status, code ?? "idempotency_mismatch", message, ResponseJson: body);
        }
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            return new CatalogMutationResult(CatalogMutationOutcome.SessionExpired, status, code ?? "unauthorized", message, ResponseJson: body);
        }
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            // A 429 is retried after the Retry-After delay, which may be null.
            return new CatalogMutationResult(CatalogMutationOutcome.Transient, status, code ?? "rate_limited", message, RetryAfter(response), body);
        }
        // These statuses are final. With no code in the body the code becomes http_NNN, for
        // example http_404.
        if (response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound or HttpStatusCode.Gone
            or HttpStatusCode.UnprocessableEntity)
        {
            return new CatalogMutationResult(CatalogMutationOutcome.Permanent, status, code ?? $"http_{status}", message, ResponseJson: body);
        }

        // Only 5xx and 408 count as transient among the remaining statuses, and only they get a
        // retry delay. For example, a 400 without a code gives Permanent "http_400" with no delay.
        bool transient = status >= 500 || status == 408;
        return new CatalogMutationResult(
            transient ? CatalogMutationOutcome.Transient : CatalogMutationOutcome.Permanent,
            status,
            code ?? $"http_{status}",
            message,
            transient ? RetryAfter(response) : null,
            body);
    }

    /// <summary>
    /// Uses the same endpoint and key scheme as catalog mutations, but fixes operationType
    /// "update", publicId "program" and a null remoteId. It also attaches the approver and approval
    /// code.
    /// </summary>
    public async Task<ProgramSettingsMutationResult> MutateProgramSettingsAsync(ProgramSettingsMutationDto request, CancellationToken ct = default)
    {
        HttpResponseMessage response;
        string body;
        try
        {
            using var message = new HttpRequestMessage(HttpMethod.Post, "api/edge/catalog/mutations");
            message.Headers.TryAddWithoutValidation("Idempotency-Key", "catalog:" + request.OperationId);
            using var payload = JsonDocument.Parse(request.PayloadJson);
            message.Content = JsonContent.Create(new
            {
                operationId = request.OperationId,
                entityType = request.EntityType,
                operationType = "update",
                publicId = "program",
                remoteId = (long?)null,
                baseRevision = request.BaseRevision,
                payload = payload.RootElement.Clone(),
                approval = new ApprovalBody(request.ApproverId, request.ApprovalCode)
            });
            response = await _http.SendAsync(message, ct);
            body = await response.Content.ReadAsStringAsync(ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new ProgramSettingsMutationResult(ProgramSettingsOutcome.Transient, 0, "offline", ex.Message);
        }
        catch (JsonException ex)
        {
            return new ProgramSettingsMutationResult(ProgramSettingsOutcome.Permanent, 0, "invalid_payload", ex.Message);
        }

        int status = (int)response.StatusCode;
        // The body is read before the status check because both outcomes need it. A success
        // carries revision and program, and a failure carries currentRevision, current,
        // retryAfterSeconds and remainingAttempts.
        var read = ReadProgramReply(body);
        if (response.IsSuccessStatusCode)
        {
            return new ProgramSettingsMutationResult(ProgramSettingsOutcome.Applied, status, null, null, read.Revision, read.ProgramJson);
        }

        // Here a fence reply is Permanent with the upper-case code "STALE_GENERATION", while
        // MutateCatalogAsync reports the same reply as Transient.
        if (response.StatusCode == HttpStatusCode.Conflict && ReadFence(body) is not null)
        {
            return new ProgramSettingsMutationResult(ProgramSettingsOutcome.Permanent, status, "STALE_GENERATION", read.Message);
        }
        // A revision conflict is recognised by its code or by the mere presence of a current
        // revision. The server's revision and current program JSON are returned so the caller can
        // rebase its change.
        if (response.StatusCode == HttpStatusCode.Conflict
            && (string.Equals(read.Code, "revision_conflict", StringComparison.OrdinalIgnoreCase) || read.CurrentRevision.HasValue))
        {
            return new ProgramSettingsMutationResult(ProgramSettingsOutcome.RevisionConflict, status, "revision_conflict", read.Message, read.CurrentRevision, read.CurrentJson);
        }

        // The body's retryAfterSeconds takes priority. Otherwise the header delay is rounded up to
        // whole seconds, so 1.2 s becomes 2.
        int? retry = read.RetryAfterSeconds
            ?? (RetryAfter(response) is { } delta ? (int?)Math.Ceiling(delta.TotalSeconds) : null);
        // Only 5xx and 429 are transient here, and 408 is not. The code has no fallback and may
        // stay null.
        bool transient = status >= 500 || response.StatusCode == HttpStatusCode.TooManyRequests;
        return new ProgramSettingsMutationResult(transient ? ProgramSettingsOutcome.Transient : ProgramSettingsOutcome.Permanent, status, read.Code, read.Message, RetryAfterSeconds: retry, RemainingAttempts: read.RemainingAttempts);
    }

    /// <summary>
    /// Returns an all-null reply when the body is blank, is not a JSON object or fails to parse, so
    /// callers never have to handle a parse error.
    /// </summary>
    private static ProgramReply ReadProgramReply(string body)
    {
        var empty = new ProgramReply(null, null, null, null, null, null, null, null);
        if (string.IsNullOrWhiteSpace(body)) return empty;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return empty;
            var root = doc.RootElement;
            // The error code is looked up under four property names in this order, and the first
            // non-null value wins.
            string? code = ReadString(root, "code") ?? ReadString(root, "errorCode") ?? ReadString(root, "error_code") ?? ReadString(root, "error");
            string? message = ReadString(root, "message");
            int? revision = ReadInt(root, "revision");
            string? programJson = ReadObjectJson(root, "program");
            int? currentRevision = ReadInt(root, "currentRevision") ?? ReadInt(root, "current_revision");
            string? current = ReadObjectJson(root, "current");
            int? retryAfter = ReadInt(root, "retryAfterSeconds");
            int? remaining = ReadInt(root, "remainingAttempts");
            return new ProgramReply(code, message, revision, programJson, currentRevision, current, retryAfter, remaining);
        }
        catch (JsonException)
        {
            return empty;
        }
    }

    /// <summary>
    /// Gives the raw text only for an object value. A missing property, an array, a string or a
    /// JSON null all give null.
    /// </summary>
    private static string? ReadObjectJson(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Object
            ? value.GetRawText()
            : null;

    /// <summary>
    /// Unlike the mutation methods, only network failures are caught around the send. Body parsing
    /// happens afterwards and swallows its own errors.
    /// </summary>
    public async Task<ApprovalCodeSetResult> SetApprovalCodeAsync(ApprovalCodeSetRequest request, CancellationToken ct = default)
    {
        HttpResponseMessage response;
        string body;
        try
        {
            response = await _http.PostAsJsonAsync(
                "api/edge/approval-code",
                new ApprovalCodeBody(
                    request.UserId,
                    request.Password,
                    request.ApprovalCode,
                    request.ApprovalCodeConfirmation,
                    string.IsNullOrWhiteSpace(request.CurrentApprovalCode) ? null : request.CurrentApprovalCode),
                OmitNulls,
                ct);
            body = await response.Content.ReadAsStringAsync(ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new ApprovalCodeSetResult(false, 0, "offline", ex.Message);
        }

        int status = (int)response.StatusCode;
        string? message = null;
        DateTimeOffset? setAt = null;
        IReadOnlyDictionary<string, string[]>? errors = null;
        // The body is parsed whatever the status. A success uses only setAt, and a failure uses
        // message and the field errors.
        if (!string.IsNullOrWhiteSpace(body))
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    var root = doc.RootElement;
                    message = ReadString(root, "message");
                    var at = ReadString(root, "setAt");
                    // The timestamp is parsed with the invariant culture. A value that does not
                    // parse leaves setAt null and does not fail the call.
                    if (at != null && DateTimeOffset.TryParse(at, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed))
                        setAt = parsed;
                    if (root.TryGetProperty("errors", out var errorsEl) && errorsEl.ValueKind == JsonValueKind.Object)
                    {
                        // Builds a map from field names to their message arrays. Non-array values
                        // are skipped, non-string entries are dropped, and lookups ignore case.
                        errors = errorsEl.EnumerateObject()
                            .Where(p => p.Value.ValueKind == JsonValueKind.Array)
                            .ToDictionary(
                                p => p.Name,
                                p => p.Value.EnumerateArray()
                                    .Where(v => v.ValueKind == JsonValueKind.String)
                                    .Select(v => v.GetString()!)
                                    .ToArray(),
                                StringComparer.OrdinalIgnoreCase);
                    }
                }
            }
            catch (JsonException)
            {
                // Only Parse can throw here, so a malformed body leaves message, setAt and errors
                // all null.
                message = null;
            }
        }

        if (response.IsSuccessStatusCode)
            return new ApprovalCodeSetResult(true, status, SetAt: setAt);

        // Maps the status to a short code, for example 422 to "validation" and 500 to "http_500".
        string error = response.StatusCode switch
        {
            HttpStatusCode.UnprocessableEntity => "validation",
            HttpStatusCode.Forbidden => "forbidden",
            HttpStatusCode.TooManyRequests => "rate_limited",
            HttpStatusCode.Unauthorized => "unauthorized",
            _ => $"http_{status}",
        };
        return new ApprovalCodeSetResult(false, status, error, message, FieldErrors: errors);
    }

    /// <summary>
    /// The delta form is returned as is. The date form is measured from now, so a date 30 s ahead
    /// gives about 30 s. A past date or a missing header gives null.
    /// </summary>
    private static TimeSpan? RetryAfter(HttpResponseMessage response)
    {
        RetryConditionHeaderValue? retryAfter = response.Headers.RetryAfter;
        if (retryAfter?.Delta is { } delta)
            return delta;
        if (retryAfter?.Date is { } date)
        {
            var remaining = date - DateTimeOffset.UtcNow;
            return remaining > TimeSpan.Zero ? remaining : null;
        }
        return null;
    }

    /// <summary>
    /// Only string values count. The code comes from errorCode, then error_code. The message comes
    /// from message, then error. The revision is read snake_case first, then camelCase.
    /// </summary>
    private static (string? ErrorCode, string? Message, int? CurrentRevision) ReadError(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return (null, null, null);
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return (null, null, null);
            var root = doc.RootElement;
            string? code = root.TryGetProperty("errorCode", out var errorCodeElement) && errorCodeElement.ValueKind == JsonValueKind.String
                ? errorCodeElement.GetString()
                : root.TryGetProperty("error_code", out var snakeElement) && snakeElement.ValueKind == JsonValueKind.String
                    ? snakeElement.GetString()
                    : null;
            string? message = root.TryGetProperty("message", out var messageElement) && messageElement.ValueKind == JsonValueKind.String
                ? messageElement.GetString()
                : root.TryGetProperty("error", out var errorElement) && errorElement.ValueKind == JsonValueKind.String
                    ? errorElement.GetString()
                    : null;
            int? revision = ReadInt(root, "current_revision");
            revision ??= ReadInt(root, "currentRevision");
            return (code, message, revision);
        }
        catch (JsonException)
        {
            return (null, null, null);
        }
    }

    /// <summary>
    /// Returns null when the property is missing, not a number or outside Int32, for example 3.5 or
    /// 3000000000.
    /// </summary>
    private static int? ReadInt(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var value)
           && value.ValueKind == JsonValueKind.Number
           && value.TryGetInt32(out int result)
            ? result : null;

    /// <summary>
    /// Unlike the other calls, a non-success status throws from EnsureSuccessStatusCode and network
    /// errors propagate. A null body gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<RemoteSessionDto>> GetActiveSessionsAsync(CancellationToken ct = default)
    {
        var resp = await _http.GetAsync("api/edge/sessions", ct);
        resp.EnsureSuccessStatusCode();
        var parsed = await resp.Content.ReadFromJsonAsync<RemoteSessionsResponse>(cancellationToken: ct);
        return parsed?.Sessions ?? Array.Empty<RemoteSessionDto>();
    }

    public async Task<RemoteAdoptResult> AdoptSessionAsync(long cloudSessionId, string localUuid, CancellationToken ct = default)
    {
        HttpResponseMessage resp;
        try
        {
            resp = await _http.PostAsJsonAsync(
                $"api/edge/sessions/{cloudSessionId}/adopt",
                new { localUuid },
                ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Offline / gateway down.
            return new RemoteAdoptResult(false, null, "offline", "Bulut erişilemiyor.", 0);
        }

        int code = (int)resp.StatusCode;
        // A 409 is a refusal. Its error and message come from the body, and "refused" is used when
        // the body cannot be read.
        if (resp.StatusCode == HttpStatusCode.Conflict)
        {
            var refusal = await ReadAdoptBodyAsync(resp, ct);
            return new RemoteAdoptResult(false, null, refusal?.Error ?? "refused", refusal?.Message, code);
        }
        if (!resp.IsSuccessStatusCode)
        {
            // Any other failure status is reported as, for example, "HTTP 500" with no message.
            return new RemoteAdoptResult(false, null, $"HTTP {code}", null, code);
        }

        var body = await ReadAdoptBodyAsync(resp, ct);
        // A success reply without a session object counts as a failure ("bad body"), so a true
        // result always carries a session.
        if (body?.Session == null)
        {
            return new RemoteAdoptResult(false, null, "bad body", null, code);
        }
        return new RemoteAdoptResult(true, body.Session, null, null, code);
    }

    private static async Task<RemoteAdoptResponse?> ReadAdoptBodyAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        return await ReadJsonAsync<RemoteAdoptResponse>(resp, ct);
    }

    /// <summary>
    /// Unreadable JSON, or NotSupportedException (for example an unsupported content type), gives
    /// null. Other exceptions propagate to the caller.
    /// </summary>
    private static async Task<T?> ReadJsonAsync<T>(HttpResponseMessage resp, CancellationToken ct) where T : class
    {
        try
        {
            return await resp.Content.ReadFromJsonAsync<T>(cancellationToken: ct);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Does nothing for non-409 responses. It throws only when the 409 body is a stale_generation
    /// fence, so any other conflict returns normally for the caller to handle.
    /// </summary>
    private static async Task ThrowIfStaleAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        if (resp.StatusCode != HttpStatusCode.Conflict) return;
        var body = ReadFence(await resp.Content.ReadAsStringAsync(ct));
        if (body is not null)
            throw new StaleGenerationException(body.ResetId, body.ResetGeneration, body.Message);
    }

    /// <summary>
    /// A body counts as a fence only when its "error" string equals stale_generation, ignoring
    /// case. resetId, resetGeneration (as Int64) and message are optional and become null when
    /// absent or of the wrong kind.
    /// </summary>
    private static FenceBody? ReadFence(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            var root = doc.RootElement;
            if (!root.TryGetProperty("error", out var code) || code.ValueKind != JsonValueKind.String
                || !string.Equals(code.GetString(), "stale_generation", StringComparison.OrdinalIgnoreCase))
                return null;
            var resetId = root.TryGetProperty("resetId", out var idElement) && idElement.ValueKind == JsonValueKind.String
                ? idElement.GetString() : null;
            long? generation = root.TryGetProperty("resetGeneration", out var genElement)
                && genElement.ValueKind == JsonValueKind.Number && genElement.TryGetInt64(out long value)
                ? value : null;
            string? message = root.TryGetProperty("message", out var messageElement) && messageElement.ValueKind == JsonValueKind.String
                ? messageElement.GetString() : null;
            return new FenceBody(resetId, generation, message);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
