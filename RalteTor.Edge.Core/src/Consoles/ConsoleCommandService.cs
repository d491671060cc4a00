/*
 * Runs console commands as a state machine stored in the database. EnqueueAsync checks a request
 * and stores it as Queued. RecoverInterruptedAsync moves rows left Running to RecoveryRequired.
 * RunDueAsync first polls WakeUncertain commands through the power observer, then takes due Queued
 * commands through the gates, claims them as Running and sends them through an adapter. The result
 * then ends the command, puts it back in the queue with a backoff, or moves it to WakeUncertain.
 * Most state changes are saved as soon as they are made, and Complete also adds an outbox event
 * for commands that came from the cloud.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteTor.Edge.Agent.Protocol;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core.Consoles;

/// <summary>Bir konsol komutunun yaşam döngüsü: kuyruğa alma, etki kapıları, uygulama, yeniden deneme.</summary>
public sealed class ConsoleCommandService
{
    /// <summary>Döngü turu başına işlenen en fazla komut.</summary>
    private const int RoundLimit = 20;

    /// <summary>
    /// İzleyici bir uyandırma penceresi içinde konsolu <em>beklemede</em> en az bir kez gördü.
    /// </summary>
    private const string SeenStandbyCode = "console_seen_standby";

    /// <summary>Uyandırma gönderildikten sonra konsolu bu aralıkla yoklarız.</summary>
    private static readonly TimeSpan ConfirmPollInterval = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Every method shares this context. A SaveChangesAsync call anywhere also writes any outbox
    /// rows that Complete has added through OutboxWriter.Enqueue.
    /// </summary>
    private readonly EdgeDbContext _db;
    private readonly ConsoleSettingsProvider _settings;
    /// <summary>
    /// An adapter matches when its Family equals the device family and Supports accepts the command
    /// kind. EnqueueAsync only checks that one exists, and SendAsync takes the first match.
    /// </summary>
    private readonly IEnumerable<IConsoleCommandAdapter> _adapters;
    /// <summary>
    /// Used only to poll the power state of consoles whose PowerOn command is waiting for
    /// confirmation.
    /// </summary>
    private readonly IConsolePowerObserver _observer;
    /// <summary>
    /// Every timestamp in this class comes from this provider in UTC, never from the system clock
    /// directly.
    /// </summary>
    private readonly TimeProvider _clock;
    private readonly ILogger<ConsoleCommandService> _logger;

    public ConsoleCommandService(
        EdgeDbContext db,
        ConsoleSettingsProvider settings,
        IEnumerable<IConsoleCommandAdapter> adapters,
        IConsolePowerObserver observer,
        TimeProvider clock,
        ILogger<ConsoleCommandService> logger)
    {
        _db = db;
        _settings = settings;
        _adapters = adapters;
        _observer = observer;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// Bir komutu kuyruğa alır. Kabul red burada verilir: modül kapalı ise, konsol yoksa veya komut türünü
    /// hiçbir bağdaştırıcı desteklemiyorsa komut hiç oluşmaz. Yineleme anahtarı mevcut komutu döner.
    /// </summary>
    public async Task<ConsoleCommandEnqueueResult> EnqueueAsync(ConsoleCommandRequest request, CancellationToken ct = default)
    {
        // Blank keys are refused before any database work, because the duplicate path at save time
        // finds the existing command by this key.
        if (string.IsNullOrWhiteSpace(request.IdempotencyKey))
        {
            return ConsoleCommandEnqueueResult.Rejected("missing_idempotency_key");
        }

        // Settings are read on every call, so turning the module off takes effect at the next
        // enqueue.
        var options = await _settings.CurrentAsync(ct);
        if (!options.Enabled)
        {
            return ConsoleCommandEnqueueResult.Rejected("module_disabled");
        }

        var device = await _db.Consoles.FirstOrDefaultAsync(c => c.Id == request.ConsoleDeviceId, ct);
        if (device == null)
        {
            return ConsoleCommandEnqueueResult.Rejected("console_not_found");
        }

        // Otomatik kaynaklı komut, konsolda otomasyon kapalıysa kabul aşamasında reddedilir.
        if (request.Source == ConsoleCommandSource.Automatic && !device.AutomationEnabled)
        {
            return ConsoleCommandEnqueueResult.Rejected("automation_disabled");
        }

        // The same adapter lookup runs again at send time. If no adapter matches then, the command
        // fails there instead of here.
        if (!_adapters.Any(a => a.Family == device.Family && a.Supports(request.Kind)))
        {
            return ConsoleCommandEnqueueResult.Rejected("capability_unavailable");
        }

        var now = _clock.GetUtcNow();
        // The command is due at once. MaxAttempts is clamped, so 0 becomes 1 and 25 becomes 10. A
        // Ttl of zero or less makes it expire in its first round. The device's current
        // AutomationEpoch is copied so the gates can cancel the command if the epoch changes
        // later. A missing CorrelationId becomes a 32-character hex Guid.
        var command = new LocalConsoleCommand
        {
            ConsoleDeviceId = device.Id,
            SessionId = request.SessionId,
            Kind = request.Kind,
            State = ConsoleCommandState.Queued,
            IdempotencyKey = request.IdempotencyKey,
            CorrelationId = string.IsNullOrWhiteSpace(request.CorrelationId)
                ? Guid.NewGuid().ToString("N")
                : request.CorrelationId!,
            MaxAttempts = Math.Clamp(request.MaxAttempts, 1, 10),
            DueAt = now,
            ExpiresAt = now + request.Ttl,
            AutomationEpoch = device.AutomationEpoch,
            ExpectedState = request.ExpectedState,
            CreatedBy = request.CreatedBy,
            Source = request.Source,
            CloudCommandId = request.CloudCommandId,
            CreatedAt = now,
        };

        _db.ConsoleCommands.Add(command);
        // Any DbUpdateException here is treated as a duplicate key, not only a key conflict.
        try
        {
            await _db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException)
        {
            // Eşzamanlı bir çağrı aynı anahtarı önce yazdı: onun komutu kalır, bu çağrı onu döner.
            _db.Entry(command).State = EntityState.Detached;
            // The existing row is read without tracking. If no row with the key turns up, the
            // result still says duplicate but carries a null id.
            var existing = await _db.ConsoleCommands.AsNoTracking()
                .FirstOrDefaultAsync(c => c.IdempotencyKey == request.IdempotencyKey, ct);
            // Accepted is false, and the caller gets the earlier command's PublicId.
            return new ConsoleCommandEnqueueResult(false, existing?.PublicId, "duplicate");
        }

        _logger.LogInformation("Konsol komutu kuyruğa alındı: {Kind} → cihaz {Device} ({Source}).",
            command.Kind, device.HostName ?? device.HostId, command.Source);

        return new ConsoleCommandEnqueueResult(true, command.PublicId, null);
    }

    /// <summary>
    /// Önceki çalışmada yarıda kalan komutları incelenmek üzere işaretler. <see cref="ConsoleCommandState.Running"/>
    /// komut kararsız durumdadır: paket gitmiş olabilir, bu yüzden otomatik olarak tekrar denenmez.
    /// </summary>
    public async Task<int> RecoverInterruptedAsync(CancellationToken ct = default)
    {
        // A row in the Running state means it was claimed but its send never finished here. This
        // is the row TryClaimAsync saves before calling the adapter.
        var stuck = await _db.ConsoleCommands
            .Where(c => c.State == ConsoleCommandState.Running)
            .ToListAsync(ct);

        if (stuck.Count == 0)
        {
            return 0;
        }

        foreach (var command in stuck)
        {
            // Cloud-sourced commands also get a completion outbox event. All the changes are
            // written together by the single save below.
            Complete(command, ConsoleCommandState.RecoveryRequired, "interrupted",
                "Komut gönderilirken servis durdu; sonucu bilinmiyor.");
        }

        await _db.SaveChangesAsync(ct);
        _logger.LogWarning("{Count} konsol komutu yarıda kalmıştı, incelenmek üzere işaretlendi.", stuck.Count);
        return stuck.Count;
    }

    /// <summary>
    /// Vadesi gelmiş komutları işler. Önce uyandırma onayı bekleyenler yoklanır, sonra en fazla
    /// <see cref="RoundLimit"/> kadar kuyruktaki komut gönderilir.
    /// </summary>
    public async Task<ConsoleCommandRound> RunDueAsync(CancellationToken ct = default)
    {
        // When the module is disabled, wake confirmations are not polled either.
        var options = await _settings.CurrentAsync(ct);
        if (!options.Enabled)
        {
            return ConsoleCommandRound.Empty;
        }

        var now = _clock.GetUtcNow();
        // Confirmations run before new sends. Their counts go into the round: confirmed adds to
        // succeeded, and stillAwaiting adds to awaiting.
        var (confirmed, notConfirmed, stillAwaiting) = await ConfirmPendingWakesAsync(options, ct);

        // All Queued rows are loaded and then filtered by DueAt in memory, in Id order, so the
        // oldest due commands go first. If 25 are due, the last 5 wait for the next round.
        var due = await _db.ConsoleCommands
            .Where(c => c.State == ConsoleCommandState.Queued)
            .OrderBy(c => c.Id)
            .ToListAsync(ct);

        var batch = due.Where(c => c.DueAt <= now).Take(RoundLimit).ToList();

        int executed = 0;
        int succeeded = confirmed, skipped = 0, failed = 0, awaiting = stillAwaiting;

        foreach (var command in batch)
        {
            ct.ThrowIfCancellationRequested();

            // The clock is read again for each command, because earlier sends in the same round
            // take time.
            if (_clock.GetUtcNow() > command.ExpiresAt)
            {
                Complete(command, ConsoleCommandState.Expired, "expired", "Komutun süresi doldu, çalıştırılmadı.");
                // Each outcome is saved on its own, so a later exception in the loop cannot undo
                // earlier changes.
                await _db.SaveChangesAsync(ct);
                ++skipped;
                continue;
            }

            // The device may be null. EvaluateGatesAsync turns that into a console_removed
            // cancellation.
            var device = await _db.Consoles.FirstOrDefaultAsync(c => c.Id == command.ConsoleDeviceId, ct);

            var gateReject = await EvaluateGatesAsync(command, device, options.FreshnessWindow, ct);
            if (gateReject is not null)
            {
                Complete(command, gateReject.Value.State, gateReject.Value.Code, gateReject.Value.Message);
                await _db.SaveChangesAsync(ct);
                ++skipped;
                continue;
            }

            // Gönderimden önce komut running'e çekilir; sahiplenilemezse bu tur atlanır.
            if (!await TryClaimAsync(command, ct))
            {
                // After a failed claim the entity has been reloaded from the database, and it
                // counts as skipped for this round.
                ++skipped;
                continue;
            }

            ++executed;
            // The device is non-null here because the gates reject a missing device.
            await SendAsync(command, device!, ct);
            // SendAsync changes command.State, and this switch counts the resulting state. Queued
            // means a retry was scheduled. CommunicationFailed, FailedConfirmed and other end
            // states count as failed.
            switch (command.State)
            {
                case ConsoleCommandState.Succeeded: ++succeeded; break;
                case ConsoleCommandState.Queued: ++skipped; break; // Retry: sonraki tura beklemede
                case ConsoleCommandState.WakeUncertain: ++awaiting; break;
                default: ++failed; break;
            }
        }

        // notConfirmed comes only from the wake-confirmation pass, never from this loop.
        return new ConsoleCommandRound(executed, succeeded, skipped, failed, awaiting, notConfirmed);
    }

    /// <summary>
    /// Uyandırma paketi gönderilmiş komutların konsolunu yoklar: açık görülen doğrulanır, pencere dolan
    /// kapatılır, diğerleri bir sonraki yoklamaya ertelenir.
    /// </summary>
    private async Task<(int confirmed, int notConfirmed, int stillAwaiting)> ConfirmPendingWakesAsync(ConsoleDiscoveryOptions options, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        var pending = await _db.ConsoleCommands
            .Where(c => c.State == ConsoleCommandState.WakeUncertain)
            .OrderBy(c => c.Id)
            .ToListAsync(ct);

        // Same pattern as the queued pass: the oldest rows whose next poll time has come, at most
        // 20 per round.
        var due = pending.Where(c => c.DueAt <= now).Take(RoundLimit).ToList();

        int confirmed = 0, notConfirmed = 0, stillAwaiting = 0;
        foreach (var command in due)
        {
            ct.ThrowIfCancellationRequested();
            var device = await _db.Consoles.FirstOrDefaultAsync(c => c.Id == command.ConsoleDeviceId, ct);

            if (device == null)
            {
                Complete(command, ConsoleCommandState.Cancelled, "console_removed", "Konsol kaydı artık yok.");
                await _db.SaveChangesAsync(ct);
                continue;
            }

            // The observer is asked by device family and last known address, not by the command.
            var observed = await _observer.ObserveAsync(device.Family, device.LastAddress, ct);
            if (observed == ConsolePowerState.On)
            {
                Complete(command, ConsoleCommandState.Succeeded, "wake_confirmed", "Konsolun açıldığı doğrulandı.");
                await _db.SaveChangesAsync(ct);
                ++confirmed;
                _logger.LogInformation("Uyandırma doğrulandı: {Device} açık görüldü.", device.HostName ?? device.HostId);
                continue;
            }

            // Beklemede görülmesi, pencere sonunda "hiç görünmedi" ile "açılmadı" ayrımı için işaretlenir.
            if (observed == ConsolePowerState.Standby)
            {
                // ResultCode is saved with the row, so the mark lasts across polls. It replaces
                // the adapter code set by AwaitConfirmation, and only Complete changes it again.
                command.ResultCode = SeenStandbyCode;
            }

            // Example: a command claimed at 10:00:00 with a 60 s window, polled every 3 s, ends at
            // the first poll at or after 10:01:00. An On seen at that poll still counts as
            // success, because that check runs first.
            if (_clock.GetUtcNow() >= ConfirmDeadline(command, options.WakeConfirmWindow))
            {
                // If standby was never seen, the console's state is unknown and the command
                // becomes CommunicationFailed. If standby was seen, the console is known to have
                // stayed off and it becomes WakeNotConfirmed.
                var neverSeen = command.ResultCode != SeenStandbyCode;
                Complete(command,
                    neverSeen ? ConsoleCommandState.CommunicationFailed : ConsoleCommandState.WakeNotConfirmed,
                    neverSeen ? "wake_unverifiable" : "wake_not_confirmed",
                    neverSeen
                        ? "Uyandırma paketi gönderildi ama konsol doğrulama süresi boyunca ağda hiç görünmedi; uyanıp uyanmadığı bilinmiyor."
                        : "Uyandırma paketi gönderildi, konsol ağda görüldü ama açılmadı.");
                await _db.SaveChangesAsync(ct);
                ++notConfirmed;
                _logger.LogWarning("Uyandırma doğrulanamadı: {Device} — {Detail}",
                    device.HostName ?? device.HostId,
                    neverSeen ? "konsol pencere boyunca ağda hiç görünmedi" : "konsol beklemede görüldü ama açılmadı");
                continue;
            }

            // Still inside the window: the next poll is set ConfirmPollInterval later, and the row
            // stays WakeUncertain.
            command.DueAt = _clock.GetUtcNow() + ConfirmPollInterval;
            await _db.SaveChangesAsync(ct);
            ++stillAwaiting;
        }

        return (confirmed, notConfirmed, stillAwaiting);
    }

    /// <summary>
    /// Uyandırmanın doğrulanacağı son an; pencere komutun başladığı andan, başlamadıysa oluştuğu andan sayılır.
    /// </summary>
    private static DateTimeOffset ConfirmDeadline(LocalConsoleCommand command, TimeSpan window) =>
        (command.StartedAt ?? command.CreatedAt) + window;

    /// <summary>
    /// Komutun hâlâ geçerli olup olmadığını denetler; geçersizse red durumunu, kodunu ve açıklamasını döner.
    /// </summary>
    private async Task<(ConsoleCommandState State, string Code, string Message)?> EvaluateGatesAsync(
        LocalConsoleCommand command, LocalConsoleDevice? device, TimeSpan freshnessWindow, CancellationToken ct)
    {
        // The checks run in order and the first failing one wins. Every rejection leads to
        // Cancelled.
        if (device is null)
        {
            return (ConsoleCommandState.Cancelled, "console_removed", "Konsol kaydı artık yok.");
        }

        if (device.AutomationEpoch != command.AutomationEpoch)
        {
            return (ConsoleCommandState.Cancelled, "epoch_changed", "Konsolun otomasyon ayarı komut üretildikten sonra değişti.");
        }

        if (command.Source == ConsoleCommandSource.Automatic && !device.AutomationEnabled)
        {
            return (ConsoleCommandState.Cancelled, "automation_disabled", "Bu konsolda otomasyon kapalı.");
        }

        // Komutu doğuran oturum hâlâ açık olmalı ve konsol o oturumun masasına bağlı kalmalı.
        if (command.SessionId is { } sessionId)
        {
            // Only the table and status are read, without tracking, so the session entity is never
            // loaded into the context.
            var session = await _db.Sessions.AsNoTracking()
                .Where(s => s.Id == sessionId)
                .Select(s => new { s.TableId, s.Status })
                .FirstOrDefaultAsync(ct);
            if (session is null)
            {
                return (ConsoleCommandState.Cancelled, "session_missing", "Komutu doğuran oturum bulunamadı.");
            }

            // Both Active and Paused count as open. Any other status cancels the command.
            if (session.Status != SessionState.Active && session.Status != SessionState.Paused)
            {
                return (ConsoleCommandState.Cancelled, "session_closed", "Komutu doğuran oturum artık açık değil.");
            }

            if (device.TableId != session.TableId)
            {
                return (ConsoleCommandState.Cancelled, "console_reassigned", "Konsol artık o oturumun masasına bağlı değil.");
            }
        }

        if (command.ExpectedState is { } expected)
        {
            var now = _clock.GetUtcNow();
            // A stale reading counts as Unknown. Example: with a 30 s window and the console last
            // seen 45 s ago, a command expecting Standby is cancelled, while one expecting Unknown
            // passes.
            var effective = now - device.LastSeenAt > freshnessWindow ? ConsolePowerState.Unknown : device.PowerState;
            if (effective != expected)
            {
                return (ConsoleCommandState.Cancelled, "state_mismatch",
                    $"Konsol {expected} durumunda beklenirken {effective} görüldü.");
            }
        }

        // Returning default for the nullable tuple yields null, which means every gate passed.
        return default;
    }

    /// <summary>
    /// Marks the command Running, stamps StartedAt and counts the attempt, then saves before
    /// anything is sent. Attempts therefore counts claims: with MaxAttempts 3, claims 1 and 2 can
    /// retry and claim 3 ends the command.
    /// </summary>
    private async Task<bool> TryClaimAsync(LocalConsoleCommand command, CancellationToken ct)
    {
        command.State = ConsoleCommandState.Running;
        command.StartedAt = _clock.GetUtcNow();
        command.Attempts += 1;

        try
        {
            await _db.SaveChangesAsync(ct);
            return true;
        }
        catch (DbUpdateException)
        {
            // On a failed save, the row's database values are reloaded, dropping the local Running
            // changes.
            await _db.Entry(command).ReloadAsync(ct);
            return false;
        }
    }

    private async Task<ConsoleCommandResult> SendAsync(LocalConsoleCommand command, LocalConsoleDevice device, CancellationToken ct)
    {
        // If no adapter matches, the command is marked FailedConfirmed in memory, and the method
        // returns before the save at the end.
        var adapter = _adapters.FirstOrDefault(a => a.Family == device.Family && a.Supports(command.Kind));
        if (adapter is null)
        {
            Complete(command, ConsoleCommandState.FailedConfirmed, "capability_unavailable", "Bu konsol ailesi bu komutu desteklemiyor.");
            return ConsoleCommandResult.Fail("capability_unavailable");
        }

        var stopwatch = Stopwatch.StartNew();
        ConsoleCommandResult result;
        try
        {
            result = await adapter.SendAsync(command.Kind, new ConsoleCommandTarget(
                device.Family, device.LastAddress, device.HostId, ResolveCredential(device)), ct);
        }
        catch (Exception ex) when (!ShutdownCancellation.IsShutdown(ex, ct))
        {
            _logger.LogError(ex, "Konsol komutu gönderilirken beklenmedik hata.");
            result = ConsoleCommandResult.Fail("adapter_error", ex.GetType().Name);
        }
        stopwatch.Stop();

        // Only the adapter call is timed, and failures are included.
        command.DurationMs = (int)stopwatch.ElapsedMilliseconds;

        // The guarded cases must come before their unguarded twins. For example, DeviceOffline
        // with Attempts 3 and MaxAttempts 3 skips the retry case and becomes CommunicationFailed.
        // A delivered PowerOn is not counted as success until the console is seen On.
        switch (result.Delivery)
        {
            case ConsoleCommandDelivery.Delivered when RequiresWakeConfirmation(command.Kind):
                AwaitConfirmation(command, result);
                break;
            case ConsoleCommandDelivery.Delivered:
                Complete(command, ConsoleCommandState.Succeeded, result.ResultCode, result.Message);
                break;
            case ConsoleCommandDelivery.DeviceOffline when command.Attempts < command.MaxAttempts:
                Retry(command, result);
                break;
            case ConsoleCommandDelivery.DeviceOffline:
                Complete(command, ConsoleCommandState.CommunicationFailed, result.ResultCode, result.Message);
                break;
            case ConsoleCommandDelivery.Failed when command.Attempts < command.MaxAttempts:
                Retry(command, result);
                break;
            default:
                Complete(command, ConsoleCommandState.FailedConfirmed, result.ResultCode, result.Message);
                break;
        }

        // This one save writes the outcome and any outbox row that Complete added.
        await _db.SaveChangesAsync(ct);
        return result;
    }

    /// <summary>Bağdaştırıcıya verilecek kimlik bilgisini aygıt kaydından çözer.</summary>
    private static string? ResolveCredential(LocalConsoleDevice device) =>
        ConsoleCredentialService.Resolve(device);

    /// <summary>
    /// Only PowerOn waits for the console to be observed. Every other delivered kind succeeds at
    /// once.
    /// </summary>
    private static bool RequiresWakeConfirmation(ConsoleCommandKind kind) => kind == ConsoleCommandKind.PowerOn;

    /// <summary>
    /// StartedAt is kept, so the confirmation deadline still counts from the claim. CompletedAt is
    /// not set and no outbox event is written yet.
    /// </summary>
    private void AwaitConfirmation(LocalConsoleCommand command, ConsoleCommandResult result)
    {
        command.State = ConsoleCommandState.WakeUncertain;
        command.ResultCode = result.ResultCode;
        command.ResultMessage = "Uyandırma paketi gönderildi, konsolun açılması bekleniyor.";
        command.DueAt = _clock.GetUtcNow() + ConfirmPollInterval;
    }

    /// <summary>
    /// StartedAt is cleared so the row looks Queued again. Attempts stays as it is, so each retry
    /// waits longer.
    /// </summary>
    private void Retry(LocalConsoleCommand command, ConsoleCommandResult result)
    {
        command.State = ConsoleCommandState.Queued;
        command.StartedAt = null;
        command.ResultCode = result.ResultCode;
        command.ResultMessage = result.Message;
        command.DueAt = _clock.GetUtcNow() + Backoff(command.Attempts, Random.Shared.NextDouble());
    }

    /// <summary>
    /// Sets the final fields but does not save, so each caller must save afterwards. Only
    /// Cloud-sourced commands get the console.command_completed outbox event, which carries the
    /// wire name of the state.
    /// </summary>
    private void Complete(LocalConsoleCommand command, ConsoleCommandState state, string resultCode, string? message)
    {
        command.State = state;
        command.CompletedAt = _clock.GetUtcNow();
        command.ResultCode = resultCode;
        command.ResultMessage = message;

        if (command.Source != ConsoleCommandSource.Cloud)
        {
            return;
        }

        OutboxWriter.Enqueue(_db, command.PublicId, "console.command_completed", new
        {
            SchemaVersion = 1,
            PublicId = command.PublicId,
            CloudCommandId = command.CloudCommandId,
            Kind = command.Kind.ToString(),
            State = WireState(state),
            ResultCode = command.ResultCode,
            ResultMessage = command.ResultMessage,
            DurationMs = command.DurationMs,
            Attempts = command.Attempts,
            CompletedAt = command.CompletedAt?.ToString("O"),
        });
    }

    /// <summary>
    /// Komut durumunu bulut protokolündeki durum adına çevirir.
    /// </summary>
    private static string WireState(ConsoleCommandState state) => state switch
    {
        ConsoleCommandState.Succeeded => "succeeded",
        ConsoleCommandState.FailedConfirmed => "failed",
        ConsoleCommandState.WakeNotConfirmed => "wake_not_confirmed",
        ConsoleCommandState.Cancelled => "cancelled",
        ConsoleCommandState.Expired => "expired",
        ConsoleCommandState.CommunicationFailed => "device_offline",
        ConsoleCommandState.RecoveryRequired => "recovery_required",
        _ => state.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// Katlanarak büyüyen gecikme (5, 10, 20... en fazla 120 saniye) ve ±%20 sapma.
    /// </summary>
    internal static TimeSpan Backoff(int attempts, double jitter)
    {
        // Example: attempts 3 gives 5·2² = 20 s. Attempts 6 would give 160 s, capped to 120 s.
        // Attempts 0 or 1 both give 5 s.
        var baseSeconds = Math.Min(5 * Math.Pow(2, Math.Max(0, attempts - 1)), 120);
        // Jitter is clamped to [0, 1], so the factor ranges over 0.8 to 1.2. On attempt 1, jitter
        // 0 gives 4 s and jitter 1 gives 6 s.
        var factor = 0.8 + 0.4 * Math.Clamp(jitter, 0, 1);
        return TimeSpan.FromSeconds(baseSeconds * factor);
    }
}
