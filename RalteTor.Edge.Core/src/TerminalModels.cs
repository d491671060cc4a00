/*
 * Keeps one cached state row per terminal station and reads it back as flat views joined with the
 * station's newest paired agent. Heartbeats go through the static ApplyHeartbeatAsync, which
 * stages changes on a caller-supplied context without saving. Operator overrides go through
 * ForceStatusAsync, which saves and then re-reads. Both send raw status text through Map, so every
 * spelling lands on the same enum values.
 */
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

public sealed record TerminalStateView(
    long StationId, string? AgentId, string Status, DateTimeOffset LastSeen, long? SessionId,
    string? CustomerName, DateTimeOffset UpdatedAt);

/// <summary>Terminal station state from heartbeats — canlı cache upsert + read view.</summary>
public sealed class TerminalStateService
{
    private readonly EdgeDbContext _db;
    public TerminalStateService(EdgeDbContext db) => _db = db;

    /// <summary>
    /// Heartbeat -> station state upsert. Agent'in raporladığı state raporlanırken (SET) customerName opsiyonel.
    /// </summary>
    public static async Task ApplyHeartbeatAsync(EdgeDbContext db, long stationId, string? rawState, long? sessionId, string? customerName, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        // FindAsync checks tracked entities before querying, so repeated heartbeats in one unit of
        // work reuse the same row; a missing station gets a new row added.
        var st = await db.TerminalStates.FindAsync([stationId], ct);
        if (st is null) { st = new LocalTerminalState { StationId = stationId }; db.TerminalStates.Add(st); }
        st.Status = Map(rawState);
        st.LastSeen = now; st.UpdatedAt = now;
        // A null session id or customer name leaves the stored value untouched, so a heartbeat can
        // set these fields but never clear them.
        if (sessionId.HasValue) st.SessionId = sessionId;
        if (customerName is not null) st.CustomerName = customerName;
    }

    /// <summary>Tüm terminalleri canlı listeler (agent id'leriyle zenginleştirip).</summary>
    public async Task<IReadOnlyList<TerminalStateView>> GetAllAsync(CancellationToken ct)
    {
        // Only stations that already have a state row are listed; a paired station with no
        // heartbeat or override is absent.
        var states = await _db.TerminalStates.ToListAsync(ct);
        var agents = await _db.AgentDevices.ToListAsync(ct);
        // Several devices may share a station; only the newest pairing per station is kept, so the
        // map never throws on duplicate keys.
        var agentMap = agents.GroupBy(a => a.StationId).ToDictionary(g => g.Key, g => g.OrderByDescending(a => a.PairedAt).ThenByDescending(a => a.AgentId).First().AgentId);
        return states.OrderBy(s => s.StationId).Select(s => new TerminalStateView(
            s.StationId, agentMap.GetValueOrDefault(s.StationId), s.Status.ToString(), s.LastSeen,
            s.SessionId, s.CustomerName, s.UpdatedAt)).ToList();
    }

    /// <summary>Tek bir terminalin state'ini getirir.</summary>
    public async Task<TerminalStateView?> GetAsync(long stationId, CancellationToken ct)
    {
        var s = await _db.TerminalStates.FindAsync([stationId], ct);
        if (s is null) return null;
        // Devices are ordered in memory with the same newest-pairing rule as GetAllAsync, so both
        // reads report the same agent.
        var a = (await _db.AgentDevices.Where(x => x.StationId == stationId).ToListAsync(ct))
            .OrderByDescending(x => x.PairedAt).ThenByDescending(x => x.AgentId).FirstOrDefault();
        return new TerminalStateView(s.StationId, a?.AgentId, s.Status.ToString(), s.LastSeen, s.SessionId, s.CustomerName, s.UpdatedAt);
    }

    /// <summary>Operatörün terminal durumunu zorla ayarlaması — sadece kayit.</summary>
    /// <exception cref="KeyNotFoundException">Station pair edilmemis.</exception>
    public async Task<TerminalStateView?> ForceStatusAsync(long stationId, string status, CancellationToken ct)
    {
        if (!await _db.AgentDevices.AnyAsync(a => a.StationId == stationId, ct)) throw new KeyNotFoundException($"station {stationId} is not paired");
        var now = DateTimeOffset.UtcNow;
        var st = await _db.TerminalStates.FindAsync([stationId], ct);
        if (st is null) { st = new LocalTerminalState { StationId = stationId }; _db.TerminalStates.Add(st); }
        // Only Status and UpdatedAt change; LastSeen stays tied to heartbeats, so a row created
        // here keeps its default LastSeen until the agent reports.
        st.Status = Map(status); st.UpdatedAt = now;
        await _db.SaveChangesAsync(ct);
        return await GetAsync(stationId, ct);
    }

    /// <summary>
    /// Input is trimmed and lower-cased first, so " Active " becomes "active" and maps to Open;
    /// null or unrecognised text falls to Unknown instead of throwing.
    /// </summary>
    private static TerminalStatus Map(string? raw) => (raw?.Trim().ToLowerInvariant()) switch
    {
        "idle" or "paired" or "locked" => TerminalStatus.Paired, "login-requested" or "login_requested" => TerminalStatus.LoginRequested,
        "open" or "active" => TerminalStatus.Open, "timed" => TerminalStatus.Timed, "expiring" => TerminalStatus.Expiring,
        "member" => TerminalStatus.Member, "admin" => TerminalStatus.Admin, "free" => TerminalStatus.Free,
        "paused" => TerminalStatus.Paused, "offline" => TerminalStatus.Offline, _ => TerminalStatus.Unknown,
    };
}
