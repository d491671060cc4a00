/*
 * Finds consoles on the local network by sending each adapter's probe datagram over a UDP channel,
 * either as a broadcast or as a unicast to one address, and then parsing the replies with that
 * same adapter. The resulting observations are merged per host id and upserted into the Consoles
 * table through one shared persist path on the injected context. ListAsync never touches the
 * network: it projects the stored rows and hides power state and running app on rows older than
 * the freshness window. Each public method first reads the settings and, when discovery is
 * disabled, returns Skipped, Unknown or an empty list without sending or writing anything.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core.Consoles;

/// <summary>Keşfedilmiş bir konsolun, adapter'ın bakışı üstüne katmanlanmış yerel kayıt görünümü.</summary>
public sealed record ConsoleView(
    long Id,
    string LocalUuid,
    string HostId,
    ConsoleFamily Family,
    string LastAddress,
    ConsolePowerState PowerState,
    bool IsStale,
    string? HostName,
    string? HostType,
    string? SystemVersion,
    string? RunningAppName,
    string? RunningAppTitleId,
    DateTimeOffset FirstSeenAt,
    DateTimeOffset LastSeenAt,
    bool Paired,
    bool AutomationEnabled,
    bool WakeOnSessionStart,
    long? TableId);

/// <summary>Yerel ağdaki konsolları bulur ve durumlarını (açık/kapalı/kilitli, çalışan uygulama) okur. Gözlemler doğrudan yerel DB'ye yazılır.</summary>
public sealed class ConsoleDiscoveryService : IConsolePowerObserver
{
    /// <summary>
    /// Shared by every entry point: PersistAsync adds and mutates tracked rows on it and commits
    /// them with one save, while ListAsync reads untracked.
    /// </summary>
    private readonly EdgeDbContext _db;
    private readonly IUdpDatagramChannel _channel;
    /// <summary>
    /// Each adapter supplies the probe bytes, port, family and reply parser; enumeration order sets
    /// probe order and which adapter ObserveAsync picks for a family.
    /// </summary>
    private readonly IEnumerable<IConsoleAdapter> _adapters;
    private readonly ConsoleSettingsProvider _settings;
    private readonly TimeProvider _clock;
    private readonly ILogger<ConsoleDiscoveryService> _logger;

    public ConsoleDiscoveryService(EdgeDbContext db, IUdpDatagramChannel channel, IEnumerable<IConsoleAdapter> adapters,
        ConsoleSettingsProvider settings, TimeProvider clock, ILogger<ConsoleDiscoveryService> logger)
    {
        _db = db;
        _channel = channel;
        _adapters = adapters;
        _settings = settings;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>Bir keşif turu koş: her adapter için subnet broadcast, dönen yanıtları ayrıştır, tekilleştir ve yerel kayda yaz.</summary>
    public async Task<ConsoleDiscoveryRound> RunRoundAsync(CancellationToken ct = default)
    {
        var options = await _settings.CurrentAsync(ct);
        if (!options.Enabled)
        {
            return ConsoleDiscoveryRound.Skipped;
        }

        var observations = new List<ConsoleProbeResult>();
        var failures = new List<string>();
        // Counts raw replies, including ones no adapter could parse, so RepliesReceived can exceed
        // Upserted.
        var replies = 0;
        foreach (var adapter in _adapters)
        {
            // Adapters are probed one after another, each broadcast awaited before the next, so
            // cancellation is honoured between them.
            ct.ThrowIfCancellationRequested();
            var outcome = await _channel.BroadcastAsync(adapter.BuildProbeRequest(), adapter.ProbePort,
                options.ProbeTimeout, ct);
            replies += outcome.Replies.Count;
            // Channel failures are collected rather than thrown, so one adapter's failed send does
            // not stop the others from being probed.
            failures.AddRange(outcome.Failures);

            foreach (var reply in outcome.Replies)
            {
                // Null means the reply was not a recognisable answer for this adapter; it is
                // dropped but was already counted in replies.
                var parsed = adapter.ParseResponse(reply.Payload, reply.Source);
                if (parsed != null)
                {
                    observations.Add(parsed);
                }
            }
        }

        // Merging before persisting keeps one host that answered several probes from being written
        // twice; Upserted is the merged count.
        var deduped = Deduplicate(observations);
        var added = await PersistAsync(deduped, ct);
        // On a save conflict PersistAsync returns 0, so NewlyAdded is 0 while Upserted still
        // reports the merged observations.
        return new ConsoleDiscoveryRound(RepliesReceived: replies, Upserted: deduped.Count, NewlyAdded: added, Failures: failures);
    }

    /// <summary>Belirli bir IP'ye keşif denemesi: broadcast yerine her adapter için o adrese unicast yapar ve sonuçları yerel kayda yazar.</summary>
    public async Task<ConsoleDiscoveryRound> ProbeAddressAsync(IPAddress address, CancellationToken ct = default)
    {
        var options = await _settings.CurrentAsync(ct);
        if (!options.Enabled)
        {
            return ConsoleDiscoveryRound.Skipped;
        }

        var observations = new List<ConsoleProbeResult>();
        var failures = new List<string>();
        var replies = 0;
        foreach (var adapter in _adapters)
        {
            ct.ThrowIfCancellationRequested();
            // Same flow as RunRoundAsync, but every adapter's probe goes only to the given
            // address.
            var outcome = await _channel.UnicastAsync(address, adapter.BuildProbeRequest(), adapter.ProbePort,
                options.ProbeTimeout, ct);
            replies += outcome.Replies.Count;
            failures.AddRange(outcome.Failures);

            foreach (var reply in outcome.Replies)
            {
                var parsed = adapter.ParseResponse(reply.Payload, reply.Source);
                if (parsed != null)
                {
                    observations.Add(parsed);
                }
            }
        }

        var deduped = Deduplicate(observations);
        var added = await PersistAsync(deduped, ct);
        return new ConsoleDiscoveryRound(RepliesReceived: replies, Upserted: deduped.Count, NewlyAdded: added, Failures: failures);
    }

    /// <summary>Belirli bir adresteki konsolun güç durumunu doğrudan unicast ile sorar; gözlemi yerel kayda işler ve gözlenen güç durumunu döndürür. Yanıt yoksa Unknown döner.</summary>
    public async Task<ConsolePowerState> ObserveAsync(ConsoleFamily family, string address, CancellationToken ct = default)
    {
        var options = await _settings.CurrentAsync(ct);
        if (!options.Enabled)
        {
            return ConsolePowerState.Unknown;
        }
        if (!IPAddress.TryParse(address, out var ip))
        {
            return ConsolePowerState.Unknown;
        }
        // Only the first adapter registered for the family is used; with none, nothing is sent.
        var adapter = _adapters.FirstOrDefault(a => a.Family == family);
        if (adapter == null)
        {
            return ConsolePowerState.Unknown;
        }

        var outcome = await _channel.UnicastAsync(ip, adapter.BuildProbeRequest(), adapter.ProbePort, options.ProbeTimeout, ct);
        // Replies are parsed lazily until one succeeds; unlike the rounds, no merging is done, so
        // a later, more informative reply is ignored.
        var observation = outcome.Replies.Select(reply => adapter.ParseResponse(reply.Payload, reply.Source)).FirstOrDefault(parsed => parsed != null);
        if (observation == null)
        {
            return ConsolePowerState.Unknown;
        }

        // The added count is discarded, and the observed state is returned even when the save
        // conflicts.
        await PersistAsync([observation], ct);
        return observation.PowerState;
    }

    /// <summary>Ağ taraması yapmadan mevcut yerel kayıtları döndürür; tazelik eşiğini aşan kayıtların güç durumu ve çalışan uygulaması gizlenir.</summary>
    public async Task<IReadOnlyList<ConsoleView>> ListAsync(CancellationToken ct = default)
    {
        var options = await _settings.CurrentAsync(ct);
        if (!options.Enabled)
        {
            return Array.Empty<ConsoleView>();
        }

        var now = _clock.GetUtcNow();
        // All rows are loaded untracked and sorted in memory by family, then by host name or
        // HostId when the name is null, ignoring case.
        var rows = await _db.Consoles.AsNoTracking().ToListAsync(ct);
        return rows
            .Select(row => ToView(row, now, options))
            .OrderBy(view => view.Family)
            .ThenBy(view => view.HostName ?? view.HostId, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static ConsoleView ToView(LocalConsoleDevice row, DateTimeOffset now, ConsoleDiscoveryOptions options)
    {
        // Strictly greater than: with a five-minute window, a row seen exactly five minutes ago is
        // fresh, one seen six minutes ago is stale and shows Unknown with null app fields.
        var stale = now - row.LastSeenAt > options.FreshnessWindow;
        return new ConsoleView(
            row.Id,
            row.LocalUuid,
            row.HostId,
            row.Family,
            row.LastAddress,
            PowerState: stale ? ConsolePowerState.Unknown : row.PowerState,
            IsStale: stale,
            row.HostName,
            row.HostType,
            row.SystemVersion,
            RunningAppName: stale ? null : row.RunningAppName,
            RunningAppTitleId: stale ? null : row.RunningAppTitleId,
            row.FirstSeenAt,
            row.LastSeenAt,
            Paired: ConsoleCredentialService.HasCredential(row),
            row.AutomationEnabled,
            row.WakeOnSessionStart,
            row.TableId);
    }

    /// <summary>
    /// Host ids are grouped ignoring case, matching the dictionary lookup in PersistAsync. Because
    /// the ordering is stable, ties keep input order: for replies A (Unknown), B (known, no app)
    /// and C (known, with app), C wins; with only A and B, B wins.
    /// </summary>
    private static List<ConsoleProbeResult> Deduplicate(List<ConsoleProbeResult> observations)
    {
        // Aynı hostId birden fazla yanıtla geldiyse tek kayda birleştiriyoruz: güç durumu bilineni, sonra uygulama adı olanı seç.
        return observations
            .GroupBy(o => o.HostId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group
                .OrderByDescending(o => o.PowerState != ConsolePowerState.Unknown)
                .ThenByDescending(o => o.RunningAppName != null)
                .First())
            .ToList();
    }

    private async Task<int> PersistAsync(List<ConsoleProbeResult> observations, CancellationToken ct)
    {
        // An empty batch skips both the query and the save.
        if (observations.Count == 0)
        {
            return 0;
        }

        var now = _clock.GetUtcNow();
        // Only rows for the observed host ids are loaded; the dictionary ignores case so a stored
        // "ABC" matches an observed "abc".
        var seenIds = observations.Select(o => o.HostId).ToList();
        var existingById = await _db.Consoles.Where(c => seenIds.Contains(c.HostId))
            .ToDictionaryAsync(c => c.HostId, StringComparer.OrdinalIgnoreCase, ct);

        var added = 0;
        foreach (var observation in observations)
        {
            if (!existingById.TryGetValue(observation.HostId, out var row))
            {
                // FirstSeenAt is set only when the row is created and is never changed by later
                // observations.
                row = new LocalConsoleDevice { HostId = observation.HostId, FirstSeenAt = now };
                _db.Consoles.Add(row);
                added++;
                _logger.LogInformation("Yeni konsol görüldü: {Family} {HostName} ({Address}).", observation.Family, observation.HostName ?? observation.HostId, observation.Address);
            }

            // Every field is overwritten from the latest observation, nulls included, so a reply
            // without a running app clears the stored one; all rows in a batch share the same
            // LastSeenAt.
            row.Family = observation.Family;
            row.LastAddress = observation.Address.ToString();
            row.PowerState = observation.PowerState;
            row.HostName = observation.HostName;
            row.HostType = observation.HostType;
            row.SystemVersion = observation.SystemVersion;
            row.RunningAppName = observation.RunningAppName;
            row.RunningAppTitleId = observation.RunningAppTitleId;
            row.LastSeenAt = now;
        }

        try
        {
            // One save commits the whole batch together.
            await _db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException exception)
        {
            // Eşzamanlı bir yazımla çakışma: sadece günlükleyip bu turu atla; sonraki tur durumu tutarlı hâle getirir.
            _logger.LogDebug("Konsol keşfi kaydı eşzamanlı bir turla çakıştı, atlandı: {Error}", exception.Message);
            // Reporting 0 added keeps the round's NewlyAdded from counting rows that were not
            // written.
            return 0;
        }

        return added;
    }
}
