using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Agent.Protocol;
using RalteTor.Edge.Data;

namespace RalteTor.Edge.Core;

/// <summary>
/// Ajan Katmanının (PC Ajanı) uç tarafı: bir PC istasyonunda çalışan
/// RalteTor.Edge.Agent'ı uç sunucuya bağlar. İmzalı el sıkışma (paylaşılan sır)
/// doğrulanır; nonce replay'e karşı tek kullanımlıktır; komut kuyruğu (bekleyen
/// kilit/mesaj/kapatma) ajana iletilir. Ajan sınır: yalnız o istasyonun
/// state'i — <see cref="TerminalStateService"/> üzerinden uygulanır.
/// </summary>
public sealed class AgentService
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    private EdgeDbContext _db;
    private INonceStore _nonces;

    public AgentService(EdgeDbContext db, INonceStore nonces)
    {
        _db = db;
        _nonces = nonces;
    }

    /// <summary>Eşleme: ajan benzersiz id + paylaşılan sır alır; istasyonla ilişkilenir.</summary>
    public async Task<PairAgentResult> PairAsync(long stationId, CancellationToken ct)
    {
        // The agent id is 32 hex characters with no dashes; the secret is 32 random bytes, sent to
        // the caller only in this result.
        string agentId = Guid.NewGuid().ToString("N");
        string secret = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        _db.AgentDevices.Add(new AgentDevice
        {
            AgentId = agentId,
            StationId = stationId,
            HmacSecret = secret,
            PairedAt = DateTimeOffset.UtcNow,
            State = "paired"
        });
        await _db.SaveChangesAsync(ct);
        return new PairAgentResult(agentId, secret, stationId);
    }

    /// <summary>Heartbeat: imza+nonce doğrulanır, ajanın yaşam sinyali kaydedilir.</summary>
    public async Task<bool> HeartbeatAsync(SignedEnvelope env, CancellationToken ct)
    {
        var agent = await VerifyAsync(env, ct);
        if (agent == null) return false;
        // LastSeen is set before the body is parsed, so a signed heartbeat with a bad body still
        // records liveness.
        agent.LastSeen = DateTimeOffset.UtcNow;
        // Ajan raporladığı state'i TerminalState'e best-effort uygula — bozuk body
        // heartbeat'i düşürmez.
        try
        {
            var hb = JsonSerializer.Deserialize<HeartbeatMessage>(env.Body, JsonOpts);
            if (hb != null && !string.IsNullOrWhiteSpace(hb.State))
            {
                agent.State = hb.State;
                // TerminalStateService writes through the same context, so the SaveChangesAsync
                // call below persists both changes together.
                await TerminalStateService.ApplyHeartbeatAsync(
                    _db, agent.StationId, hb.State, null, null, ct);
            }
        }
        catch (JsonException) { /* bozuk body — heartbeat imzası geçerli, state yoksayılır */ }
        // Reached even after a JsonException, which keeps LastSeen saved.
        await _db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>Komut poll: ajan imzalı olarak bekleyen komutlarını çeker (tek seferlik).</summary>
    public async Task<IReadOnlyList<AgentCommand>?> PollCommandsAsync(SignedEnvelope env, CancellationToken ct)
    {
        var agent = await VerifyAsync(env, ct);
        if (agent == null) return null;
        var now = DateTimeOffset.UtcNow;
        agent.LastSeen = now;
        // Oldest first by Id, and each command is marked delivered in the same save, so a later
        // poll never returns it again.
        var pending = await _db.AgentCommands.Where(c => c.AgentId == agent.AgentId && c.DeliveredAt == null)
            .OrderBy(c => c.Id).ToListAsync(ct);
        foreach (var c in pending) c.DeliveredAt = now;
        await _db.SaveChangesAsync(ct);
        return pending;
    }

    /// <summary>Admin'den bir istasyona komut kuyruğu. Desteklenen/tehlikesiz türler:
    /// lock · unlock · message · shutdown · restart · logoff. wake ÇIKARILDI: kapalı bir makineyi
    /// ajan uyandıramaz (ajan kapalıyken çalışmıyor) — Wake-on-LAN kontrol düzlemi scope'u.</summary>
    public static readonly IReadOnlyDictionary<string, string> UnsupportedCommandKinds =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["wake"] = "Uzaktan açma (wake) PC ajanı üzerinden desteklenmiyor — kapalı makinede ajan çalışmaz. Konsol uyandırma ucunu kullanın."
        };

    private static readonly IReadOnlySet<string> StationCommandKinds =
        new HashSet<string>(StringComparer.Ordinal) { "lock", "unlock", "message", "shutdown", "restart", "logoff" };

    public async Task<AgentCommand> QueueStationCommandAsync(long stationId, string kind, string? message, CancellationToken ct)
    {
        // Kinds are trimmed and lowercased before lookup, so " Lock " is accepted as lock; a null
        // kind becomes empty and fails the allowed-kinds check.
        var normalizedKind = (kind ?? string.Empty).Trim().ToLowerInvariant();
        // The unsupported kinds are checked before the allowed list, so wake gets its specific
        // explanation instead of the generic list.
        if (UnsupportedCommandKinds.TryGetValue(normalizedKind, out var reason))
        {
            throw new InvalidOperationException(reason);
        }
        if (!StationCommandKinds.Contains(normalizedKind))
        {
            throw new InvalidOperationException(
                "Komut türü şunlardan biri olmalıdır: " + string.Join(", ", StationCommandKinds.Order(StringComparer.Ordinal)) + ".");
        }
        // The length limit applies to the raw message, before trimming.
        if (message?.Length > 500)
        {
            throw new InvalidOperationException("Mesaj en fazla 500 karakter olabilir.");
        }
        var cleanMessage = string.IsNullOrWhiteSpace(message) ? null : message.Trim();
        if (normalizedKind == "message" && cleanMessage == null)
        {
            throw new InvalidOperationException("Message komutu için mesaj gereklidir.");
        }

        // When a station has several paired agents, the newest pairing wins, with AgentId as a
        // tiebreak when PairedAt values are equal.
        var agent = (await _db.AgentDevices.Where(device => device.StationId == stationId).ToListAsync(ct))
            .OrderByDescending(device => device.PairedAt)
            .ThenByDescending(device => device.AgentId)
            .FirstOrDefault()
            ?? throw new KeyNotFoundException($"paired station {stationId} not found");
        var command = new AgentCommand
        {
            AgentId = agent.AgentId,
            Kind = normalizedKind,
            PayloadJson = normalizedKind == "message"
                ? JsonSerializer.Serialize(new { text = cleanMessage })
                : "{}",
            CreatedAt = DateTimeOffset.UtcNow,
        };
        _db.AgentCommands.Add(command);
        await _db.SaveChangesAsync(ct);
        return command;
    }
    private async Task<AgentDevice?> VerifyAsync(SignedEnvelope env, CancellationToken ct)
    {
        // A lookup by primary key; an unknown agent fails the same way as a bad signature.
        var agent = await _db.AgentDevices.FindAsync(new object[] { env.AgentId }, ct);
        if (agent == null) return null;
        var now = DateTimeOffset.UtcNow;
        if (!HmacSigner.Verify(agent.HmacSecret, env.UnixSeconds, env.Nonce, env.Body, env.Signature, now)) return null;
        // The nonce is namespaced by agent id, so two agents reusing one nonce value do not
        // collide. It is registered only after the signature verifies.
        return _nonces.TryRegister(env.AgentId + ":" + env.Nonce, now) ? agent : null;
    }

    /// <summary>Bir istasyon için (varsa) kuyruğa komut ekler — kuyruk-komutlarının
    /// süreç-içi tetikleyicileri (ör. ek süre) için. İstasyonun ajanı yoksa sessiz geçer.</summary>
    public static async Task EnqueueForStationAsync(EdgeDbContext db, long stationId, string kind, object payload, CancellationToken ct)
    {
        // The newest pairing wins, as in QueueStationCommandAsync.
        // It does not save; the caller's SaveChangesAsync persists the command.
        var agent = (await db.AgentDevices.Where(a => a.StationId == stationId).ToListAsync(ct))
            .OrderByDescending(a => a.PairedAt).ThenByDescending(a => a.AgentId).FirstOrDefault();
        if (agent != null)
        {
            db.AgentCommands.Add(new AgentCommand
            {
                AgentId = agent.AgentId,
                Kind = kind,
                PayloadJson = JsonSerializer.Serialize(payload),
                CreatedAt = DateTimeOffset.UtcNow
            });
        }
    }
}
