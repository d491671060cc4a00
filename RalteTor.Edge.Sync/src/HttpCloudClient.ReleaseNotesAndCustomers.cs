/*
 * Fetches release notes and creates customers through the shared `_http` client. The release-notes
 * call never throws for network, timeout or parse failures; it returns a result carrying a short
 * reason code. Customer creation throws instead, after the stale-response check and then the
 * status check.
 */
using System.Net.Http.Json;
using System.Text.Json;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Sync;

public sealed partial class HttpCloudClient : ICloudClient
{
    public async Task<ReleaseNotesCloudResult> GetReleaseNotesAsync(CancellationToken ct)
    {
        // The linked source keeps the caller's token working while adding a three-second cap for
        // this call alone.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        linked.CancelAfter(TimeSpan.FromSeconds(3));
        HttpResponseMessage response;
        try
        {
            response = await _http.GetAsync("api/edge/release-notes", linked.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            // Timeouts and caller cancellation are reported as "offline" too.
            return new ReleaseNotesCloudResult(false, Array.Empty<ReleaseNoteDto>(), "offline");
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
                return new ReleaseNotesCloudResult(false, Array.Empty<ReleaseNoteDto>(), $"http_{(int)response.StatusCode}");

            try
            {
                // Reading the body uses the same linked token, so the three-second cap also covers
                // the download.
                var body = await response.Content.ReadAsStringAsync(linked.Token);
                return ReleaseNotesResolver.TryParseCloudReleaseNotes(body, out var notes)
                    ? new ReleaseNotesCloudResult(true, notes, null)
                    : new ReleaseNotesCloudResult(false, Array.Empty<ReleaseNoteDto>(), "invalid_json");
            }
            catch (Exception ex) when (ex is JsonException or HttpRequestException or TaskCanceledException or OperationCanceledException)
            {
                return new ReleaseNotesCloudResult(false, Array.Empty<ReleaseNoteDto>(), "invalid_json");
            }
        }
    }

    public async Task<CustomerDto> CreateCustomerAsync(CustomerProfileDraft draft, CancellationToken ct)
    {
        var (name, phone, email, birthDate, notes) = draft;
        using var response = await _http.PostAsJsonAsync(
            "api/edge/customers",
            new { name, phone, email, birthDate = birthDate is null ? null : birthDate.Value.ToString("O"), notes },
            ct);
        // This runs before the generic status check, so it gets the first chance to throw on a
        // rejected response.
        await ThrowIfStaleAsync(response, ct);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Cloud müşteri oluşturma reddedildi (HTTP {(int)response.StatusCode}).");
        // A JSON null body throws instead of returning null.
        return await response.Content.ReadFromJsonAsync<CustomerDto>(ct)
               ?? throw new InvalidOperationException("Cloud müşteri oluşturma boş yanıt döndürdü.");
    }
}
