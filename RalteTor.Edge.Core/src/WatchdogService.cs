using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// Background enforcement loop. Once a second it checks every active session.
/// When a session's time runs out, the station is either locked or, if the
/// auto-pause setting is on, the session is paused with a grace tolerance.
/// Auto-paused sessions are resumed once that tolerance has run out.
/// Opens a fresh DI scope per tick — the DbContext and the service are both
/// scoped, so nothing leaks between ticks.
/// </summary>
public sealed class WatchdogService : BackgroundService
{
    /// <summary>Interval between enforcement passes.</summary>
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(1);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<WatchdogService> _log;
    /// <summary>
    /// Ids of sessions already handled as expired, so the expiry log and lock enqueue happen once
    /// per expiry rather than every second. Held in memory only, so a restart starts empty.
    /// </summary>
    private readonly HashSet<long> _expiredLogged = new();
    /// <summary>
    /// Ids of sessions the loop has auto-paused or auto-resumed. It keeps a session that is still
    /// past its time from being paused again after its tolerance has run out.
    /// </summary>
    private readonly HashSet<long> _autoPaused = new();

    public WatchdogService(IServiceScopeFactory scopeFactory, ILogger<WatchdogService> logger)
    {
        _scopeFactory = scopeFactory;
        _log = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _log.LogInformation("Watchdog started (tick {Tick}s).", Tick.TotalSeconds);

        using var timer = new PeriodicTimer(Tick);
        // Cancelling stoppingToken ends this wait with OperationCanceledException. That exception
        // is outside the try below, so it leaves the loop from here.
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            try
            {
                // A new scope each tick, so the scoped DbContext and its change tracker are never
                // reused between ticks.
                using var scope = _scopeFactory.CreateScope();
                var sessions = scope.ServiceProvider.GetRequiredService<SessionService>();
                var db = scope.ServiceProvider.GetRequiredService<RalteTor.Edge.Data.EdgeDbContext>();
                await RunTickAsync(sessions, db, stoppingToken);
            }
            catch (Exception ex) when (ShutdownCancellation.IsShutdown(ex, stoppingToken))
            {
                break;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and the loop goes on to the next tick. One bad tick
                // does not stop enforcement.
                _log.LogError(ex, "Watchdog tick failed.");
            }
        }

        _log.LogInformation("Watchdog stopped.");
    }

    /// <summary>
    /// One enforcement pass.
    /// </summary>
    internal async Task RunTickAsync(
        SessionService sessions,
        RalteTor.Edge.Data.EdgeDbContext db,
        CancellationToken ct)
    {
        IReadOnlyList<SessionView> active = await sessions.ListActiveAsync(ct);

        // Fetch settings once per tick, lazily (only if an expiry needs them).
        bool? autoPauseEnabled = null;
        int? toleranceMinutes = null;

        foreach (SessionView s in active)
        {
            // Auto-pause tolerance has run out: resume the session.
            if (s.Status == SessionState.Paused && s.IsAutoPaused
                && s.AutoPauseRemainingSeconds is <= 0)
            {
                // Marking the session here keeps it from being auto-paused again on the next tick,
                // even though its paid time is still at or below zero.
                _autoPaused.Add(s.Id);
                await sessions.AutoResumeExpiredAsync(s.Id, ct);
                _log.LogInformation(
                    "Session {Id} (table {Table}) auto-RESUMED — tolerans süresi doldu, sayaç devam ediyor.",
                    s.Id, s.TableName);
                continue;
            }

            bool expired = s.RemainingSeconds is <= 0;

            if (s.Status == SessionState.Active && expired)
            {
                // Add returns false when the id is already present, so this block runs once per
                // session until the session leaves the active-and-expired state.
                if (_expiredLogged.Add(s.Id))
                {
                    _log.LogInformation(
                        "Session {Id} (table {Table}) time EXPIRED — queuing auto-lock.",
                        s.Id, s.TableName);

                    // The setting is read at most once per tick. The cached value is shared with
                    // the pause branch below.
                    bool shouldAutoPause = autoPauseEnabled ?? (autoPauseEnabled =
                        await SettingsService.AutoCloseExpiredSessionsAsync(db, ct)).Value;
                    if (!shouldAutoPause)
                    {
                        await AgentService.EnqueueForStationAsync(db, s.TableId, "lock",
                            new { reason = "time_expired" }, ct);
                    }
                    await db.SaveChangesAsync(ct);
                }
            }
            else
            {
                // The session is no longer active and expired, so it is forgotten here and a later
                // expiry is logged again.
                _expiredLogged.Remove(s.Id);
            }

            if (!expired)
            {
                // Time is positive again, for example after an extension. Clearing the flag lets a
                // future expiry auto-pause the session again.
                _autoPaused.Remove(s.Id);
                continue;
            }

            if (s.Status == SessionState.Active && !_autoPaused.Contains(s.Id))
            {
                // "Time expired → pause" setting: park the session with a grace
                // tolerance instead of locking the station.
                bool shouldAutoPause = autoPauseEnabled ?? (autoPauseEnabled =
                    await SettingsService.AutoCloseExpiredSessionsAsync(db, ct)).Value;
                if (shouldAutoPause)
                {
                    _autoPaused.Add(s.Id);
                    toleranceMinutes ??= await SettingsService.SessionExpiryToleranceMinutesAsync(db, ct);
                    // The pause may not take effect. IsAutoPaused on the returned view tells which
                    // of the two outcomes happened.
                    SessionView resolved = await sessions.AutoPauseExpiredAsync(s.Id, toleranceMinutes.Value, ct);
                    if (resolved.IsAutoPaused)
                    {
                        _log.LogInformation(
                            "Session {Id} (table {Table}) auto-PAUSED — süresi doldu ({Tolerance} dk tolerans).",
                            s.Id, s.TableName, toleranceMinutes.Value);
                    }
                    else
                    {
                        _log.LogInformation(
                            "Session {Id} (table {Table}) süresi doldu — kilitlenemeyen masa, sayaç kesintisiz sürüyor.",
                            s.Id, s.TableName);
                    }
                }
            }
        }
    }
}
