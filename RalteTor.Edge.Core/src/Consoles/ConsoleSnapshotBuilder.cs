/*
 * Turns discovered consoles into the API snapshot list. BuildAsync first reads the current
 * discovery options from the settings provider and stops early when discovery is off. Otherwise it
 * lists the consoles from the discovery service and caps that list at MaxConsoles. It then fetches
 * the latest command for each remaining console in one query through LastCommandsAsync. Finally,
 * ToSnapshot merges each console view with its optional last command.
 */
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core.Consoles;

/// <summary>
/// Keşfedilen konsolları, her birinin son komutuyla birlikte API'ye
/// verilecek <see cref="ConsoleSnapshotDto"/> listesine dönüştürür.
/// </summary>
public sealed class ConsoleSnapshotBuilder
{
    private readonly EdgeDbContext _db;
    private readonly ConsoleDiscoveryService _discovery;
    private readonly ConsoleSettingsProvider _settings;

    public ConsoleSnapshotBuilder(
        EdgeDbContext db,
        ConsoleDiscoveryService discovery,
        ConsoleSettingsProvider settings)
    {
        _db = db;
        _discovery = discovery;
        _settings = settings;
    }

    /// <summary>
    /// Politika kapalıysa <c>Snapshots</c> <c>null</c>, <c>Truncated</c> 0.
    /// Listede <c>MaxConsoles</c> üstü satır varsa liste sırasıyla ilk N'e
    /// kırpılır; <c>Truncated</c> kırpılan satır sayısıdır.
    /// </summary>
    public async Task<(IReadOnlyList<ConsoleSnapshotDto>? Snapshots, int Truncated)> BuildAsync(
        CancellationToken ct = default)
    {
        ConsoleDiscoveryOptions options = await _settings.CurrentAsync(ct);
        // When discovery is off, the method returns null, not the empty list used below, so that
        // case stays distinct from "no consoles found".
        if (!options.Enabled) return (null, 0);

        IReadOnlyList<ConsoleView> views = await _discovery.ListAsync(ct);
        if (views.Count == 0) return (Array.Empty<ConsoleSnapshotDto>(), 0);

        // Example: with 250 views, the first 200 are kept in list order and truncated is 50. With
        // 150 views, the original list is reused and truncated is 0.
        IReadOnlyList<ConsoleView> visible = views.Count <= MaxConsoles
            ? views
            : views.Take(MaxConsoles).ToList();
        int truncated = views.Count - visible.Count;
        // Only visible consoles are queried. GetValueOrDefault gives null for a console that has
        // no command row, and ToSnapshot then leaves all three last-command fields null.
        Dictionary<long, LastCommandRow> lastCommands = await LastCommandsAsync(visible, ct);

        var snapshots = visible
            .Select(view => ToSnapshot(view, lastCommands.GetValueOrDefault(view.Id)))
            .ToList();
        return (snapshots, truncated);
    }

    /// <summary>
    /// Yanıtın boyutuna konan güvenlik kapağı; olağan yol değildir.
    /// </summary>
    internal const int MaxConsoles = 200;

    // Her konsol için ayrı sorgu yok: görünür konsollar için en büyük Id'li
    // komut tek sorguda alınır.
    private async Task<Dictionary<long, LastCommandRow>> LastCommandsAsync(
        IReadOnlyList<ConsoleView> visible, CancellationToken ct)
    {
        List<long> consoleIds = visible.Select(view => view.Id).ToList();

        // This query is not executed here. It stays an IQueryable and is folded into the next
        // query as a subquery, so the database is hit once. The largest Id per console is treated
        // as that console's latest command.
        IQueryable<long> latestIds = _db.ConsoleCommands
            .Where(command => consoleIds.Contains(command.ConsoleDeviceId))
            .GroupBy(command => command.ConsoleDeviceId)
            .Select(group => group.Max(command => command.Id));

        List<LastCommandRow> rows = await _db.ConsoleCommands
            .AsNoTracking()
            .Where(command => latestIds.Contains(command.Id))
            .Select(command => new LastCommandRow(
                command.ConsoleDeviceId, command.Kind, command.State, command.CreatedAt))
            .ToListAsync(ct);

        // The result is keyed by console Id, and consoles without any command have no entry.
        return rows.ToDictionary(row => row.ConsoleDeviceId);
    }

    private sealed record LastCommandRow(
        long ConsoleDeviceId,
        ConsoleCommandKind Kind,
        ConsoleCommandState State,
        DateTimeOffset CreatedAt);

    private static ConsoleSnapshotDto ToSnapshot(ConsoleView view, LastCommandRow? last)
    {
        string hostId = view.HostId;
        string localUuid = view.LocalUuid;
        // Every family other than Ps5 is reported as "ps4".
        string family = view.Family == ConsoleFamily.Ps5 ? "ps5" : "ps4";
        string hostName = view.HostName;
        string lastAddress = view.LastAddress;
        string powerState;
        // Any power state other than On or Standby becomes "unknown".
        switch (view.PowerState)
        {
            case ConsolePowerState.On:
                powerState = "on";
                break;
            case ConsolePowerState.Standby:
                powerState = "standby";
                break;
            default:
                powerState = "unknown";
                break;
        }
        bool stale = view.IsStale;
        string? runningAppName = view.RunningAppName;
        string? runningAppTitleId = view.RunningAppTitleId;
        DateTimeOffset lastSeenAt = view.LastSeenAt;
        long? tableId = view.TableId;
        bool paired = view.Paired;
        bool automationReady = view.Paired;
        bool automationEnabled = view.AutomationEnabled;
        bool wakeOnSessionStart = view.WakeOnSessionStart;
        // Enum member names are lowercased with the invariant culture, so the output does not
        // depend on the server locale.
        string? lastCommandKind = last is null
            ? null
            : last.Kind.ToString().ToLowerInvariant();
        string? lastCommandState = last is null
            ? null
            : last.State.ToString().ToLowerInvariant();
        // This is the creation time of the latest command, or null when there is none.
        DateTimeOffset? lastCommandAt = last?.CreatedAt;

        return new ConsoleSnapshotDto(
            hostId,
            localUuid,
            family,
            hostName,
            lastAddress,
            powerState,
            stale,
            runningAppName,
            runningAppTitleId,
            lastSeenAt,
            tableId,
            paired,
            automationReady,
            automationEnabled,
            wakeOnSessionStart,
            lastCommandKind,
            lastCommandState,
            lastCommandAt);
    }
}
