/*
 * Wraps an injected HttpClient as the edge side of the cloud's api/edge endpoints, with one method
 * per endpoint that builds the request, sends it, and turns the HTTP status and JSON body into a
 * result record. The only state is that client, so relative paths resolve against its BaseAddress
 * and reuse whatever default headers it carries. PairAsync, PullConfigAsync, PushEventsAsync and
 * PullCommandsAsync let transport errors and failing statuses escape as exceptions. Most other
 * methods catch HttpRequestException and TaskCanceledException and return a failed result carrying
 * a short reason such as offline, forbidden, rate_limited or http_500.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Sync;

/// <summary>
/// Bulut <c>/api/edge/*</c> uçlarının edge tarafı istemcisi.
/// </summary>
public sealed partial class HttpCloudClient : ICloudClient
{
    /// <summary>
    /// Injected client shared by every call; PairWithAccountAsync falls back to its BaseAddress
    /// when no base URL is given.
    /// </summary>
    private readonly HttpClient _http;

    public HttpCloudClient(HttpClient http)
    {
        _http = http;
    }

    /// <summary>
    /// Unlike the account pairing below, a transport failure or any non-2xx status reaches the
    /// caller as an exception rather than as a result.
    /// </summary>
    public async Task<PairResult> PairAsync(PairRequest request, CancellationToken ct = default)
    {
        HttpResponseMessage resp = await _http.PostAsJsonAsync("api/edge/pair", request, ct);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<PairResult>(cancellationToken: ct);
    }

    /// <summary>
    /// Hesap-tabanlı eşleştirme: operatörün admin e-posta+şifresi buluta gider,
    /// <c>X-Edge-Token</c> ve kimlik alanları dolu gelir. Ağ hatası fırlamaz, "offline" döner.
    /// </summary>
    public async Task<AccountPairResult> PairWithAccountAsync(
        string? baseUrl,
        string email,
        string password,
        string deviceName,
        CancellationToken ct = default)
    {
        // An explicit base URL overrides BaseAddress, with trailing slashes trimmed so that
        // exactly one slash precedes api/edge. With a blank baseUrl, relative Uri resolution
        // applies: a BaseAddress path without a trailing slash loses its last segment.
        var reqUri = string.IsNullOrWhiteSpace(baseUrl)
            ? new Uri(_http.BaseAddress!, "api/edge/pair-with-account")
            : new Uri(baseUrl!.TrimEnd('/') + "/api/edge/pair-with-account");
        // Serialized by PostAsJsonAsync with web defaults, so the keys go out camelCased as email,
        // password and deviceName.
        var payload = new
        {
            email,
            password,
            deviceName,
        };

        HttpResponseMessage resp;
        // Only transport errors and timeouts are caught. TaskCanceledException also covers
        // cancellation of ct, so a cancelled caller gets the offline result instead of an
        // exception.
        try
        {
            resp = await _http.PostAsJsonAsync(reqUri, payload, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Bulut erişilemez — "offline" döner, fırlatmaz.
            return new AccountPairResult(false, 0, "offline", null, 0, null, 0, null, 0);
        }

        // Kept so callers can tell a cloud rejection (non-zero code) from an unreachable cloud
        // (code 0 in the offline result).
        int statusCode = (int)resp.StatusCode;
        if (!resp.IsSuccessStatusCode)
        {
            // Bulutun hata zarfı geçerliyse mesajı kullan; okunmazsa HTTP kodu yeterli.
            string? msg = null;
            // A non-JSON error body, such as an HTML proxy page, makes ReadFromJsonAsync throw.
            // The bare catch swallows that, and the message falls back to the status code.
            try
            {
                var err = await resp.Content.ReadFromJsonAsync<AccountPairError>(cancellationToken: ct);
                msg = err?.Message;
            }
            catch
            {
                // Gövde okunamadı — HTTP koduyla devam.
            }

            // For example, a 401 with an unreadable body yields the message "HTTP 401".
            return new AccountPairResult(false, statusCode, msg ?? $"HTTP {statusCode}", null, 0, null, 0, null, 0);
        }

        // Deserialization errors on a 2xx body are not caught here and propagate to the caller.
        AccountPairBody? body = await resp.Content.ReadFromJsonAsync<AccountPairBody>(cancellationToken: ct);
        // A 2xx status without a usable token still counts as failure; the real status code is
        // kept alongside "empty response".
        if (body == null || string.IsNullOrWhiteSpace(body.EdgeToken))
        {
            return new AccountPairResult(false, statusCode, "empty response", null, 0, null, 0, null, 0);
        }

        // Arguments are positional, so their order must match AccountPairResult's constructor.
        return new AccountPairResult(
            true,
            statusCode,
            null,
            body.EdgeToken,
            body.TenantId,
            body.TenantName,
            body.DeviceId,
            body.DeviceName,
            body.BranchId);
    }

    /// <summary>
    /// Panel ekranı için bilet alır. 401/403=forbidden, 429=rate_limited, ağ hatası=offline.
    /// </summary>
    public async Task<PanelTicketResult> RequestPanelTicketAsync(long userId, CancellationToken ct = default)
    {
        HttpResponseMessage resp;
        try
        {
            // The anonymous body serializes as {"userId": n}.
            resp = await _http.PostAsJsonAsync("api/edge/panel-ticket", new { userId }, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new PanelTicketResult(false, null, "offline");
        }

        // Example: 401 or 403 maps to forbidden, 429 to rate_limited, and 500 to http_500.
        int statusCode = (int)resp.StatusCode;
        if (!resp.IsSuccessStatusCode)
        {
            // 401/403 → forbidden; 429 → rate_limited.
            string reason = resp.StatusCode is System.Net.HttpStatusCode.Unauthorized
                or System.Net.HttpStatusCode.Forbidden
                    ? "forbidden"
                    : resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests
                        ? "rate_limited"
                        : $"http_{statusCode}";
            return new PanelTicketResult(false, null, reason);
        }

        // Body parse errors propagate. A null body or a blank ticket yields the reason "empty".
        PanelTicketBody? body = await resp.Content.ReadFromJsonAsync<PanelTicketBody>(cancellationToken: ct);
        return string.IsNullOrWhiteSpace(body?.Ticket)
            ? new PanelTicketResult(false, null, "empty")
            : new PanelTicketResult(true, body.Ticket, null);
    }

    /// <summary>Yapılandırmayı çeker; 304'te değişiklik yok olarak döner.</summary>
    public async Task<ConfigPullResult> PullConfigAsync(string? sinceETag, CancellationToken ct = default)
    {
        // A null ETag means an unconditional pull. Otherwise the ETag is escaped for the query
        // string, so a space becomes %20.
        string url = sinceETag == null
            ? "api/edge/config"
            : "api/edge/config?etag=" + Uri.EscapeDataString(sinceETag);
        HttpResponseMessage resp = await _http.GetAsync(url, ct);
        // Checked before EnsureSuccessStatusCode because 304 is not a success status and would
        // otherwise throw.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotModified)
        {
            return new ConfigPullResult(true, null);
        }

        resp.EnsureSuccessStatusCode();
        ConfigSnapshotDto? snapshot = await resp.Content.ReadFromJsonAsync<ConfigSnapshotDto>(cancellationToken: ct);
        // The false flag means the configuration changed; the snapshot can still be null if the
        // body is JSON null.
        return new ConfigPullResult(false, snapshot);
    }

    public async Task<IReadOnlyList<EventIngestResult>> PushEventsAsync(
        IReadOnlyList<EdgeEventDto> events,
        CancellationToken ct = default)
    {
        HttpResponseMessage resp = await _http.PostAsJsonAsync("api/edge/events", events, ct);
        // Runs before the generic status check, so whatever ThrowIfStaleAsync handles takes
        // precedence over the rejection exception below.
        await ThrowIfStaleAsync(resp, ct);
        if (!resp.IsSuccessStatusCode)
        {
            // The raw body goes into the exception text next to the numeric and named status, for
            // example "(400 BadRequest)". The StatusCode property is set so callers can branch on
            // it.
            string body = await resp.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException(
                $"Bulut olay gönderimini reddetti ({(int)resp.StatusCode} {resp.StatusCode}): {body}",
                null,
                resp.StatusCode);
        }
        var results = await resp.Content.ReadFromJsonAsync<List<EventIngestResult>>(cancellationToken: ct);
        // A JSON null body becomes an empty list; otherwise the results are returned in the order
        // the cloud sent them.
        return results ?? new List<EventIngestResult>();
    }

    public async Task<IReadOnlyList<EdgeCommandDto>> PullCommandsAsync(long cursor, CancellationToken ct = default)
    {
        // The cursor travels as a query parameter, and any non-2xx status throws.
        HttpResponseMessage resp = await _http.GetAsync($"api/edge/commands?cursor={cursor}", ct);
        resp.EnsureSuccessStatusCode();
        var commands = await resp.Content.ReadFromJsonAsync<List<EdgeCommandDto>>(cancellationToken: ct);
        return commands ?? new List<EdgeCommandDto>();
    }

    public async Task<HeartbeatResult> HeartbeatAsync(EdgeHeartbeatDto heartbeat, CancellationToken ct = default)
    {
        HttpResponseMessage resp;
        try
        {
            // The outbox counts are sent twice, under their own names and as PendingOutboxCount
            // and SkippedOutboxCount.
            resp = await _http.PostAsJsonAsync("api/edge/heartbeat", new
            {
                heartbeat.EdgeVersion,
                heartbeat.PendingOutbox,
                heartbeat.SkippedOutbox,
                heartbeat.RecentErrors,
                heartbeat.DiskFreeMb,
                heartbeat.LocalTime,
                heartbeat.Consoles,
                heartbeat.ConsolesTruncated,
                PendingOutboxCount = heartbeat.PendingOutbox,
                SkippedOutboxCount = heartbeat.SkippedOutbox,
                heartbeat.SkippedOutboxDetails,
                heartbeat.LoyaltyPolicyVersionAck,
            }, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // With no response there is no Date to report. A non-2xx response below still hands
            // back its Date header alongside the false flag.
            return new HeartbeatResult(false, null);
        }

        // Bulutun Date response header'ı → saat-kayması referansı.
        return new HeartbeatResult(resp.IsSuccessStatusCode, resp.Headers.Date);
    }

    /// <summary>
    /// Returns the post task directly: the response status is never inspected, and transport errors
    /// surface when the task is awaited.
    /// </summary>
    public Task UnpairAsync(CancellationToken ct = default) =>
        _http.PostAsJsonAsync("api/edge/unpair", new object(), ct);

    public async Task<DataResetPendingResult> GetPendingDataResetAsync(CancellationToken ct = default)
    {
        HttpResponseMessage resp;
        try
        {
            resp = await _http.GetAsync("api/edge/data-reset/pending", ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Every failure path sets the first flag false, zeroes the generations, and puts the
            // cause in the last field.
            return new DataResetPendingResult(false, false, null, null, null, 0, 0, "offline");
        }

        if (!resp.IsSuccessStatusCode)
        {
            return new DataResetPendingResult(false, false, null, null, null, 0, 0,
                $"http_{(int)resp.StatusCode}");
        }

        // ReadJsonAsync's null result is reported as "empty" rather than thrown.
        DataResetPendingBody? body = await ReadJsonAsync<DataResetPendingBody>(resp, ct);
        // Arguments are positional and must follow DataResetPendingResult's constructor order.
        return body == null
            ? new DataResetPendingResult(false, false, null, null, null, 0, 0, "empty")
            : new DataResetPendingResult(true, body.Pending, body.ResetId, body.Generation,
                body.ResetCustomerWallets, body.CurrentGeneration, body.DeviceGeneration, null);
    }

    /// <summary>
    /// Reset'i başlat — admin EMAIL+ŞİFRE operatörden alınır.
    /// 200 → <c>ResetId</c>; 401/403 → forbidden; 422 → blokajlar;
    /// ağ hatası → Reason "offline".
    /// </summary>
    public async Task<DataResetStartResult> StartDataResetAsync(
        string email,
        string password,
        bool resetCustomerWallets,
        string idempotencyKey,
        CancellationToken ct = default)
    {
        HttpResponseMessage resp;
        try
        {
            // The idempotency key travels in the JSON body, not as a header as in
            // MutateTariffAsync.
            resp = await _http.PostAsJsonAsync("api/edge/data-reset", new
            {
                email,
                password,
                resetCustomerWallets,
                idempotencyKey,
            }, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new DataResetStartResult(false, null, null, false, 0, "offline",
                "Buluta ulaşılamadı — sıfırlama başlatılamadı.", null);
        }

        int statusCode = (int)resp.StatusCode;
        // Read before the status check so that failed responses can still supply Message and
        // Blockers to the result.
        DataResetStartBody? body = await ReadJsonAsync<DataResetStartBody>(resp, ct);
        // All four conditions must hold. Example: a 200 whose body has Success false falls through
        // and gets the reason http_200.
        if (resp.IsSuccessStatusCode && body != null && body.Success && body.ResetId != null)
        {
            return new DataResetStartResult(true, body.ResetId, body.Generation,
                body.AlreadyRunning, statusCode, null, null, null);
        }

        // Example: 403 gives forbidden, 422 gives blocked, and 500 gives http_500.
        string reason = resp.StatusCode is System.Net.HttpStatusCode.Unauthorized
            or System.Net.HttpStatusCode.Forbidden
                ? "forbidden"
                : resp.StatusCode == System.Net.HttpStatusCode.UnprocessableEntity
                    ? "blocked"
                    : $"http_{statusCode}";

        return new DataResetStartResult(false, null, null, false, statusCode, reason,
            body?.Message, body?.Blockers);
    }

    public async Task<bool> AckDataResetAsync(
        string resetId,
        string state,
        string? resultCode,
        string? resultMessage,
        IReadOnlyDictionary<string, int> deletedCounts,
        CancellationToken ct = default)
    {
        // Any transport error, timeout or non-2xx status yields false.
        try
        {
            HttpResponseMessage resp = await _http.PostAsJsonAsync("api/edge/data-reset/ack", new
            {
                resetId,
                state,
                resultCode,
                resultMessage,
                deletedCounts,
            }, ct);
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    /// <summary>Dar isim/telefon kaydı.</summary>
    public Task<CustomerDto?> CreateCustomerAsync(string name, string phone, CancellationToken ct = default)
        => CreateCustomerAsync(new CustomerProfileDraft(name, phone, null, null, null), ct);

    /// <summary>
    /// Müşteri kodunu buluttan çözer; 3 sn zaman aşımı. Ağ hatası "offline",
    /// 404 "not_found", 409 "ambiguous", 429 "rate_limited" olarak döner.
    /// </summary>
    public async Task<CustomerResolveResult> ResolveCustomerAsync(string code, CancellationToken ct = default)
    {
        // The linked source cancels on whichever comes first, the caller's ct or three seconds.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(3));

        HttpResponseMessage resp;
        try
        {
            resp = await _http.PostAsJsonAsync("api/edge/customers/resolve", new { code }, timeoutCts.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            // The three-second timeout surfaces as a cancellation exception and is reported as
            // offline, the same as cancellation by the caller.
            return new CustomerResolveResult(false, null, 0, "offline");
        }

        int statusCode = (int)resp.StatusCode;
        if (resp.IsSuccessStatusCode)
        {
            try
            {
                // Reuses the timeout token, so the three-second budget covers both sending the
                // request and reading the body.
                CustomerResolveEnvelope? envelope = await resp.Content.ReadFromJsonAsync<CustomerResolveEnvelope>(
                    cancellationToken: timeoutCts.Token);
                return envelope?.Customer == null
                    ? new CustomerResolveResult(false, null, statusCode, "empty")
                    : new CustomerResolveResult(true, envelope.Customer, statusCode, null);
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or HttpRequestException
                                           or TaskCanceledException or OperationCanceledException)
            {
                // A malformed body or a timeout while reading gives invalid_json, with the real
                // success status kept.
                return new CustomerResolveResult(false, null, statusCode, "invalid_json");
            }
        }

        // Any other status maps to http_{code}; for example, 503 becomes http_503.
        return resp.StatusCode switch
        {
            System.Net.HttpStatusCode.NotFound => new CustomerResolveResult(false, null, 404, "not_found"),
            System.Net.HttpStatusCode.Conflict => new CustomerResolveResult(false, null, 409, "ambiguous"),
            System.Net.HttpStatusCode.TooManyRequests => new CustomerResolveResult(false, null, 429, "rate_limited"),
            _ => new CustomerResolveResult(false, null, statusCode, $"http_{statusCode}"),
        };
    }

    /// <summary>
    /// Tarife değişikliğini buluta gönderir; HTTP sonucunu yeniden-deneme/ret/çakışma kararına çevirir.
    /// </summary>
    public async Task<TariffMutationResult> MutateTariffAsync(
        TariffMutationRequestDto request,
        CancellationToken ct = default)
    {
        HttpResponseMessage resp;
        string responseBody;
        try
        {
            // Built inside the try so that a PayloadJson parse failure is caught below as
            // invalid_payload before anything is sent.
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, "api/edge/tariffs/mutations");
            // The key is "tariff:" followed by OperationId; TryAddWithoutValidation skips header
            // format checks.
            httpRequest.Headers.TryAddWithoutValidation("Idempotency-Key", "tariff:" + request.OperationId);
            using System.Text.Json.JsonDocument payload = System.Text.Json.JsonDocument.Parse(request.PayloadJson);
            // Clone detaches the element from payload, which the using disposes at the end of the
            // try block. The payload is embedded as JSON, not as a string.
            httpRequest.Content = JsonContent.Create(new
            {
                request.OperationId,
                request.OperationType,
                request.PublicId,
                request.RemoteTariffId,
                request.BaseRevision,
                Payload = payload.RootElement.Clone(),
            });
            resp = await _http.SendAsync(httpRequest, ct);
            // Read once as a string so the same text can be returned to callers and parsed by
            // ReadError and ReadFence.
            responseBody = await resp.Content.ReadAsStringAsync(ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Status 0 marks that no response was received; the exception message is kept for
            // diagnostics.
            return new TariffMutationResult(TariffMutationOutcome.Retryable, 0, "offline", ex.Message, null, null);
        }
        catch (System.Text.Json.JsonException ex)
        {
            // Raised when PayloadJson is not valid JSON. Nothing has been sent, so retrying the
            // same payload cannot help.
            return new TariffMutationResult(TariffMutationOutcome.Rejected, 0, "invalid_payload", ex.Message, null, null);
        }

        int statusCode = (int)resp.StatusCode;
        if (resp.IsSuccessStatusCode)
        {
            // The raw response body is passed through for the caller to interpret.
            return new TariffMutationResult(TariffMutationOutcome.Accepted, statusCode, null, null, null, responseBody);
        }

        (string? errorCode, string? errorMessage, int? currentRevision) = ReadError(responseBody);

        // Checked before the other 409 cases: any 409 for which ReadFence returns non-null becomes
        // Retryable stale_generation, never a duplicate or revision conflict.
        if (resp.StatusCode == System.Net.HttpStatusCode.Conflict && ReadFence(responseBody) != null)
        {
            return new TariffMutationResult(TariffMutationOutcome.Retryable, statusCode, "stale_generation",
                errorMessage, null, responseBody);
        }

        if (resp.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            // The error code is compared case-insensitively, so DUPLICATE_PUBLIC_ID also matches.
            if (string.Equals(errorCode, "duplicate_public_id", StringComparison.OrdinalIgnoreCase))
            {
                return new TariffMutationResult(TariffMutationOutcome.DuplicatePublicId, statusCode, errorCode,
                    errorMessage, null, responseBody);
            }

            // A current revision in the error body marks a revision conflict. A 409 with neither
            // marker is Rejected under its error code, or idempotency_mismatch if it has none.
            if (currentRevision.HasValue)
            {
                return new TariffMutationResult(TariffMutationOutcome.RevisionConflict, statusCode, "revision_conflict",
                    errorMessage, null, responseBody);
            }

            return new TariffMutationResult(TariffMutationOutcome.Rejected, statusCode,
                errorCode ?? "idempotency_mismatch", errorMessage, null, responseBody);
        }

        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            return new TariffMutationResult(TariffMutationOutcome.Unauthorized, statusCode,
                errorCode ?? "unauthorized", errorMessage, null, responseBody);
        }

        // The delay from RetryAfter(resp) goes into the result so the retry can wait for it.
        if (resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
        {
            return new TariffMutationResult(TariffMutationOutcome.Retryable, statusCode,
                errorCode ?? "rate_limited", errorMessage, RetryAfter(resp), responseBody);
        }

        // These statuses are permanent rejections: 403, 404, 410 and 422.
        if (resp.StatusCode is System.Net.HttpStatusCode.Forbidden
            or System.Net.HttpStatusCode.NotFound
            or System.Net.HttpStatusCode.Gone
            or System.Net.HttpStatusCode.UnprocessableEntity)
        {
            return new TariffMutationResult(TariffMutationOutcome.Rejected, statusCode,
                errorCode ?? $"http_{statusCode}", errorMessage, null, responseBody);
        }

        // 5xx ve 408 geçicidir; diğerleri kalıcı ret.
        bool retryable = statusCode >= 500 || statusCode == 408;
        // Example: 503 gives Retryable http_503 with RetryAfter, 408 is also retryable, and 400
        // gives Rejected http_400 with no retry delay.
        return new TariffMutationResult(
            retryable ? TariffMutationOutcome.Retryable : TariffMutationOutcome.Rejected,
            statusCode,
            errorCode ?? $"http_{statusCode}",
            errorMessage,
            retryable ? RetryAfter(resp) : null,
            responseBody);
    }
}
