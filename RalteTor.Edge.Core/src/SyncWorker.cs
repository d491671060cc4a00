/*
 * Runs the edge node's periodic cloud sync as a hosted background loop that, on each timer tick
 * (10 s by default), opens a fresh DI scope and runs a fixed sequence. The sequence is a config
 * pull or a remote-session refresh, a data-reset probe, the outbox flush, the tariff and catalog
 * queue flushes, the command pull, support-attachment upload and the heartbeat. The slower steps
 * are gated by last-run timestamps held as locals in ExecuteAsync, so each gate opens only on a
 * tick boundary. Outcomes from the flush, the reset probe and the heartbeat feed the singleton
 * fence and clock-skew monitors. A failing step aborts only the rest of that tick, and shutdown
 * exits the loop.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RalteTor.Edge.Agent.Protocol;
using RalteTor.Edge.Core.Consoles;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using RalteTor.Edge.Sync;

namespace RalteTor.Edge.Core;

/// <summary>
/// Offline-first çekirdek düğümün senkron süreci:
///  - her turda config aynasını çeker ya da uzak oturumları tazeler,
///  - 10 sn'de bir outbox'ı buluta boşaltır (401/403 sonrası geri çekilme süresince beklenir),
///  - tarife ve katalog kuyruklarını gönderir, komutları çekip uygular,
///  - 60 sn'de bir signed heartbeat gönderir.
///
/// Her tur yeni bir DI kapsamı (scope) açar.
/// </summary>
public sealed class SyncWorker : BackgroundService
{
    /// <summary>
    /// The slower cadences are only checked on ticks, so their real gaps round up to tick
    /// multiples. With a 10 s tick the 60 s heartbeat fires every 6th tick; with a 25 s tick it
    /// fires at 0, 75, 150 s.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan HeartbeatEvery = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Bekleyen bir veri-sıfırlaması için bulut yoklamasının aralığı.
    /// </summary>
    private static readonly TimeSpan ResetProbeEvery = TimeSpan.FromSeconds(60);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<SyncWorker> _logger;
    private readonly IConfiguration _configuration;
    private readonly ClockSkewMonitor _clockSkew;
    private readonly DataResetFenceMonitor _fence;
    private readonly InMemoryLogBuffer _logBuffer;
    /// <summary>
    /// When absent, a config pull happens only when its period elapses; there are no on-demand
    /// pulls.
    /// </summary>
    private readonly ConfigPullRequest? _configPull; // optional

    public SyncWorker(
        IServiceScopeFactory scopeFactory,
        ILogger<SyncWorker> logger,
        IConfiguration configuration,
        ClockSkewMonitor clockSkew,
        DataResetFenceMonitor fence,
        InMemoryLogBuffer logBuffer,
        ConfigPullRequest? configPull = null)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
        _configuration = configuration;
        _clockSkew = clockSkew;
        _fence = fence;
        _logBuffer = logBuffer;
        _configPull = configPull;
        // The default, which an object initializer can still replace through the init accessor,
        // since the initializer runs after this constructor.
        TickInterval = Interval;
    }

    internal TimeSpan TickInterval { get; init; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Config aynası yoklama aralığı (0 = kapalı).
        var pullMinutes = int.TryParse(_configuration["Sync:ConfigPullMinutes"], out var pm) ? pm : 15;
        // For example, 15 minutes at a 10 s tick means a pull roughly every 90th tick.
        var configPullEvery = TimeSpan.FromMinutes(pullMinutes);
        _logger.LogInformation(
            "Sync worker started (tick {Interval}s, heartbeat {Heartbeat}s, config pull {Pull}).",
            TickInterval.TotalSeconds, HeartbeatEvery.TotalSeconds,
            pullMinutes == 0 ? "off" : $"{pullMinutes}m");

        // MinValue makes every gate open on the first tick, because now minus MinValue exceeds any
        // period.
        var lastHeartbeat = DateTimeOffset.MinValue;
        var lastConfigPull = DateTimeOffset.MinValue;
        var lastResetProbe = DateTimeOffset.MinValue;

        // PeriodicTimer gives its first tick only after one full interval, and it reports ticks
        // that pile up behind a slow iteration as a single tick, so iterations never overlap.
        using var timer = new PeriodicTimer(TickInterval);

        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            try
            {
                // Scoped services such as the EF context are created per tick and disposed when
                // the iteration ends, so no tracked state carries over between ticks.
                using var scope = _scopeFactory.CreateScope();
                var config = scope.ServiceProvider.GetRequiredService<ConfigSyncService>();
                var now = DateTimeOffset.UtcNow;

                // Konfigürasyon aynası — periyot dolunca ya da bekleyen bir çekim isteği varsa.
                var pullRequested = _configPull?.TryTake() ?? false;
                // Pull and session refresh are mutually exclusive within a tick; a pull tick skips
                // the refresh.
                if (pullMinutes > 0 && (pullRequested || now - lastConfigPull >= configPullEvery))
                {
                    // Stamped before the call, and PullConfigAsync swallows errors, so a failed
                    // pull still waits a full period instead of retrying every tick.
                    lastConfigPull = now;
                    await PullConfigAsync(config, stoppingToken);
                }
                else
                {
                    // Çekim yapılmayan turda uzak oturumları tazele.
                    await config.RefreshRemoteSessionsAsync(stoppingToken);
                }

                // Bekleyen veri sıfırlamasının yoklaması (60 sn'de bir).
                if (now - lastResetProbe >= ResetProbeEvery)
                {
                    // Stamped before probing, so an offline probe is retried 60 s later rather
                    // than on each tick.
                    lastResetProbe = now;
                    await ApplyPendingDataResetAsync(scope.ServiceProvider, stoppingToken);
                }

                // Send the pending outbox unless the cloud auth is backing off
                var sync = scope.ServiceProvider.GetRequiredService<SyncService>();
                // Uses this tick's captured now, so every gate in one iteration judges against the
                // same instant.
                if (!sync.AuthMonitor.ShouldBackOff(now))
                {
                    var result = await sync.FlushAsync(stoppingToken);
                    // The branches are ordered. An auth failure is reported ahead of a reset
                    // block, and the fence is cleared only when neither applies and at least one
                    // record was accepted.
                    if (result.AuthInvalid)
                    {
                        _logger.LogWarning(
                            "Bulut oturumu gecersiz (401/403): {Pending} kayit bekletiliyor, sonraki deneme {NextRetryAt:HH:mm:ss}.",
                            result.Pushed, sync.AuthMonitor.NextRetryAt);
                    }
                    else if (result.ResetPending)
                    {
                        // The cloud rejected the batch as stale, so the fence monitor is marked
                        // blocked at this tick's time.
                        _fence.MarkBlocked(now, null);
                        _logger.LogWarning(
                            "Kuyruk gonderilemedi: bulut bekleyen bir veri sifirlamasi yuzunden bu kasayi bayat sayiyor. Sifirlama uygulanana kadar {Pending} kayit bekliyor.",
                            result.Pushed);
                    }
                    else if (result.Ok > 0)
                    {
                        // A flush with zero accepted records leaves the fence state unchanged;
                        // only real acceptance lifts a block.
                        _fence.MarkClear();
                    }

                    // Quiet ticks with nothing pushed produce no log line.
                    if (result.Pushed > 0)
                        _logger.LogInformation("Sync batch {Batch}: {Ok} ok, {Failed} failed.",
                            result.BatchId, result.Ok, result.Failed);
                }

                // Tarife aynası — kendi kuyruğuyla ayrı gönderilir.
                var tariffs = await scope.ServiceProvider
                    .GetRequiredService<TariffSyncEngine>().FlushAsync(stoppingToken);
                if (tariffs.Conflicted > 0 || tariffs.Failed > 0)
                    _logger.LogWarning(
                        "Tarife senkronu: {Conflicted} surum cakismasi, {Failed} kalici ret — o tarifelerin kuyrugu cozulene kadar bloklu.",
                        tariffs.Conflicted, tariffs.Failed);

                // Süre/mola kataloğu aynası — tarifelerle aynı prensip, ayrı kuyruk.
                var catalog = await scope.ServiceProvider
                    .GetRequiredService<CatalogSyncEngine>().FlushAsync(stoppingToken);
                if (catalog.Conflicted > 0 || catalog.Failed > 0)
                    _logger.LogWarning(
                        "Katalog senkronu: {Conflicted} surum cakismasi, {Failed} kalici ret — o kayitlarin kuyrugu cozulene kadar bloklu.",
                        catalog.Conflicted, catalog.Failed);

                // Inbound commands, piggybacked on this tick.
                await scope.ServiceProvider.GetRequiredService<CommandInboxService>().PullAndApplyAsync(stoppingToken);

                // Support attachments are best-effort and skipped while the cloud auth is backing off.
                if (!sync.AuthMonitor.ShouldBackOff(now))
                    await UploadSupportAttachmentsAsync(scope.ServiceProvider, stoppingToken);

                // Signed heartbeat
                if (now - lastHeartbeat >= HeartbeatEvery)
                {
                    lastHeartbeat = now;
                    await SendHeartbeatAsync(scope.ServiceProvider, stoppingToken);
                }
            }
            catch (Exception ex) when (ShutdownCancellation.IsShutdown(ex, stoppingToken))
            {
                // App shutdown interrupted the tick mid-flight — not a failure.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Sync worker tick failed.");
            }
        }

        _logger.LogInformation("Sync worker stopped.");
    }

    private async Task UploadSupportAttachmentsAsync(IServiceProvider services, CancellationToken ct)
    {
        try
        {
            // Exceptions from shutdown bypass the filter and propagate to ExecuteAsync, which then
            // breaks the loop; other errors are logged by type name only.
            var report = await services.GetRequiredService<SupportAttachmentUploader>().UploadPendingAsync(ct);
            if (report.Uploaded > 0 || report.Skipped > 0)
                _logger.LogInformation("Destek ekleri: {Uploaded} yüklendi, {Skipped} bırakıldı, {Deferred} ertelendi.",
                    report.Uploaded, report.Skipped, report.Deferred);
        }
        catch (Exception ex) when (!ShutdownCancellation.IsShutdown(ex, ct))
        {
            _logger.LogWarning("Destek ekleri bu turda yüklenemedi ({Error}); sonraki tur yeniden dener.", ex.GetType().Name);
        }
    }

    private async Task PullConfigAsync(ConfigSyncService config, CancellationToken ct)
    {
        try
        {
            // Every exception is caught and logged with its message, so the tick continues to the
            // reset probe.
            var result = await config.PullAsync(ct);
            if (!result.NotModified)
                _logger.LogInformation("Periodic config pull applied a new snapshot (etag {ETag}).", result.ETag);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Periodic config pull failed (offline?): {Error}", ex.Message);
        }
    }

    private async Task ApplyPendingDataResetAsync(IServiceProvider services, CancellationToken ct)
    {
        // Bulutu bekleyen bir veri sıfırlaması için yoklar; sonucu çit izleyicisi (DataResetFenceMonitor) alır.
        try
        {
            // The probe's outcome is delivered straight to the shared fence monitor, which the
            // outbox branch later marks and clears.
            var cloud = services.GetRequiredService<ICloudClient>();
            await services.GetRequiredService<LocalDataResetService>()
                .ProbePendingAsync(cloud, _fence, ct);
        }
        catch (Exception ex) when (!ShutdownCancellation.IsShutdown(ex, ct))
        {
            _logger.LogWarning("Bekleyen veri sifirlamasi sorgulanamadi (cevrimdisi?): {Error}", ex.Message);
        }
    }

    private async Task SendHeartbeatAsync(IServiceProvider services, CancellationToken ct)
    {
        try
        {
            var db = services.GetRequiredService<EdgeDbContext>();
            var client = services.GetRequiredService<ICloudClient>();
            // Pending counts rows neither synced nor skipped; stuck counts every skipped row,
            // whether or not it was also synced.
            var pending = await db.Outbox.CountAsync(o => o.SyncedAt == null && o.SkippedAt == null, ct);
            var stuck = await db.Outbox.CountAsync(o => o.SkippedAt != null, ct);

            // Zero is reported when the path has no root or the drive cannot be read. Otherwise
            // bytes are converted to MiB, for example 5,368,709,120 bytes gives 5120.
            var diskFreeMb = 0L;
            try
            {
                var root = Path.GetPathRoot(AppContext.BaseDirectory);
                if (!string.IsNullOrEmpty(root))
                    diskFreeMb = new DriveInfo(root).AvailableFreeSpace / (1024 * 1024);
            }
            catch (Exception diskEx) when (diskEx is IOException or UnauthorizedAccessException or ArgumentException) { }

            // Never throws except on shutdown; a failure yields (null, 0), so the heartbeat still
            // goes out without console data.
            var consoleState = await BuildConsoleSnapshotAsync(services, ct);

            var consoleFacts = consoleState.consoles;
            var configSchemaVersion = consoleState.schemaVersion;

            // Falls back to "0.0.0" when the assembly carries no version.
            var heartbeat = new EdgeHeartbeatDto(
                typeof(SyncWorker).Assembly.GetName().Version?.ToString() ?? "0.0.0",
                pending,
                stuck,
                _logBuffer.Count,
                diskFreeMb,
                DateTimeOffset.UtcNow,
                consoleFacts,
                configSchemaVersion,
                BuildUpdateState(services),
                await services.GetRequiredService<SyncService>().SkippedSummaryAsync(ct),
                await SettingsService.LoyaltyPolicyVersionAsync(db, ct));

            var hb = await client.HeartbeatAsync(heartbeat, ct);
            // Skew is recorded only for an accepted reply that carries a server time, compared
            // against the local clock read after the reply arrives.
            if (hb is { Ok: true, ServerTime: { } serverTime })
            {
                _clockSkew.Record(serverTime, DateTimeOffset.UtcNow);
                if (_clockSkew.IsDrifted)
                    _logger.LogWarning(
                        "Makine saati buluttan {Skew:F1} dakika sapmis — faturalama ve 5651 kayitlari etkilenir, Windows saat esitlemesini kontrol edin.",
                        _clockSkew.Skew!.Value.TotalMinutes);
            }
        }
        catch (Exception ex)
        {
            // Logged at Debug, so an offline node does not flood the log every 60 s.
            _logger.LogDebug("Heartbeat failed (offline?): {Error}", ex.Message);
        }
    }

    /// <summary>
    /// Updater'ın günlüğünü heartbeat şekline çıkar; okunamazsa <c>null</c> — heartbeat güncelleme
    /// satırı olmadan gider.
    /// </summary>
    private EdgeUpdateStateDto? BuildUpdateState(IServiceProvider services)
    {
        try
        {
            var state = services.GetRequiredService<UpdateInstallJournal>().Read();
            // İndirilmiş paket hedef sürümü taşıyorsa onu raporla, yoksa günlükteki hedefi.
            var stagedVersion = UpdateDownloadService.ReadStagedInfo() is { } staged &&
                staged.TryGetProperty("targetVersion", out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
                    ? v.GetString()
                    : null;
            return new EdgeUpdateStateDto(
                stagedVersion ?? state.TargetVersion,
                state.LastAttemptAt,
                state.Result,
                state.Error,
                state.Attempts,
                UpdateInstallJournal.MaxAttempts);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug("Güncelleme durumu okunamadı, heartbeat güncellemesiz gidiyor: {Error}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Konsol özeti ve config şema sürümü (<see cref="ConsoleSnapshotBuilder"/>). Üretilemezse
    /// heartbeat konsolsuz gider; hiçbir özet hatası nabzı bloklamaz.
    /// </summary>
    private async Task<(IReadOnlyList<ConsoleSnapshotDto>? consoles, int schemaVersion)> BuildConsoleSnapshotAsync(
        IServiceProvider services, CancellationToken ct)
    {
        try
        {
            return await services
                .GetRequiredService<ConsoleSnapshotBuilder>().BuildAsync(ct);
        }
        catch (Exception ex) when (!ShutdownCancellation.IsShutdown(ex, ct))
        {
            _logger.LogWarning("Konsol özeti üretilemedi, heartbeat konsolsuz gidiyor: {Error}", ex.Message);
            // Schema version 0 is sent together with a null console list when the snapshot could
            // not be built.
            return (null, 0);
        }
    }
}
