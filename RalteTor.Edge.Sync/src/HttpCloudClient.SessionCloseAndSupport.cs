/*
 * Wraps the cloud API's session-ending and support-ticket endpoints, turning each HTTP exchange
 * into a result record instead of letting exceptions escape. Every public method follows the same
 * path: build the request on the shared _http client, send it, and map transport failures or
 * cancellation to an "offline" result, non-success statuses to a failure code, and the success
 * body to typed fields. The static helpers below build query strings, JSON bodies and multipart
 * forms, and read the error bodies. The helpers keep no state between calls, so the methods can be
 * called in any order.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Sync;

/// <summary>RalteTorAI bulut API'si için gerçek bulut istemcisi — Edge bulutla YALNIZCA bu üstünden konuşur.</summary>
public sealed partial class HttpCloudClient : ICloudClient
{
    /// <summary>
    /// Asks the cloud to cancel a session. A 404 counts as success with no session id and the third
    /// flag set, so a session the cloud never had is treated as already gone. A success echoes the
    /// requested id and takes the third flag from the body's AlreadyClosed.
    /// </summary>
    public async Task<RemoteCancelResult> CancelSessionAsync(
        long cloudSessionId, string? reason, long? credentialId, string? requestId,
        CancellationToken ct = default)
    {
        // Declared outside the try so that only the send is guarded. Reading the status and body
        // afterwards is not mapped to "offline".
        HttpResponseMessage resp;
        try
        {
            // The anonymous body goes through OmitNulls, the same options used to read the refusal
            // body.
            resp = await _http.PostAsJsonAsync(
                $"api/edge/sessions/{cloudSessionId}/cancel",
                new { reason, credentialId, requestId },
                OmitNulls, ct);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // Kuyruğa atmak / offline işaretlemek çağıranın işi, istemcinin değil.
            return new RemoteCancelResult(false, null, false, "offline", 0, null, null);
        }

        // Taken before the 404 check so each returned result carries the raw status code.
        var status = (int)resp.StatusCode;
        if (resp.StatusCode == HttpStatusCode.NotFound)
            return new RemoteCancelResult(true, null, true, null, status, null, null);

        // Parsed before the success check because both branches use it. If the body is empty or
        // not JSON, body is null and the failure code becomes "HTTP {status}", for example "HTTP
        // 500".
        var body = ReadRefusal(await resp.Content.ReadAsStringAsync(ct));
        if (!resp.IsSuccessStatusCode)
            return new RemoteCancelResult(false, null, false,
                body?.Code ?? $"HTTP {status}", status, body?.Code, body?.Message);

        // AlreadyClosed is compared with true, so a missing body or a missing field gives false
        // rather than null.
        return new RemoteCancelResult(true, cloudSessionId, body?.AlreadyClosed == true, null, status, null, null);
    }

    /// <summary>
    /// Sends the close command and, on success, also returns the billing figures from the body's
    /// Payment block, plus a Replayed flag.
    /// </summary>
    public async Task<RemoteCloseResult> CloseSessionAsync(
        long cloudSessionId, RemoteCloseCommand command, CancellationToken ct = default)
    {
        HttpResponseMessage resp;
        try
        {
            // TaskCanceledException covers both timeouts and the caller's own token, so a
            // cancelled call is also reported as "offline" with status 0.
            resp = await _http.PostAsJsonAsync($"api/edge/sessions/{cloudSessionId}/close", command, OmitNulls, ct);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // Kuyruğa atmak / offline işaretlemek çağıranın işi, istemcinin değil.
            return new RemoteCloseResult(false, null, false, "offline", 0, null, null);
        }

        // The body is read before the 404 check, unlike the cancel path. The 404 result does not
        // use it.
        var status = (int)resp.StatusCode;
        var raw = await resp.Content.ReadAsStringAsync(ct);

        // 404 — bulutta böyle bir kayıt yok.
        if (resp.StatusCode == HttpStatusCode.NotFound)
            return new RemoteCloseResult(true, null, true, null, status, null, null);

        // The same refusal shape carries both the error fields and the success fields (Reason,
        // Payment, Replayed).
        var body = ReadRefusal(raw);
        if (!resp.IsSuccessStatusCode)
            return new RemoteCloseResult(false, null, false,
                body?.Code ?? $"HTTP {status}", status, body?.Code, body?.Message);

        // Stays null when there is no Payment block, so all five billing fields in the result are
        // null together.
        BillingPackageSnapshot? snapshot = null;
        // An InvalidOperationException from ToSnapshot is swallowed, so the session is still
        // reported as closed, just without billing figures.
        try
        {
            if (body?.Payment is { } payment)
                snapshot = payment.ToSnapshot();
        }
        catch (InvalidOperationException) { }

        return new RemoteCloseResult(true, cloudSessionId, body?.AlreadyClosed == true, null, status,
            body?.Reason, body?.Message, snapshot?.CloseKind, snapshot?.Gross, snapshot?.Discount, snapshot?.Net,
            snapshot?.CollectedNow, Replayed: body?.Replayed == true);
    }

    // ----- destek talepleri -----

    static RefusalBody? ReadRefusal(string raw)
    {
        // An empty or whitespace body gives null instead of a JsonException, so callers fall back
        // to the status-based code.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Malformed JSON also gives null. This method never throws on bad input.
        try { return JsonSerializer.Deserialize<RefusalBody>(raw, OmitNulls); }
        catch (JsonException) { return null; }
    }

    /// <summary>Çalışma istasyonu kimliği varsa gövdeye eklenir.</summary>
    internal static Dictionary<string, long> MarkReadBody(long ticketId, long? credentialId)
    {
        // A dictionary is used instead of an anonymous object so that the key can be left out
        // entirely. For ticketId 42 and no credential, the body is {"ticketId":42}, with no
        // "credentialId": null.
        var body = new Dictionary<string, long> { ["ticketId"] = ticketId };
        if (credentialId.HasValue) body["credentialId"] = credentialId.Value;
        return body;
    }

    /// <summary>
    /// Appends the id as the only query parameter. For example, ("api/edge/tickets", 7) gives
    /// "api/edge/tickets?credentialId=7", and a null id returns the path unchanged. This assumes
    /// the path has no query string yet.
    /// </summary>
    internal static string WithCredential(string path, long? credentialId) =>
        credentialId is { } id ? $"{path}?credentialId={id}" : path;

    /// <summary>
    /// Lists tickets. Every failure returns an empty array, never null, so callers can iterate the
    /// result without checking.
    /// </summary>
    public async Task<SupportCloudListResult> GetSupportTicketsAsync(long? credentialId, CancellationToken ct = default)
    {
        try
        {
            using var resp = await _http.GetAsync(WithCredential("api/edge/tickets", credentialId), ct);
            var raw = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                var (code, message) = ClassifySupportFailure(resp.StatusCode, raw);
                return new SupportCloudListResult(false, Array.Empty<SupportCloudTicket>(), code, message);
            }
            var items = JsonSerializer.Deserialize<List<SupportCloudTicket>>(raw, SupportJson);
            // A JSON body of literally null deserializes to null, which is turned into an empty
            // list on the success path.
            return new SupportCloudListResult(true, items ?? [], null, null);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return new SupportCloudListResult(false, Array.Empty<SupportCloudTicket>(), "offline", null);
        }
        catch (JsonException)
        {
            return new SupportCloudListResult(false, Array.Empty<SupportCloudTicket>(), "cloud_error", "Bulut yanıtı okunamadı.");
        }
    }

    /// <summary>
    /// Fetches one ticket's detail. A null detail after parsing is a failure, unlike the list call.
    /// </summary>
    public async Task<SupportCloudDetailResult> GetSupportTicketAsync(long ticketId, long? credentialId, CancellationToken ct = default)
    {
        try
        {
            using var resp = await _http.GetAsync(WithCredential($"api/edge/tickets/{ticketId}", credentialId), ct);
            var raw = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                var (code, message) = ClassifySupportFailure(resp.StatusCode, raw);
                return new SupportCloudDetailResult(false, null, code, message);
            }
            var detail = JsonSerializer.Deserialize<SupportCloudTicketDetail>(raw, SupportJson);
            return detail == null
                ? new SupportCloudDetailResult(false, null, "cloud_error", "Bulut yanıtı okunamadı.")
                : new SupportCloudDetailResult(true, detail, null, null);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return new SupportCloudDetailResult(false, null, "offline", null);
        }
        catch (JsonException)
        {
            return new SupportCloudDetailResult(false, null, "cloud_error", "Bulut yanıtı okunamadı.");
        }
    }

    /// <summary>
    /// Posts a reply with an Idempotency-Key header, so a retried send with the same key can be
    /// recognized by the server. The success result's last flag reports whether the server saw it
    /// as a duplicate.
    /// </summary>
    public async Task<SupportCloudReplyResult> ReplySupportTicketAsync(
        long ticketId, string body, string idempotencyKey, long? credentialId,
        IReadOnlyList<SupportAttachmentPayload> attachments, CancellationToken ct = default)
    {
        try
        {
            using var message = new HttpRequestMessage(HttpMethod.Post, $"api/edge/tickets/{ticketId}/reply");
            // TryAddWithoutValidation adds the key without header-format checks, and its bool
            // result is ignored.
            message.Headers.TryAddWithoutValidation("Idempotency-Key", idempotencyKey);
            // Eksiz isteğin GÖVDESİ eskisiyle aynı hayatta kalır; ek varsa istek çok biçimli olur.
            message.Content = attachments.Count == 0
                ? JsonContent.Create(new { body, credentialId })
                : ReplyMultipart(body, credentialId, attachments);

            // Only HttpRequestException and TaskCanceledException are caught here. A duplicate
            // body that fails to parse is handled inside ReadReplyDuplicate.
            using var resp = await _http.SendAsync(message, ct);
            if (resp.IsSuccessStatusCode)
            {
                var raw = await resp.Content.ReadAsStringAsync(ct);
                return new SupportCloudReplyResult(true, null, null, ReadReplyDuplicate(raw));
            }
            // The failure body is read only on the non-success path and is classified like the
            // other support calls.
            var failure = await resp.Content.ReadAsStringAsync(ct);
            var (code, msg) = ClassifySupportFailure(resp.StatusCode, failure);
            return new SupportCloudReplyResult(false, code, msg, false);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return new SupportCloudReplyResult(false, "offline", null, false);
        }
    }

    /// <summary>Yanıtın çok biçimli hâli: metin + içeriğe göre seçilen dahili ad + ataç kimliği.</summary>
    static MultipartFormDataContent ReplyMultipart(
        string body, long? credentialId, IReadOnlyList<SupportAttachmentPayload> attachments)
    {
        // Fields are added in this order: body, the optional credentialId, one file part per
        // attachment, then one UUID per attachment. The server can only pair files with UUIDs by
        // their matching position in the two arrays.
        var form = new MultipartFormDataContent();
        AddFormField(form, new StringContent(body), "body");
        AddCredential(form, credentialId);
        // Files are named from 1. Three attachments become ek-1, ek-2 and ek-3, each with the
        // extension the catalog gives for its format.
        for (var index = 0; index < attachments.Count; index++)
            AddFormField(form, ImagePart(attachments[index]), "attachments[]",
                $"ek-{index + 1}.{SupportAttachmentCatalog.Extension(attachments[index].Format)}");
        foreach (var attachment in attachments)
            AddFormField(form, new StringContent(attachment.AttachmentUuid), "attachmentUuids[]");
        return form;
    }

    /// <summary>
    /// Sets the Content-Disposition header on the part by hand. The file name is only written when
    /// one is given, so plain text fields carry just a name.
    /// </summary>
    static void AddFormField(MultipartFormDataContent form, HttpContent content, string name, string? fileName = null)
    {
        content.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
        {
            // Tırnaksız ad çizgili sınır üreten ya da boşluk içeren (dosya adı) sunucu yapılarıyla bozulabilir.
            Name = $"\"{name}\"",
            FileName = fileName is null ? null : $"\"{fileName}\""
        };
        // The form takes the part. Disposing the form later also disposes the parts added here.
        form.Add(content);
    }

    static void AddCredential(MultipartFormDataContent form, long? credentialId)
    {
        // InvariantCulture keeps the id as plain ASCII digits whatever the machine's culture is.
        if (credentialId is { } id)
            AddFormField(form, new StringContent(id.ToString(System.Globalization.CultureInfo.InvariantCulture)), "credentialId");
    }

    /// <summary>
    /// Wraps the raw bytes and sets the media type the catalog maps from the attachment's format.
    /// </summary>
    static ByteArrayContent ImagePart(SupportAttachmentPayload attachment)
    {
        var content = new ByteArrayContent(attachment.Bytes);
        content.Headers.ContentType = new MediaTypeHeaderValue(SupportAttachmentCatalog.MimeType(attachment.Format));
        return content;
    }

    /// <summary>
    /// Uploads one attachment on its own, before the reply that refers to it by UUID. A 2xx
    /// response still fails unless the body parses and reports Ok.
    /// </summary>
    public async Task<SupportCloudUploadResult> UploadSupportAttachmentAsync(
        long ticketId, SupportAttachmentPayload attachment, long? credentialId, CancellationToken ct = default)
    {
        try
        {
            // Declared with using, so the form and every part added to it are disposed when the
            // method ends.
            using var form = new MultipartFormDataContent();
            AddFormField(form, ImagePart(attachment), "file", $"ek.{SupportAttachmentCatalog.Extension(attachment.Format)}");
            AddFormField(form, new StringContent(attachment.AttachmentUuid), "attachmentUuid");
            AddCredential(form, credentialId);

            using var resp = await _http.PostAsync($"api/edge/tickets/{ticketId}/attachments", form, ct);
            var raw = await resp.Content.ReadAsStringAsync(ct);
            if (resp.IsSuccessStatusCode)
            {
                var body = JsonSerializer.Deserialize<SupportUploadBody>(raw, SupportJson);
                return body == null || !body.Ok
                    ? new SupportCloudUploadResult(false, false, null, "cloud_error", null, "Bulut yanıtı okunamadı.")
                    : new SupportCloudUploadResult(true, body.Duplicate, body.Attachment?.Id, null, null, null);
            }

            // The failure result carries the classified code, the server's own code parsed
            // separately from the same body, the Retry-After delay and the numeric status, so the
            // caller can decide whether and when to retry.
            var (code, message) = ClassifySupportFailure(resp.StatusCode, raw);
            return new SupportCloudUploadResult(false, false, null, code, ReadCodeAndMessage(raw).Code, message,
                RetryAfterOf(resp), (int)resp.StatusCode);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return new SupportCloudUploadResult(false, false, null, "offline");
        }
        catch (JsonException)
        {
            return new SupportCloudUploadResult(false, false, null, "cloud_error", null, "Bulut yanıtı okunamadı.");
        }
    }

    /// <summary>
    /// Downloads an attachment, or its thumbnail when thumbnail is true. There is no JsonException
    /// handler because the success body is read as bytes and never parsed.
    /// </summary>
    public async Task<SupportCloudImageResult> GetSupportAttachmentAsync(
        long ticketId, long attachmentId, bool thumbnail, long? credentialId, CancellationToken ct = default)
    {
        try
        {
            var path = $"api/edge/tickets/{ticketId}/attachments/{attachmentId}" + (thumbnail ? "/thumbnail" : string.Empty);
            using var resp = await _http.GetAsync(WithCredential(path, credentialId), ct);
            if (!resp.IsSuccessStatusCode)
            {
                var raw = await resp.Content.ReadAsStringAsync(ct);
                // 410 Gone is checked before the generic classification so that an expired
                // attachment reads as "not_found" with a retention message.
                if (resp.StatusCode == HttpStatusCode.Gone)
                    return new SupportCloudImageResult(false, null, null, "not_found", "Ekin saklama süresi doldu.");
                var (code, message) = ClassifySupportFailure(resp.StatusCode, raw);
                return new SupportCloudImageResult(false, null, null, code, message);
            }

            var bytes = await resp.Content.ReadAsByteArrayAsync(ct);
            // The bytes are checked by their content, not by the response headers. Unrecognized
            // data is reported as a corrupt image.
            var format = SupportAttachmentCatalog.DetectFormat(bytes);
            return format is null
                ? new SupportCloudImageResult(false, null, null, "cloud_error", "Görsel okunamadı, dosya bozuk olabilir.")
                : new SupportCloudImageResult(true, bytes, format, null, null);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return new SupportCloudImageResult(false, null, null, "offline");
        }
    }

    /// <summary>Geri çekilme süresi: tam sayı ya da tarih biçimli başlık — ikisi de aynı sözleşme.</summary>
    static TimeSpan? RetryAfterOf(HttpResponseMessage resp)
    {
        // The seconds form wins. "Retry-After: 120" gives two minutes.
        if (resp.Headers.RetryAfter?.Delta is { } delta) return delta;
        // The date form is measured from now in UTC. A date 30 seconds ahead gives about 30
        // seconds, and a date already past gives a negative span. Without either header, the
        // result is null.
        return resp.Headers.RetryAfter?.Date is { } date ? date - DateTimeOffset.UtcNow : null;
    }

    static bool ReadReplyDuplicate(string raw)
    {
        try
        {
            // An empty body also throws JsonException here, which gives false.
            using var doc = JsonDocument.Parse(raw);
            // Only the JSON literal true counts. "true" as a string, 1, or a missing field all
            // give false.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("duplicate", out var element)
                   && element.ValueKind == JsonValueKind.True;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Finds the first attachment-specific validation error and turns it into a message with a
    /// 1-based number. It returns null when the body has no such error or is not valid JSON.
    /// </summary>
    static string? ReadIndexedAttachmentRefusal(string raw)
    {
        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("errors", out var errors)
                || errors.ValueKind != JsonValueKind.Object)
                return null;

            // Keys are checked in the order they appear in the body, and the first usable one
            // wins.
            foreach (var prop in errors.EnumerateObject())
            {
                var parts = prop.Name.Split('.');
                // Only keys with exactly two parts match. "attachments.2" matches, while
                // "attachments" or "attachments.2.size" are skipped.
                if (parts.Length != 2 || parts[0] != "attachments") continue;
                if (!int.TryParse(parts[1], out var index)) continue;
                // An empty message array is skipped so the next key can still match.
                if (prop.Value.ValueKind != JsonValueKind.Array || prop.Value.GetArrayLength() == 0) continue;
                // Only the first message for an index is used. For "attachments.2": ["too large"],
                // the result is RefusedImage(3, "too large").
                var message = prop.Value[0].GetString();
                if (!string.IsNullOrEmpty(message))
                    return SupportAttachmentCatalog.RefusedImage(index + 1, message);
            }
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the unread count and the notification items. Failure results carry only a code,
    /// because the classified message is thrown away.
    /// </summary>
    public async Task<SupportCloudNotificationsResult> GetSupportNotificationsAsync(
        long? credentialId, CancellationToken ct = default)
    {
        try
        {
            using var resp = await _http.GetAsync(WithCredential("api/edge/support/notifications", credentialId), ct);
            var raw = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                var (code, _) = ClassifySupportFailure(resp.StatusCode, raw);
                return new SupportCloudNotificationsResult(false, 0, Array.Empty<SupportCloudNotification>(), code);
            }
            var body = JsonSerializer.Deserialize<SupportNotificationsBody>(raw, SupportJson);
            return body == null
                ? new SupportCloudNotificationsResult(false, 0, Array.Empty<SupportCloudNotification>(), "cloud_error")
                : new SupportCloudNotificationsResult(true, Math.Max(0, body.UnreadCount), body.Items ?? [], null);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return new SupportCloudNotificationsResult(false, 0, Array.Empty<SupportCloudNotification>(), "offline");
        }
        catch (JsonException)
        {
            return new SupportCloudNotificationsResult(false, 0, Array.Empty<SupportCloudNotification>(), "cloud_error");
        }
    }

    /// <summary>
    /// Marks one ticket's notifications as read. The count the server returns afterwards is passed
    /// back as it is.
    /// </summary>
    public async Task<SupportCloudReadResult> MarkSupportTicketReadAsync(
        long ticketId, long? credentialId, CancellationToken ct = default)
    {
        try
        {
            using var resp = await _http.PostAsJsonAsync("api/edge/support/notifications/read", MarkReadBody(ticketId, credentialId), ct);
            var raw = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                var (code, _) = ClassifySupportFailure(resp.StatusCode, raw);
                return new SupportCloudReadResult(false, null, code);
            }
            var body = JsonSerializer.Deserialize<SupportReadBody>(raw, SupportJson);
            // Success does not depend on the body. A missing or JSON-null body still succeeds,
            // with a null unread count.
            return new SupportCloudReadResult(true, body?.UnreadCount, null);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return new SupportCloudReadResult(false, null, "offline");
        }
        catch (JsonException)
        {
            return new SupportCloudReadResult(false, null, "cloud_error");
        }
    }

    /// <summary>
    /// Submits a rating and optional comment. The success result prefers the values the server
    /// stored and falls back to what was sent when the server leaves them out.
    /// </summary>
    public async Task<SupportCloudRateResult> RateSupportTicketAsync(
        long ticketId, int rating, string? comment, long? credentialId, CancellationToken ct = default)
    {
        try
        {
            using var message = new HttpRequestMessage(HttpMethod.Post, $"api/edge/tickets/{ticketId}/rating");
            message.Content = JsonContent.Create(new { rating, comment, credentialId });
            using var resp = await _http.SendAsync(message, ct);
            var raw = await resp.Content.ReadAsStringAsync(ct);
            if (resp.IsSuccessStatusCode)
            {
                var body = JsonSerializer.Deserialize<SupportRateBody>(raw, SupportJson);
                // A 2xx response whose body is missing or not Ok is still reported as a failure.
                return body == null || !body.Ok
                    ? new SupportCloudRateResult(false, "cloud_error", "Bulut yanıtı okunamadı.", null, null, null)
                    : new SupportCloudRateResult(true, null, null, body.Rating ?? rating, body.RatingComment ?? comment, body.RatedAt);
            }
            var (code, failureMessage) = ClassifyRatingFailure(resp.StatusCode, raw);
            return new SupportCloudRateResult(false, code, failureMessage, null, null, null);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return new SupportCloudRateResult(false, "offline", null, null, null, null);
        }
        catch (JsonException)
        {
            return new SupportCloudRateResult(false, "cloud_error", "Bulut yanıtı okunamadı.", null, null, null);
        }
    }

    /// <summary>
    /// Turns two known refusals into fixed messages. Both the status and the code must match: 409
    /// with "already_rated", or 422 with "not_closed".
    /// </summary>
    static (string Code, string? Message) ClassifyRatingFailure(HttpStatusCode status, string raw)
    {
        var (code, _) = ReadCodeAndMessage(raw);
        if (status == HttpStatusCode.Conflict && code == "already_rated")
            return ("already_rated", "Bu talep zaten puanlandı.");
        if (status == HttpStatusCode.UnprocessableEntity && code == "not_closed")
            return ("not_closed", "Yalnız kapanmış talepler puanlanabilir.");
        // Every other case uses the shared support classification. When that gives no message, a
        // default rating-failure text is used.
        var (fallbackCode, fallbackMessage) = ClassifySupportFailure(status, raw);
        return (fallbackCode, fallbackMessage ?? "Puan gönderilemedi.");
    }
}
