using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// Last-known CLOUD-managed (web account) table sessions — the read half of the
/// "web account managed at the edge" gate, mirrored from the cloud's `GET /api/edge/sessions`
/// truth. Replaced wholesale by the 2 s agent poll (empty list == nothing cloud-managed here);
/// while the refresh has never succeeded or the link is down <see cref="Online"/> is false and
/// every consumer must fail safe (treat the table as edge-managed).
/// </summary>
public sealed class RemoteSessionStore
{
    /// <summary>Registry size that triggers cleanup of closed accounts' cloudSessionId→tableId links.</summary>
    private const int KnownTablesCap = 2048;

    /// <summary>
    /// This stays false until the first MarkOk, so consumers fail safe before any refresh has
    /// succeeded.
    /// </summary>
    public bool Online { get; private set; }
    public DateTimeOffset? LastRefreshOkAt { get; private set; }
    public DateTimeOffset? LastAttemptAt { get; private set; }
    public string? LastError { get; private set; }
    public int Count => _byTable.Count;

    public void MarkOk(DateTimeOffset at)
    {
        Online = true;
        LastRefreshOkAt = at;
        LastAttemptAt = at;
        LastError = null;
    }

    /// <summary>
    /// A failure keeps the last session set and LastRefreshOkAt; only Online and the error change.
    /// </summary>
    public void MarkFailed(DateTimeOffset at, string error)
    {
        Online = false;
        LastAttemptAt = at;
        LastError = error;
    }

    public void Set(IReadOnlyList<RemoteSessionDto> sessions)
    {
        // Duplicate table ids keep the first session, so each table maps to exactly one account.
        _byTable = sessions
            .GroupBy(s => s.TableId)
            .ToDictionary(g => g.Key, g => g.First());
        // The registry is cleared in full, not pruned, when it would pass the cap; links for the
        // sessions being set are re-added right after.
        if (_knownTables.Count + sessions.Count > KnownTablesCap)
            _knownTables.Clear();
        foreach (var s in sessions)
            _knownTables[s.CloudSessionId] = s.TableId;
    }

    /// <summary>
    /// Table of a cloud id for the close-result mirror refresh — including by-id resolve results
    /// outside the table list (a released EdgeManaged account) and accounts that vanished from
    /// the list between resolve and close (closed elsewhere mid-flight).
    /// </summary>
    public long? TableOf(long cloudSessionId)
    {
        // The live list is checked first; the registry covers accounts that are no longer listed.
        var current = ByCloudId(cloudSessionId);
        if (current is not null) return current.TableId;
        return _knownTables.TryGetValue(cloudSessionId, out var tableId) ? tableId : null;
    }

    /// <summary>
    /// Drop a known account ONLY after its close succeeded. Removing before that would expose
    /// the empty dashboard while a cloud call can still outlive the cashier's timeout — and since
    /// mirror truncation preserves local-open tables, the real stranded bill could stay off screen.
    /// </summary>
    public void Forget(long cloudSessionId)
    {
        // Rebuilding through Set swaps in a new dictionary instead of mutating the shared one;
        // nothing changes when the id is absent.
        var kept = _byTable.Values.Where(s => s.CloudSessionId != cloudSessionId).ToList();
        if (kept.Count != _byTable.Count) Set(kept);
    }

    public RemoteSessionDto? ForTable(long tableId) =>
        _byTable.TryGetValue(tableId, out var s) ? s : null;

    public RemoteSessionDto? ByCloudId(long cloudSessionId) =>
        _byTable.Values.FirstOrDefault(s => s.CloudSessionId == cloudSessionId);

    /// <summary>
    /// A snapshot array is returned, so callers never enumerate a dictionary that is being
    /// replaced.
    /// </summary>
    public IReadOnlyCollection<RemoteSessionDto> All => _byTable.Values.ToArray();

    // Replaced WHOLESALE by index (one atomic pointer swap): the refresher, the
    // approval poller and the HTTP request pipeline read it without locking, and a mutated
    // shared dictionary (`.Clear()` then refill) would briefly read as "no remote sessions"
    // mid-refresh — letting a write through a table that is actually remote.
    private volatile IReadOnlyDictionary<long, RemoteSessionDto> _byTable =
        new Dictionary<long, RemoteSessionDto>();

    // ConcurrentDictionary is thread-safe; only remote cloud_session_id → table_id mappings (no
    // amounts, customer, or payment details). Survives the poller's wholesale truth replacement
    // and the mirror truncation so a resolved-but-released close result can still refresh the
    // local mirror after its remote session left the open list.
    private readonly ConcurrentDictionary<long, long> _knownTables = new();
}
