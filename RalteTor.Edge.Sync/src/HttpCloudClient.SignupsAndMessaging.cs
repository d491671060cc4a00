/*
 * Wraps the edge-to-cloud HTTP calls for reviewing customer signups, sending customer messages and
 * app broadcasts, and reading or saving message templates. Each public method sends one request
 * through _http, reports HttpRequestException or TaskCanceledException as the "offline" kind, and
 * turns the status code and JSON body into a result record with a short error-kind string. Failure
 * bodies go through shared helpers: ClassifyAppBroadcastFailure serves broadcasts and templates,
 * and on 409 the broadcast, message and template paths first try ReadFence so a fence reply gets
 * its own stale result with the final flag set. The methods shown keep no state of their own
 * beyond reading _http and the JSON options.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Sync;

public sealed partial class HttpCloudClient : ICloudClient
{
    /// <summary>
    /// Fetches the signup list and its counters; every failure returns empty items and zero counts,
    /// so callers can tell outcomes apart only by the success flag and the kind string.
    /// </summary>
    public async Task<CustomerSignupCloudResult> GetCustomerSignupsAsync(
        CancellationToken ct = default)
    {
        try
        {
            // A cancelled token surfaces as TaskCanceledException and is therefore reported as
            // "offline", the same as a network failure.
            using var resp = await _http.GetAsync("api/edge/customer-signups", ct);
            var raw = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                return new CustomerSignupCloudResult(false, 0, 0, Array.Empty<CustomerSignupItem>(), "cloud_error");
            }

            // A body of literal null deserializes to null rather than throwing, so it needs the
            // explicit check below to become "cloud_error".
            var body = JsonSerializer.Deserialize<CustomerSignupsBody>(raw, SupportJson);
            if (body is null)
            {
                return new CustomerSignupCloudResult(false, 0, 0, Array.Empty<CustomerSignupItem>(), "cloud_error");
            }

            // Counts are clamped at zero, so a server value of -3 becomes 0, and a missing items
            // array becomes an empty list rather than null.
            return new CustomerSignupCloudResult(
                true,
                Math.Max(0, body.UnreadCount),
                Math.Max(0, body.PendingCount),
                body.Items ?? new List<CustomerSignupItem>(),
                null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new CustomerSignupCloudResult(false, 0, 0, Array.Empty<CustomerSignupItem>(), "offline");
        }
        catch (JsonException)
        {
            return new CustomerSignupCloudResult(false, 0, 0, Array.Empty<CustomerSignupItem>(), "cloud_error");
        }
    }

    /// <summary>
    /// Posts an approve/reject-style decision for one customer; the decision is checked against
    /// CustomerSignupCatalog before any request, so an unknown value never reaches the network and
    /// comes back as "cloud_error".
    /// </summary>
    public async Task<CustomerSignupDecisionCloudResult> DecideCustomerSignupAsync(
        long customerId, string decision, CancellationToken ct = default)
    {
        if (!CustomerSignupCatalog.IsDecision(decision))
        {
            return new CustomerSignupDecisionCloudResult(false, null, null, "cloud_error");
        }

        try
        {
            using var resp = await _http.PostAsync(
                $"api/edge/customer-signups/{customerId}/{decision}",
                JsonContent.Create(new { }),
                ct);
            var raw = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                // The error body is read only for the 422 case; a 404 maps to "customer_not_found"
                // whatever the body says, and a 422 whose code is not "not_pending" falls through
                // to "cloud_error".
                var err = ReadSignupErrorCode(raw);
                var code = resp.StatusCode switch
                {
                    HttpStatusCode.NotFound => "customer_not_found",
                    HttpStatusCode.UnprocessableEntity when err == "not_pending" => "not_pending",
                    _ => "cloud_error"
                };
                return new CustomerSignupDecisionCloudResult(false, null, null, code);
            }

            var body = JsonSerializer.Deserialize<CustomerSignupDecisionBody>(raw, SupportJson);
            // Counts stay null when the success body is empty of them or is literal null, unlike
            // the signup list, which defaults them to zero.
            return new CustomerSignupDecisionCloudResult(true, body?.UnreadCount, body?.PendingCount, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new CustomerSignupDecisionCloudResult(false, null, null, "offline");
        }
        catch (JsonException)
        {
            return new CustomerSignupDecisionCloudResult(false, null, null, "cloud_error");
        }
    }

    // Bulutun hata gövdesindeki sabit tanımlayıcıyı okur. Gövde boş/geçersiz JSON ise ya da
    // beklenen alan yoksa null döner — çağıran bunu belirsiz bir hata olarak sınıflandırır.
    private static string? ReadSignupErrorCode(string raw)
    {
        try
        {
            using var doc = JsonDocument.Parse(raw);
            // Only a string "code" on an object root counts: {"code":5} or a top-level array both
            // give null.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("code", out var element)
                && element.ValueKind == JsonValueKind.String
                    ? element.GetString()
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // Destek isteklerinin hata yanıtını (tür, mesaj) çiftine çevirir; bilinmeyen 422 gövdeleri
    // ReadValidationMessage ile okunur.
    private static (string ErrorKind, string? Message) ClassifySupportFailure(HttpStatusCode status, string raw)
    {
        // Code and message are read up front for every status, even those that use a fixed
        // message.
        var (code, message) = ReadCodeAndMessage(raw);
        switch (status)
        {
            case HttpStatusCode.Conflict:
                // A 409 carrying the attachment UUID code is treated as a validation problem; any
                // other 409 is stale, preferring the fence message and falling back to the body
                // message.
                return code == "attachment_uuid_conflict"
                    ? ("validation", message)
                    : ("stale", ReadFence(raw)?.Message ?? message);
            case HttpStatusCode.NotFound:
                // The body message wins when present; the fixed text is used only when the cloud
                // sent none.
                return ("not_found", message ?? "Talep bulunamadı.");
            case HttpStatusCode.UnprocessableEntity:
                if (code == "ticket_closed")
                {
                    return ("closed", message);
                }
                // For a 422 other than a closed ticket, a per-attachment refusal is preferred and
                // the general validation message is used only when that yields null.
                var attachmentRefusal = ReadIndexedAttachmentRefusal(raw);
                return ("validation", attachmentRefusal ?? ReadValidationMessage(raw));
            case HttpStatusCode.RequestEntityTooLarge:
                return ("too_large", "Görseller sunucunun kabul ettiği boyutu aşıyor. Daha az ya da daha küçük görselle yeniden deneyin.");
            case HttpStatusCode.Unauthorized:
            case HttpStatusCode.Forbidden:
                return ("forbidden", message ?? "Bu kasa buluta yazamıyor.");
            case HttpStatusCode.TooManyRequests:
                // Both branches give "rate_limited"; only the attachment-specific code lets the
                // cloud's own message through.
                return code == "attachment_rate_limited"
                    ? ("rate_limited", message)
                    : ("rate_limited", "Çok sık denendi, biraz bekleyin.");
            case HttpStatusCode.ServiceUnavailable:
                if (code == "attachment_server_busy")
                {
                    return ("busy", message);
                }
                // A 503 without the busy code leaves the switch and gets the generic cloud_error
                // result below.
                break;
        }
        // Every status not handled above, such as 500 or 400, ends here with a fixed message and
        // the body ignored.
        return ("cloud_error", "Bulut şu an yanıt vermiyor.");
    }

    public async Task<CustomerMessageResult> SendCustomerMessageAsync(CustomerMessageRequestDto request, CancellationToken ct = default)
    {
        // Declared outside the try so that only sending and reading can be turned into "offline";
        // status handling runs after the catch.
        HttpResponseMessage resp;
        string raw;
        try
        {
            using var message = new HttpRequestMessage(HttpMethod.Post, "api/edge/customer-messages");
            // The idempotency header is sent only for a non-blank key; TryAddWithoutValidation
            // adds it without the header value format check.
            if (!string.IsNullOrWhiteSpace(request.IdempotencyKey))
            {
                message.Headers.TryAddWithoutValidation("Idempotency-Key", request.IdempotencyKey);
            }
            // Blank or whitespace fields become null rather than empty strings, and the rest are
            // trimmed, so "  Hi " goes out as "Hi".
            var wireTemplate = string.IsNullOrWhiteSpace(request.Template) ? null : request.Template.Trim();
            var wireTitle = string.IsNullOrWhiteSpace(request.Title) ? null : request.Title.Trim();
            var wireBody = string.IsNullOrWhiteSpace(request.Body) ? null : request.Body.Trim();
            message.Content = JsonContent.Create(new CustomerMessageWireRequest(
                request.EdgeLocalUuid,
                wireTemplate,
                wireTitle,
                wireBody), options: OmitNulls);
            resp = await _http.SendAsync(message, ct);
            raw = await resp.Content.ReadAsStringAsync(ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new CustomerMessageResult(false, null, 0, 0, null, false,
                "offline", "İnternet yok, mesaj gönderilemez.", false);
        }

        if (resp.IsSuccessStatusCode)
        {
            // A 200 is taken to mean a replay of an earlier send and a 201 a fresh send, unless
            // the body's own "replayed" value says otherwise.
            return ParseCustomerMessageSuccess(raw, defaultReplayed: resp.StatusCode == HttpStatusCode.OK);
        }

        if (resp.StatusCode == HttpStatusCode.Conflict)
        {
            // A fence reply is checked first and is the only conflict result with the final flag
            // set.
            var fence = ReadFence(raw);
            if (fence is not null)
            {
                return new CustomerMessageResult(false, null, 0, 0, null, false,
                    "stale", fence.Message, true);
            }
            var (errorCode, errorMessage) = ReadCodeAndMessage(raw);
            // The session code is matched case-insensitively; any other 409 without a fence is
            // reported as stale.
            if (string.Equals(errorCode, "session_not_synced", StringComparison.OrdinalIgnoreCase))
            {
                return new CustomerMessageResult(false, null, 0, 0, null, false,
                    "session_not_synced", errorMessage, false);
            }
            return new CustomerMessageResult(false, null, 0, 0, null, false,
                "stale", errorMessage, false);
        }

        if (resp.StatusCode == HttpStatusCode.UnprocessableEntity)
        {
            return new CustomerMessageResult(false, null, 0, 0, null, false, "validation", ReadValidationMessage(raw), false);
        }

        // For the remaining statuses only the body's message is kept; its code is discarded and
        // the kind comes from the status alone.
        var (_, failureMessage) = ReadCodeAndMessage(raw);
        var kind = resp.StatusCode switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => "forbidden",
            HttpStatusCode.TooManyRequests => "rate_limited",
            _ => "cloud_error"
        };
        return new CustomerMessageResult(false, null, 0, 0, null, false, kind, failureMessage, false);
    }

    public async Task<AppBroadcastAudienceResult> GetAppBroadcastAudienceAsync(
        string audience, CancellationToken ct = default)
    {
        HttpResponseMessage resp;
        string raw;
        try
        {
            // The audience value is escaped so characters such as & or spaces cannot break the
            // query string.
            resp = await _http.GetAsync(
                "api/edge/customer-broadcasts/audience?audience=" + Uri.EscapeDataString(audience), ct);
            raw = await resp.Content.ReadAsStringAsync(ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new AppBroadcastAudienceResult(false, 0, false, "offline", "İnternet yok, duyuru bilgisi alınamadı.");
        }

        if (!resp.IsSuccessStatusCode)
        {
            var (kind, message) = ClassifyAppBroadcastFailure(resp.StatusCode, raw);
            return new AppBroadcastAudienceResult(false, 0, false, kind, message);
        }

        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return new AppBroadcastAudienceResult(false, 0, false, "cloud_error", "Bulut beklenmeyen bir yanıt verdi.");
            }
            // Fields are read from a "data" object when the response wraps them, otherwise from
            // the root itself.
            var data = root.TryGetProperty("data", out var dataEl) && dataEl.ValueKind == JsonValueKind.Object
                ? dataEl
                : root;
            return new AppBroadcastAudienceResult(
                true,
                ReadInt(data, "count") ?? 0,
                data.TryGetProperty("push_enabled", out var pushEl) && pushEl.ValueKind == JsonValueKind.True,
                null,
                null);
        }
        catch (JsonException)
        {
            return new AppBroadcastAudienceResult(false, 0, false, "cloud_error", "Bulut beklenmeyen bir yanıt verdi.");
        }
    }

    public async Task<AppBroadcastResult> SendAppBroadcastAsync(
        AppBroadcastRequestDto request, CancellationToken ct = default)
    {
        HttpResponseMessage resp;
        string raw;
        try
        {
            using var message = new HttpRequestMessage(HttpMethod.Post, "api/edge/customer-broadcasts");
            // Unlike customer messages, this header is added whatever the key holds.
            message.Headers.TryAddWithoutValidation("Idempotency-Key", request.IdempotencyKey);
            message.Content = JsonContent.Create(new AppBroadcastWireRequest(
                request.Audience,
                string.IsNullOrWhiteSpace(request.Title) ? null : request.Title.Trim(),
                request.Message.Trim()), options: OmitNulls);
            resp = await _http.SendAsync(message, ct);
            raw = await resp.Content.ReadAsStringAsync(ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new AppBroadcastResult(false, null, 0, false, "offline", "İnternet yok, duyuru gönderilemez.", false);
        }

        if (resp.IsSuccessStatusCode)
        {
            try
            {
                using var doc = JsonDocument.Parse(raw);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    // A non-object success body is still reported as sent, with no id, zero
                    // recipients and replayed set only for a 200.
                    return new AppBroadcastResult(true, null, 0, resp.StatusCode == HttpStatusCode.OK, null, null, false);
                }
                var data = root.TryGetProperty("data", out var dataEl) && dataEl.ValueKind == JsonValueKind.Object
                    ? dataEl
                    : root;
                // On a 200 replay, a stored status of "failed" (any case) means the earlier send
                // never reached customers, so the replay is reported as a failure rather than
                // success.
                if (resp.StatusCode == HttpStatusCode.OK
                    && string.Equals(ReadString(data, "status"), "failed", StringComparison.OrdinalIgnoreCase))
                {
                    return new AppBroadcastResult(false, null, 0, false, "broadcast_failed",
                        "Bu duyuru daha önce gönderilmeye çalışıldı ama bulutta başarısız oldu; müşterilere gitmedi. Yeniden yazıp gönderin.", false);
                }
                return new AppBroadcastResult(
                    true,
                    data.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number ? idEl.GetInt64() : null,
                    ReadInt(data, "recipient_count") ?? 0,
                    resp.StatusCode == HttpStatusCode.OK,
                    null,
                    ReadString(root, "message"),
                    false);
            }
            catch (JsonException)
            {
                // An unparseable success body is still reported as sent, with the same defaults as
                // a non-object body.
                return new AppBroadcastResult(true, null, 0, resp.StatusCode == HttpStatusCode.OK, null, null, false);
            }
        }

        // Only a 409 with a fence short-circuits here; a 409 without one falls through to
        // ClassifyAppBroadcastFailure, which separates an idempotency conflict from a stale one.
        if (resp.StatusCode == HttpStatusCode.Conflict)
        {
            var fence = ReadFence(raw);
            if (fence is not null)
            {
                return new AppBroadcastResult(false, null, 0, false,
                    "stale", fence.Message, true);
            }
        }

        var (failureKind, failureMessage) = ClassifyAppBroadcastFailure(resp.StatusCode, raw);
        return new AppBroadcastResult(false, null, 0, false, failureKind, failureMessage, false);
    }

    /// <summary>
    /// Reads and saves share ParseMessageTemplates, so both return the full template list in the
    /// same shape.
    /// </summary>
    public async Task<MessageTemplatesResult> GetMessageTemplatesAsync(CancellationToken ct = default)
    {
        try
        {
            using var resp = await _http.GetAsync("api/edge/customer-message-templates", ct);
            var raw = await resp.Content.ReadAsStringAsync(ct);
            return ParseMessageTemplates(resp.StatusCode, raw);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new MessageTemplatesResult(false, Array.Empty<MessageTemplateDto>(),
                "offline", "İnternet yok, şablonlar alınamadı.", false);
        }
    }

    public async Task<MessageTemplatesResult> SaveMessageTemplatesAsync(
        IReadOnlyList<MessageTemplateUpdateDto> updates, CancellationToken ct = default)
    {
        try
        {
            // The whole update list goes in one PUT; keys are sent as given while titles and
            // bodies pass through NullIfBlank.
            using var message = new HttpRequestMessage(HttpMethod.Put, "api/edge/customer-message-templates")
            {
                Content = JsonContent.Create(new MessageTemplatesWireRequest(
                    updates.Select(u => new MessageTemplateWireItem(
                        u.Key,
                        NullIfBlank(u.Title),
                        NullIfBlank(u.Body))).ToList()))
            };
            using var resp = await _http.SendAsync(message, ct);
            var raw = await resp.Content.ReadAsStringAsync(ct);
            return ParseMessageTemplates(resp.StatusCode, raw);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new MessageTemplatesResult(false, Array.Empty<MessageTemplateDto>(),
                "offline", "İnternet yok, şablonlar kaydedilemedi.", false);
        }
    }

    /// <summary>
    /// "   " becomes null and " Hi " becomes "Hi".
    /// </summary>
    private static string? NullIfBlank(string value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static MessageTemplatesResult ParseMessageTemplates(HttpStatusCode status, string raw)
    {
        // Anything outside 200–299 counts as failure; for example, 204 passes here but its empty
        // body then fails to parse and yields "cloud_error".
        if (status is < HttpStatusCode.OK or > (HttpStatusCode)299)
        {
            if (status == HttpStatusCode.Conflict)
            {
                var fence = ReadFence(raw);
                if (fence is not null)
                {
                    return new MessageTemplatesResult(false, Array.Empty<MessageTemplateDto>(),
                        "stale", fence.Message, true);
                }
            }
            var (kind, message) = ClassifyAppBroadcastFailure(status, raw);
            return new MessageTemplatesResult(false, Array.Empty<MessageTemplateDto>(), kind, message, false);
        }

        try
        {
            using var doc = JsonDocument.Parse(raw);
            var data = doc.RootElement;
            // The template list must be a "data" array on an object root; a bare top-level array
            // is rejected as an unexpected reply.
            if (data.ValueKind != JsonValueKind.Object
                || !data.TryGetProperty("data", out var items)
                || items.ValueKind != JsonValueKind.Array)
            {
                return new MessageTemplatesResult(false, Array.Empty<MessageTemplateDto>(),
                    "cloud_error", "Bulut beklenmeyen bir yanıt verdi.", false);
            }

            var list = new List<MessageTemplateDto>();
            foreach (var item in items.EnumerateArray())
            {
                // Non-object entries and entries without a string "key" are skipped silently
                // rather than failing the whole list.
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                var key = ReadString(item, "key");
                if (key is null)
                {
                    continue;
                }
                // A missing label falls back to the key, other text fields to empty strings, and
                // "customized" is true only for a JSON true.
                list.Add(new MessageTemplateDto(
                    key,
                    ReadString(item, "label") ?? key,
                    ReadString(item, "title") ?? "",
                    ReadString(item, "body") ?? "",
                    ReadString(item, "default_title") ?? "",
                    ReadString(item, "default_body") ?? "",
                    item.TryGetProperty("customized", out var customized) && customized.ValueKind == JsonValueKind.True));
            }

            return new MessageTemplatesResult(true, list, null, null, false);
        }
        catch (JsonException)
        {
            return new MessageTemplatesResult(false, Array.Empty<MessageTemplateDto>(),
                "cloud_error", "Bulut beklenmeyen bir yanıt verdi.", false);
        }
    }

    /// <summary>
    /// Serves broadcasts, audience lookups and templates; the message is whatever the body held,
    /// with no fixed fallback text.
    /// </summary>
    private static (string Kind, string Message) ClassifyAppBroadcastFailure(HttpStatusCode status, string raw)
    {
        // A 422 is handled before the code and message are read, using the validation reader
        // instead.
        if (status == HttpStatusCode.UnprocessableEntity)
        {
            return ("validation", ReadValidationMessage(raw));
        }
        var (code, message) = ReadCodeAndMessage(raw);
        switch (status)
        {
            case HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden:
                return ("forbidden", message);
            case HttpStatusCode.TooManyRequests:
                return ("rate_limited", message);
            case HttpStatusCode.Conflict:
                // Bu dal fence (`fence:true`) değil; fence şekli kendi dallarında parçalanıyor.
                return string.Equals(code, "idempotency_conflict", StringComparison.OrdinalIgnoreCase)
                    ? ("conflict", message)
                    : ("stale", message);
            default:
                return ("cloud_error", message);
        }
    }

    /// <summary>
    /// Tolerates both snake_case and camelCase field names, so either spelling of the same value is
    /// accepted, with snake_case checked first.
    /// </summary>
    private static CustomerMessageResult ParseCustomerMessageSuccess(string raw, bool defaultReplayed)
    {
        // An empty success body still counts as sent, with no dispatch id, zero counts and the
        // status-derived replay flag.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return new CustomerMessageResult(true, null, 0, 0, null, defaultReplayed, null, null, false);
        }

        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return new CustomerMessageResult(true, null, 0, 0, null, defaultReplayed, null, null, false);
            }
            var root = doc.RootElement;
            var dispatchUuid = ReadString(root, "dispatch_uuid")
                ?? ReadString(root, "dispatchUuid");
            var recipientsCount = ReadInt(root, "recipients_count")
                ?? ReadInt(root, "recipientsCount")
                ?? 0;
            var pushReachableCount = ReadInt(root, "push_reachable_count")
                ?? ReadInt(root, "pushReachableCount")
                ?? 0;
            // Only a JSON boolean overrides the status-derived default; a string "true" leaves the
            // default in place.
            var replayed = root.TryGetProperty("replayed", out var replayedEl)
                && replayedEl.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? replayedEl.GetBoolean()
                : defaultReplayed;
            List<long>? ids = null;
            // If "message_ids" exists in any form the camelCase name is not tried, so a non-array
            // "message_ids" leaves ids null even when "messageIds" is valid.
            if (root.TryGetProperty("message_ids", out var idsEl)
                || root.TryGetProperty("messageIds", out idsEl))
            {
                if (idsEl.ValueKind == JsonValueKind.Array)
                {
                    ids = new List<long>();
                    foreach (var id in idsEl.EnumerateArray())
                    {
                        // Non-numeric entries and numbers that do not fit in a long are skipped,
                        // so [1, "2", 3.5] yields [1].
                        if (id.ValueKind == JsonValueKind.Number && id.TryGetInt64(out var v))
                        {
                            ids.Add(v);
                        }
                    }
                }
            }
            return new CustomerMessageResult(true, dispatchUuid, recipientsCount, pushReachableCount, ids, replayed, null, null, false);
        }
        catch (JsonException)
        {
            // A malformed success body is still reported as sent, with the same defaults as an
            // empty body.
            return new CustomerMessageResult(true, null, 0, 0, null, defaultReplayed, null, null, false);
        }
    }
}
