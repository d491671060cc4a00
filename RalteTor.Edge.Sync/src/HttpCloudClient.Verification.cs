/*
 * Turns the edge device's verification and loyalty-policy requests into JSON POSTs against the
 * cloud edge API, and turns each HTTP reply into a result value instead of an exception.
 * Business-password approval is reduced to a four-way outcome using the status code alone.
 * Customer verification, by QR or by manager approval, and loyalty-policy updates also read the
 * reply body. Both customer verification paths share ParseCustomerVerifyResponse, which relies on
 * ReadString, ReadCodeAndMessage and ReadValidationMessage to pull codes and user-facing messages
 * out of loosely shaped bodies. Transport failures become an "offline" result with status 0, so
 * callers branch on Ok, Error and StatusCode.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Sync;

/// <summary>Bulut <c>/api/edge/*</c> istemcisi.</summary>
public sealed partial class HttpCloudClient : ICloudClient
{
    // device-binding wire: null alanları (örn. reason) gövdeden düşür.
    private static readonly JsonSerializerOptions OmitNulls = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    // Düz <see cref="JsonSerializer"/> temel alanlar (customer / CustomerStats) — snake_case alan yok.
    private static readonly JsonSerializerOptions SupportJson = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    /// <summary>Site/yönetici onay şifresini kasada doğrular (<c>POST api/edge/approval/business-password</c>).</summary>
    public async Task<BusinessApprovalOutcome> VerifyBusinessApprovalAsync(string password, CancellationToken ct = default)
    {
        // Only HttpRequestException and TaskCanceledException are caught below; any other
        // exception from the send propagates to the caller.
        try
        {
            // OmitNulls builds on the web defaults, so property names go out camelCase and any
            // null member is left out of the body rather than sent as null.
            using var response = await _http.PostAsJsonAsync(
                "api/edge/approval/business-password",
                new BusinessApprovalBody(password),
                OmitNulls,
                ct);
            // The reply body is never read here; e.g. a 401 or 500 falls into the default arm and
            // is reported as Unreachable, the same as a network failure.
            return response.StatusCode switch
            {
                HttpStatusCode.OK => BusinessApprovalOutcome.Ok,
                HttpStatusCode.UnprocessableEntity => BusinessApprovalOutcome.Invalid,
                HttpStatusCode.TooManyRequests => BusinessApprovalOutcome.RateLimited,
                _ => BusinessApprovalOutcome.Unreachable,
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // A timeout surfaces as TaskCanceledException and is reported as Unreachable, like a
            // network failure.
            return BusinessApprovalOutcome.Unreachable;
        }
    }

    /// <summary>Hata gövdesinden <c>code</c> ve <c>message</c> alanlarını okur.</summary>
    private static (string? Code, string? Message) ReadCodeAndMessage(string raw)
    {
        // Returns (null, null) for blank text, a non-object root or malformed JSON, so callers can
        // chain fallbacks with ?? without their own try block.
        if (string.IsNullOrWhiteSpace(raw)) return (null, null);
        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return (null, null);
            var el = doc.RootElement;
            // Tries several key spellings, first match wins; e.g. {"error":"locked"} gives Code
            // "locked" and also Message "locked", since error is a fallback for both.
            var code = ReadString(el, "code") ?? ReadString(el, "error") ?? ReadString(el, "error_code");
            var msg = ReadString(el, "message") ?? ReadString(el, "error");
            return (code, msg);
        }
        catch (JsonException)
        {
            return (null, null);
        }
    }

    /// <summary>Laravel doğrulama (<c>errors</c> alan→ileti dizisi) + düz <c>message</c> + <c>error</c>.</summary>
    private static string? ReadValidationMessage(string raw)
    {
        // Prefers the per-field messages under "errors", joined with single spaces in document
        // order; e.g. {"errors":{"phone":["Too short","Digits only"],"name":"Required"}} gives
        // "Too short Digits only Required".
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            var root = doc.RootElement;
            if (root.TryGetProperty("errors", out var errs) && errs.ValueKind == JsonValueKind.Object)
            {
                var bag = new List<string>();
                foreach (var p in errs.EnumerateObject())
                {
                    // An errors entry may be an array of strings or a single string; numbers,
                    // objects and blank strings are skipped.
                    if (p.Value.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var item in p.Value.EnumerateArray())
                        {
                            if (item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
                                bag.Add(item.GetString()!);
                        }
                    }
                    else if (p.Value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(p.Value.GetString()))
                    {
                        bag.Add(p.Value.GetString()!);
                    }
                }

                // If errors exists but held nothing usable, the plain message or error field is
                // used instead, just as when errors is absent.
                if (bag.Count > 0)
                    return string.Join(" ", bag);
            }

            return ReadString(root, "message") ?? ReadString(root, "error");
        }
        catch (JsonException)
        {
            // Blank, non-object or unparsable bodies yield null so the caller can fall back
            // further.
            return null;
        }
    }

    private static string? ReadString(JsonElement parent, string name)
    {
        // Only a JSON string counts; a missing key, a JSON null or a number such as {"code":42}
        // gives null, which lets callers try the next key spelling.
        if (!parent.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
            return null;
        return value.GetString();
    }

    /// <summary>
    /// Verifies a customer from a scanned QR token within a five-second budget, then hands the
    /// reply to ParseCustomerVerifyResponse with "qr" as the method when the body names none.
    /// </summary>
    public async Task<CustomerVerifyResultDto> VerifyCustomerAsync(CustomerVerifyQrRequestDto request, CancellationToken ct = default)
    {
        // Linked to ct, so either the caller's cancellation or the local timeout stops the
        // request; it is disposed at method exit.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        HttpResponseMessage resp;
        string raw;
        try
        {
            // The timeout covers both the send and the body read below, so a slow body read also
            // ends as offline.
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(5));
            // The same token goes out under both qr_token and token; no serializer options are
            // passed, so any null member is written as JSON null rather than dropped.
            resp = await _http.PostAsJsonAsync(
                "api/edge/customers/verify",
                new
                {
                    qr_token = request.QrToken,
                    token = request.QrToken,
                    session_local_uuid = request.SessionLocalUuid,
                    bind_version = request.BindVersion,
                },
                timeoutCts.Token);

            raw = await resp.Content.ReadAsStringAsync(timeoutCts.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            // Reached on network error, timeout or caller cancellation alike; StatusCode 0 marks
            // that no HTTP reply was obtained.
            return new CustomerVerifyResultDto(
                Ok: false,
                StatusCode: 0,
                CustomerId: null,
                Customer: null,
                VerificationCode: null,
                ExpiresAt: null,
                Method: null,
                PolicyVersion: null,
                VerifiedVisits: null,
                Error: "offline",
                Message: "İnternet bağlantısı yok.",
                RetryAfterSeconds: null,
                RemainingAttempts: null);
        }

        return ParseCustomerVerifyResponse(resp, raw, defaultMethod: "qr");
    }

    /// <summary>
    /// Verifies a customer through a manager approval code instead of a QR token; there is no local
    /// timeout here, only the caller's ct.
    /// </summary>
    public async Task<CustomerVerifyResultDto> VerifyCustomerApprovalAsync(CustomerVerifyApprovalRequestDto request, CancellationToken ct = default)
    {
        HttpResponseMessage resp;
        string raw;
        try
        {
            // A blank reason becomes null and OmitNulls then leaves it out of the body; any other
            // reason is sent trimmed.
            resp = await _http.PostAsJsonAsync(
                "api/edge/customers/verify-approval",
                new
                {
                    customer_id = request.CustomerId,
                    session_local_uuid = request.SessionLocalUuid,
                    bind_version = request.BindVersion,
                    reason = string.IsNullOrWhiteSpace(request.Reason) ? null : request.Reason.Trim(),
                    approval = new ApprovalBody(request.ApproverId, request.ApprovalCode),
                },
                OmitNulls,
                ct);

            raw = await resp.Content.ReadAsStringAsync(ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Only HttpRequestException and TaskCanceledException lead here, unlike the QR path,
            // which also names OperationCanceledException.
            return new CustomerVerifyResultDto(
                Ok: false,
                StatusCode: 0,
                CustomerId: null,
                Customer: null,
                VerificationCode: null,
                ExpiresAt: null,
                Method: null,
                PolicyVersion: null,
                VerifiedVisits: null,
                Error: "offline",
                Message: "İnternet bağlantısı yok — yönetici onay kodu çevrimdışı doğrulanamaz.",
                RetryAfterSeconds: null,
                RemainingAttempts: null);
        }

        // Uses the same parser as the QR path, with "approval" as the fallback method.
        return ParseCustomerVerifyResponse(resp, raw, defaultMethod: "approval");
    }

    /// <summary>
    /// Builds a partial settings patch so only the policy fields the caller set are sent; e.g.
    /// setting only VisitMinMinutes = 30 sends settings {"visit_min_minutes":30}, and setting none
    /// sends an empty object.
    /// </summary>
    public async Task<LoyaltyPolicyUpdateResultDto> UpdateLoyaltyPolicyAsync(LoyaltyPolicyUpdateDto request, CancellationToken ct = default)
    {
        // Dictionary keys are not renamed by the web naming policy, so the snake_case keys go out
        // exactly as written.
        var settings = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (request.LoyaltyVerificationRequired is { } enabled)
            settings["loyalty_verification_required"] = enabled;

        if (request.VisitMinMinutes is { } minutes)
            settings["visit_min_minutes"] = minutes;

        if (request.VisitMinAmount is { } amount)
            settings["visit_min_amount"] = amount;

        HttpResponseMessage resp;
        string raw;
        try
        {
            // base_revision travels with the patch and the approval; if it is null, OmitNulls
            // drops it from the body.
            resp = await _http.PostAsJsonAsync(
                "api/edge/settings/loyalty-policy",
                new
                {
                    settings,
                    base_revision = request.BaseRevision,
                    approval = new ApprovalBody(request.ApproverId, request.ApprovalCode),
                },
                OmitNulls,
                ct);
            raw = await resp.Content.ReadAsStringAsync(ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Follows the same offline convention as the verify paths: StatusCode 0 and code
            // "offline".
            return new LoyaltyPolicyUpdateResultDto(
                Ok: false,
                StatusCode: 0,
                Code: "offline",
                Message: "İnternet bağlantısı yok.");
        }

        return ParseLoyaltyPolicyResponse(resp, raw);
    }

    /// <summary>
    /// Parses the reply for both outcomes; a blank body is treated as "{}", so a 2xx with no body
    /// gives Ok true with every policy field null.
    /// </summary>
    private static LoyaltyPolicyUpdateResultDto ParseLoyaltyPolicyResponse(HttpResponseMessage resp, string raw)
    {
        var statusCode = (int)resp.StatusCode;
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw);
            var root = doc.RootElement;
            // This shape check runs before the status check, so an error status with an array or
            // scalar body is reported as invalid_json rather than with its own code.
            if (root.ValueKind != JsonValueKind.Object)
                return new LoyaltyPolicyUpdateResultDto(Ok: false, StatusCode: statusCode, Code: "invalid_json", Message: "Bulut cevabı okunamadı.");

            // Error replies carry only the body's code and message, either of which may be null.
            if (!resp.IsSuccessStatusCode)
            {
                return new LoyaltyPolicyUpdateResultDto(
                    Ok: false,
                    StatusCode: statusCode,
                    Code: ReadString(root, "code"),
                    Message: ReadString(root, "message"));
            }

            // Reply keys are camelCase, unlike the snake_case request keys; a missing or
            // non-boolean value leaves the field null rather than false.
            var verification = root.TryGetProperty("loyaltyVerificationRequired", out var verificationJson)
                               && verificationJson.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? verificationJson.GetBoolean()
                : (bool?)null;
            // Read as decimal so that a minimum amount such as 12.50 keeps its exact value.
            var amount = root.TryGetProperty("visitMinAmount", out var amountJson) && amountJson.ValueKind == JsonValueKind.Number
                ? amountJson.GetDecimal()
                : (decimal?)null;

            return new LoyaltyPolicyUpdateResultDto(
                Ok: true,
                StatusCode: statusCode,
                Code: null,
                Message: null,
                LoyaltyVerificationRequired: verification,
                VisitMinMinutes: ReadInt(root, "visitMinMinutes"),
                VisitMinAmount: amount,
                LoyaltyPolicyVersion: ReadInt(root, "loyaltyPolicyVersion"),
                Revision: ReadInt(root, "revision"));
        }
        catch (JsonException)
        {
            // Reached on malformed JSON; the reply's status code is still reported.
            return new LoyaltyPolicyUpdateResultDto(Ok: false, StatusCode: statusCode, Code: "invalid_json", Message: "Bulut cevabı okunamadı.");
        }
    }

    /// <summary>
    /// A 2xx counts as Ok only if it carries a usable verification code. A 409 carrying fence data
    /// becomes STALE_GENERATION. Any other reply becomes a failure whose code and message come from
    /// the refusal, validation or plain error shapes of the body.
    /// </summary>
    private static CustomerVerifyResultDto ParseCustomerVerifyResponse(HttpResponseMessage resp, string raw, string defaultMethod)
    {
        var statusCode = (int)resp.StatusCode;

        if (resp.IsSuccessStatusCode)
        {
            // A 2xx with an empty body is still a failure, reported as "empty".
            if (string.IsNullOrWhiteSpace(raw))
            {
                return new CustomerVerifyResultDto(
                    Ok: false,
                    StatusCode: statusCode,
                    CustomerId: null,
                    Customer: null,
                    VerificationCode: null,
                    ExpiresAt: null,
                    Method: null,
                    PolicyVersion: null,
                    VerifiedVisits: null,
                    Error: "empty",
                    Message: "Bulut boş doğrulama yanıtı döndürdü.",
                    RetryAfterSeconds: null,
                    RemainingAttempts: null);
            }

            try
            {
                using var doc = JsonDocument.Parse(raw);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    return new CustomerVerifyResultDto(
                        Ok: false,
                        StatusCode: statusCode,
                        CustomerId: null,
                        Customer: null,
                        VerificationCode: null,
                        ExpiresAt: null,
                        Method: null,
                        PolicyVersion: null,
                        VerifiedVisits: null,
                        Error: "invalid_json",
                        Message: "Bulut doğrulama yanıtı okunamadı.",
                        RetryAfterSeconds: null,
                        RemainingAttempts: null);
                }

                // Accepts the code under three spellings, first match wins; a 2xx without any
                // non-blank one is reported as a failure.
                var code = ReadString(root, "code") ?? ReadString(root, "verificationCode") ?? ReadString(root, "verification_code");
                if (string.IsNullOrWhiteSpace(code))
                {
                    return new CustomerVerifyResultDto(
                        Ok: false,
                        StatusCode: statusCode,
                        CustomerId: null,
                        Customer: null,
                        VerificationCode: null,
                        ExpiresAt: null,
                        Method: null,
                        PolicyVersion: null,
                        VerifiedVisits: null,
                        Error: "empty",
                        Message: "Bulut doğrulama kodu üretmedi.",
                        RetryAfterSeconds: null,
                        RemainingAttempts: null);
                }

                DateTimeOffset? expiresAt = null;
                // Parsed with the invariant culture and RoundtripKind, so an ISO 8601 value with Z
                // or an offset keeps its instant; an unparsable value is ignored and the default
                // below applies.
                var expiresRaw = ReadString(root, "expiresAt") ?? ReadString(root, "expires_at");
                if (!string.IsNullOrWhiteSpace(expiresRaw) &&
                    DateTimeOffset.TryParse(expiresRaw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var parsedExpiry))
                {
                    expiresAt = parsedExpiry;
                }

                CustomerDto? customer = null;
                // SupportJson uses web defaults, so CustomerDto properties match camelCase JSON
                // names case-insensitively; a type mismatch throws JsonException and sends the
                // whole reply to the invalid_json branch.
                if (root.TryGetProperty("customer", out var customerJson) && customerJson.ValueKind == JsonValueKind.Object)
                    customer = JsonSerializer.Deserialize<CustomerDto>(customerJson.GetRawText(), SupportJson);

                // Precedence is customerId, then customer_id, then the nested customer's Id; a
                // value that is not an integer fitting in a long, such as 1.5, is skipped as if
                // absent.
                long? customerId = root.TryGetProperty("customerId", out var camelIdJson) && camelIdJson.ValueKind == JsonValueKind.Number && camelIdJson.TryGetInt64(out var camelId)
                    ? camelId
                    : root.TryGetProperty("customer_id", out var snakeIdJson) && snakeIdJson.ValueKind == JsonValueKind.Number && snakeIdJson.TryGetInt64(out var snakeId) ? snakeId
                    : customer?.Id;

                var method = ReadString(root, "method") ?? defaultMethod;
                // Tries the camelCase key first and snake_case second, as with the code and the
                // expiry.
                var policyVersion = ReadInt(root, "policyVersion");
                if (policyVersion is null)
                    policyVersion = ReadInt(root, "policy_version");

                List<VerifiedVisitDto>? verifiedVisits = null;
                // Only the camelCase key is read; when the array exists the list is non-null even
                // if every entry is skipped, so an empty list and null mean different things.
                if (root.TryGetProperty("verifiedVisits", out var vvEl) && vvEl.ValueKind == JsonValueKind.Array)
                {
                    verifiedVisits = new List<VerifiedVisitDto>();
                    foreach (var vItem in vvEl.EnumerateArray())
                    {
                        // Each entry needs to be an object with non-empty string day and
                        // sessionUuid, otherwise it is dropped; day is trimmed, sessionUuid is
                        // kept as sent.
                        if (vItem.ValueKind != JsonValueKind.Object)
                            continue;
                        var day = ReadString(vItem, "day");
                        if (day is null || day.Length == 0)
                            continue;
                        var sessionUuid = ReadString(vItem, "sessionUuid");
                        if (sessionUuid is null || sessionUuid.Length == 0)
                            continue;
                        verifiedVisits.Add(new VerifiedVisitDto(day.Trim(), sessionUuid));
                    }
                }

                // Without a parsable expiry the code gets twelve hours from now in UTC; e.g. a
                // reply at 10:00Z with no expiresAt yields 22:00Z.
                return new CustomerVerifyResultDto(
                    Ok: true,
                    StatusCode: statusCode,
                    CustomerId: customerId,
                    Customer: customer,
                    VerificationCode: code,
                    ExpiresAt: expiresAt ?? DateTimeOffset.UtcNow.AddHours(12),
                    Method: method,
                    PolicyVersion: policyVersion,
                    VerifiedVisits: verifiedVisits,
                    Error: null,
                    Message: null,
                    RetryAfterSeconds: null,
                    RemainingAttempts: null);
            }
            catch (JsonException)
            {
                // Malformed JSON on a 2xx lands here, including a customer object that does not
                // deserialize.
                return new CustomerVerifyResultDto(
                    Ok: false,
                    StatusCode: statusCode,
                    CustomerId: null,
                    Customer: null,
                    VerificationCode: null,
                    ExpiresAt: null,
                    Method: null,
                    PolicyVersion: null,
                    VerifiedVisits: null,
                    Error: "invalid_json",
                    Message: "Bulut doğrulama yanıtı okunamadı.",
                    RetryAfterSeconds: null,
                    RemainingAttempts: null);
            }
        }

        // A 409 without fence data falls through to the generic error mapping below.
        if (resp.StatusCode == HttpStatusCode.Conflict)
        {
            var fence = ReadFence(raw);
            if (fence is not null)
                return new CustomerVerifyResultDto(
                    Ok: false,
                    StatusCode: statusCode,
                    CustomerId: null,
                    Customer: null,
                    VerificationCode: null,
                    ExpiresAt: null,
                    Method: null,
                    PolicyVersion: null,
                    VerifiedVisits: null,
                    Error: "STALE_GENERATION",
                    Message: fence.Message,
                    RetryAfterSeconds: null,
                    RemainingAttempts: null);
        }

        // Message priority is the refusal's message, then validation messages from errors, then
        // the body's message or error field.
        var refusal = ReadRefusal(raw);
        var (bodyCode, bodyMessage) = ReadCodeAndMessage(raw);
        string? userMessage = refusal?.Message;
        if (userMessage is null)
        {
            userMessage = ReadValidationMessage(raw) ?? bodyMessage;
        }

        // The refusal's own retry value wins; otherwise the TimeSpan from RetryAfter is rounded up
        // to whole seconds, e.g. 2.1 s becomes 3.
        int? retry = refusal?.RetryAfterSeconds;
        if (retry is null && RetryAfter(resp) is { } ra)
            retry = (int)Math.Ceiling(ra.TotalSeconds);

        // The body code beats the built-in fallback, but the refusal code is only consulted for
        // 423, 422 and unlisted statuses; e.g. a 404 with no body gives "not_found" and a 500 with
        // no body gives "http_500".
        string? errorCode = resp.StatusCode switch
        {
            HttpStatusCode.NotFound => bodyCode ?? "not_found",
            HttpStatusCode.Locked => refusal?.Code ?? bodyCode ?? "APPROVAL_LOCKED",
            HttpStatusCode.TooManyRequests => bodyCode ?? "rate_limited",
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => bodyCode ?? "forbidden",
            HttpStatusCode.UnprocessableEntity => refusal?.Code ?? bodyCode ?? "validation",
            _ => refusal?.Code ?? bodyCode ?? $"http_{statusCode}",
        };

        // Remaining attempts come only from the refusal data and stay null when none was read.
        return new CustomerVerifyResultDto(
            Ok: false,
            StatusCode: statusCode,
            CustomerId: null,
            Customer: null,
            VerificationCode: null,
            ExpiresAt: null,
            Method: null,
            PolicyVersion: null,
            VerifiedVisits: null,
            Error: errorCode,
            Message: userMessage,
            RetryAfterSeconds: retry,
            RemainingAttempts: refusal?.RemainingAttempts);
    }

    private sealed record PanelTicketBody(string Ticket);
}
