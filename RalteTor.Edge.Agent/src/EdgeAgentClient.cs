/*
 * Wraps the Edge agent HTTP endpoints. Pairing posts the station id unsigned and returns the agent
 * id and HMAC secret. Heartbeat and poll put their body in a SignedEnvelope, signed with that
 * secret, a Unix-seconds timestamp and a short random nonce.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using RalteTor.Edge.Agent.Protocol;

namespace RalteTor.Edge.Agent;

public sealed record PairResponse(string AgentId, string HmacSecret, long StationId);
public sealed record AgentCommandDto(long Id, string Kind, string PayloadJson);

public sealed class EdgeAgentClient
{
    /// Web defaults: camelCase output, case-insensitive reading.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;

    public EdgeAgentClient(HttpClient http) => _http = http;

    public async Task<PairResponse> PairAsync(long stationId, CancellationToken ct = default)
    {
        var res = await _http.PostAsJsonAsync("/api/agent/pair", new { stationId }, ct);
        // A non-success status throws here, which the callers' catch blocks handle.
        res.EnsureSuccessStatusCode();
        return (await res.Content.ReadFromJsonAsync<PairResponse>(Json, ct))!;
    }

    public async Task<bool> HeartbeatAsync(string agentId, string secret, long stationId,
                                           string state, CancellationToken ct = default)
    {
        // The body is serialized once to a string, so the signature covers exactly the text
        // carried inside the envelope; LockPid is always sent as 0.
        var body = JsonSerializer.Serialize(new { AgentId = agentId, StationId = stationId, State = state, LockPid = 0 }, Json);
        var env = BuildEnvelope(agentId, secret, body);
        var res = await _http.PostAsJsonAsync("/api/agent/heartbeat", env, ct);
        return res.IsSuccessStatusCode;
    }

    public async Task<IReadOnlyList<AgentCommandDto>> PollAsync(string agentId, string secret,
                                                               CancellationToken ct = default)
    {
        // Poll carries no payload, so the empty string is what gets signed.
        var env = BuildEnvelope(agentId, secret, string.Empty);
        var res = await _http.PostAsJsonAsync("/api/agent/poll", env, ct);
        // A non-success status yields an empty list rather than an exception, so the loop simply
        // sees no commands that tick.
        if (!res.IsSuccessStatusCode) return Array.Empty<AgentCommandDto>();
        return (await res.Content.ReadFromJsonAsync<List<AgentCommandDto>>(Json, ct)) ?? new();
    }

    private static SignedEnvelope BuildEnvelope(string agentId, string secret, string body)
    {
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // A new GUID in N format has no hyphens, so the nonce is eight hex characters.
        var nonce = Guid.NewGuid().ToString("N")[..8];
        var sig = HmacSigner.Sign(secret, ts, nonce, body);
        return new SignedEnvelope(agentId, ts, nonce, body, sig);
    }
}
