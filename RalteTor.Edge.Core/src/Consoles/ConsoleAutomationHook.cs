using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core.Consoles;

/// <summary>
/// What the session-lifecycle hook did about a console — and why, when it did nothing. Carried so the
/// caller logs a real reason rather than concluding "nothing happened" from silence.
///
/// <para><see cref="CommandPublicId"/> is set only when a command was actually queued; a skipped
/// outcome names the gate that stopped it.</para>
/// </summary>
public sealed record ConsoleAutomationOutcome(string Code, string? CommandPublicId = null)
{
    /// <summary>Nothing was sent, and <paramref name="code"/> is the reason.</summary>
    public static ConsoleAutomationOutcome Skipped(string code) => new(code);
}

/// <summary>
/// The automation bridge between the edge's session life cycle and the console queue.
///
/// <para>This hook never saves: it stages commands through the command service and reports what it
/// queued. If staging fails, any console command still pending in the change tracker is detached so
/// that a later save on the same scope does not write it.</para>
///
/// <para>A session start may queue a wake when automation, wake and the table's console all allow it.
/// A session end never powers a console off.</para>
/// </summary>
public sealed class ConsoleAutomationHook
{
    /// <summary>
    /// How long a start-wake stays worth sending.
    /// </summary>
    private static readonly TimeSpan SessionStartWakeTtl = TimeSpan.FromSeconds(60);

    private readonly EdgeDbContext db;
    private readonly ConsoleSettingsProvider settings;
    private readonly ConsoleCommandService commands;
    private readonly ILogger<ConsoleAutomationHook> logger;

    public ConsoleAutomationHook(
        EdgeDbContext db,
        ConsoleSettingsProvider settings,
        ConsoleCommandService commands,
        ILogger<ConsoleAutomationHook> logger)
    {
        this.db = db;
        this.settings = settings;
        this.commands = commands;
        this.logger = logger;
    }

    /// <summary>
    /// A session started: if automation is on and this table has a console that wants a wake on
    /// session start, stage one.
    ///
    /// <para>The idempotency key is derived from the session id, so a retried start-up cannot queue a
    /// second wake.</para>
    /// </summary>
    public async Task<ConsoleAutomationOutcome> OnSessionStartedAsync(
        long sessionId,
        long tableId,
        CancellationToken ct = default)
    {
        try
        {
            // Global switches are checked before any database read, so a node with automation off
            // never queries consoles.
            var automation = await settings.AutomationAsync(ct);
            if (!automation.Master)
            {
                return ConsoleAutomationOutcome.Skipped("automation_master_off");
            }
            if (!automation.Wake)
            {
                return ConsoleAutomationOutcome.Skipped("wake_disabled");
            }

            // The first console bound to the table is taken; a table is expected to carry at most
            // one, and any others are ignored here.
            var device = await db.Consoles.FirstOrDefaultAsync(c => c.TableId == tableId, ct);
            if (device is null)
            {
                return ConsoleAutomationOutcome.Skipped("no_console_bound");
            }
            // Both the console's own automation flag and its wake-on-start flag must be on; either
            // one off gives the same skip code.
            if (!device.AutomationEnabled || !device.WakeOnSessionStart)
            {
                return ConsoleAutomationOutcome.Skipped("console_automation_off");
            }
            // No key, no packet: queueing one anyway would only produce a command that cannot be sent.
            if (!ConsoleCredentialService.HasCredential(device))
            {
                return ConsoleAutomationOutcome.Skipped("no_credential");
            }

            // One wake per session, however many times the start-up is retried: the deterministic key
            // is what stops a retry from waking the console twice.
            var result = await commands.EnqueueAsync(new ConsoleCommandRequest(
                ConsoleDeviceId: device.Id,
                Kind: ConsoleCommandKind.Wake,
                Source: ConsoleCommandSource.System,
                IdempotencyKey: IdempotencyKeyFor(device.Id, sessionId),
                Ttl: SessionStartWakeTtl,
                SessionId: sessionId), ct);

            // Only a duplicate counts as "nothing was needed"; any other refusal is reported with its reason.
            if (!result.Created && result.Reason != "duplicate")
            {
                // A refusal that carries no reason is still reported, as "not_queued", so the
                // outcome never has an empty code.
                return ConsoleAutomationOutcome.Skipped(result.Reason ?? "not_queued");
            }

            // A duplicate is reported with the public id the service returned, so the caller can
            // trace the wake queued on the earlier attempt.
            return new ConsoleAutomationOutcome(result.Created ? "queued" : "duplicate", result.PublicId);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A bridge failure must never roll back the session. The failure is logged with its
            // exception, and pending commands are detached so the caller's next save carries the
            // session alone.
            logger.LogError(ex, "Oturum açılışında konsol otomasyonu başarısız oldu (oturum {Session}).", sessionId);
            // Detaching happens after logging, so the error is recorded even if detaching throws;
            // only Added console commands are touched, never other entities.
            DetachPendingCommands();
            return ConsoleAutomationOutcome.Skipped("automation_error");
        }
    }

    /// <summary>
    /// A session ended: no power-off is sent; the outcome always reports the block.
    /// </summary>
    public Task<ConsoleAutomationOutcome> OnSessionEndedAsync(
        long sessionId,
        long tableId,
        string reason,
        CancellationToken ct = default)
        => Task.FromResult(ConsoleAutomationOutcome.Skipped("rest_mode_blocked_legal"));

    /// <summary>
    /// The idempotency key for the wake belonging to <paramref name="sessionId"/> on this console.
    /// Keying on the session is what keeps a retry harmless.
    /// </summary>
    internal static string IdempotencyKeyFor(long consoleId, long sessionId)
        => $"console:wake:{consoleId}:{sessionId}";

    /// <summary>
    /// Detach every console command still in the Added state in the current change tracker, so that a
    /// later, unrelated save on the same scope does not write it.
    /// </summary>
    private void DetachPendingCommands()
    {
        // Materialise the entries first: changing their state while enumerating the tracker is unsafe.
        foreach (var entry in db.ChangeTracker.Entries<LocalConsoleCommand>().Where(e => e.State == EntityState.Added).ToList())
        {
            // Detaching an Added entry discards it outright: it was never written, so nothing
            // needs deleting.
            entry.State = EntityState.Detached;
        }
    }

}
