/*
 * Runs a background loop that downloads and stages updates at a configured interval and launches
 * an install script when the install policy allows it. Startup stops early if no manifest URL is
 * configured or the interval is zero, then settles the journal's view of the previous attempt
 * before any new check. After a two-minute delay, each pass runs one check, then waits for either
 * the interval or the signal. A check stages a package through a scoped download service and hands
 * it to TryInstall. TryInstall builds the policy context from the journal, the attempt marker
 * file, the UI process state and `_attemptedThisRun`, which stays set for the rest of the process
 * lifetime. Shutdown cancellation propagates out of the loop, while other check failures are only
 * logged.
 */
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace RalteTor.Edge.Core;

/// <summary>
/// Otomatik güncelleme döngüsü. Belirli aralıklarla güncelleme denetler ve hazırlanan
/// paketi kurar. Kasa uygulaması kapanırken gelen sinyal denetimi erken tetikler.
///
/// Planlı kapanıştan gelen istisna denetim hatası sayılmaz; yutulmaz, yayılır.
/// </summary>
public sealed class UpdateScheduler : BackgroundService
{
    /// <summary>
    /// Lower bound applied in ResolveInterval, so a configured 0.1 hours (6 minutes) still waits 15
    /// minutes between checks.
    /// </summary>
    private static readonly TimeSpan MinInterval = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(2);

    private readonly IServiceProvider services;
    private readonly IConfiguration configuration;
    private readonly UpdateInstallJournal journal;
    private readonly UpdateCheckSignal signal;
    private readonly UpdateStagePaths paths;
    private readonly IUpdateInstallHost host;
    private readonly ILogger<UpdateScheduler> logger;

    /// <summary>Bu çalışmada (servis ömrü) kurulum denemesi yapıldı mı.</summary>
    private bool _attemptedThisRun;

    public UpdateScheduler(
        IServiceProvider services,
        IConfiguration configuration,
        UpdateInstallJournal journal,
        UpdateCheckSignal signal,
        UpdateStagePaths paths,
        IUpdateInstallHost host,
        ILogger<UpdateScheduler> logger)
    {
        this.services = services;
        this.configuration = configuration;
        this.journal = journal;
        this.signal = signal;
        this.paths = paths;
        this.host = host;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A blank manifest URL ends ExecuteAsync at once, so the hosted service stops without ever
        // checking.
        if (string.IsNullOrWhiteSpace(configuration["Update:ManifestUrl"]))
        {
            logger.LogInformation("Otomatik güncelleme kapalı: Update:ManifestUrl yapılandırılmamış.");
            return;
        }

        var interval = ResolveInterval();
        // Zero means the configuration asked for 0 or a negative value; any parse failure already
        // became 1 hour in ResolveInterval.
        if (interval <= TimeSpan.Zero)
        {
            logger.LogInformation("Otomatik güncelleme kapalı: Update:CheckIntervalHours = 0.");
            return;
        }

        // Runs before the first check so that markers from a failed attempt that may still be
        // retried are gone before the policy reads AttemptMarkerPresent.
        ResolvePreviousAttempt();

        // İlk denetim, servis tam oturunca kısa bir gecikmeyle yapılır.
        try
        {
            // Cancellation during the startup wait returns quietly instead of throwing out of the
            // service.
            await Task.Delay(StartupDelay, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            // Sits outside the try below, so a shutdown exception rethrown by CheckOnceAsync
            // leaves ExecuteAsync directly; the loop's catch only covers the wait.
            await CheckOnceAsync(stoppingToken);
            try
            {
                // True marks a manual trigger; false after the full interval also loops straight
                // into the next check.
                if (await signal.WaitAsync(interval, stoppingToken))
                {
                    logger.LogInformation("Güncelleme denetimi elle tetiklendi (kasa uygulaması kapanıyor).");
                    // Adds two seconds after a manual trigger, so the next check, and the UI
                    // polling in TryInstall, start after this pause.
                    await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>Bir önceki hazırlamanın sonucuna göre: kurulum sonucunu yorumla,
    /// başarısızsa işareti temizle (tekrar dene) ya da sınırı aştıysa elle bırak.</summary>
    private void ResolvePreviousAttempt()
    {
        // Only the four result strings below are handled; any other value falls through and leaves
        // markers untouched.
        var state = journal.ResolveOnStartup(CurrentVersion());
        switch (state.Result)
        {
            case "ok":
                logger.LogInformation(
                    "Önceki güncelleme başarıyla kurulmuş: v{Version}.", state.TargetVersion);
                break;

            case "failed":
                logger.LogWarning(
                    "Önceki güncelleme denemesi (v{Version}, {Attempts}. deneme) TUTMADI: {Error}",
                    state.TargetVersion, state.Attempts, state.Error);
                // With attempts left, deleting the marker makes AttemptMarkerPresent false on the
                // next Decide, which allows a retry; otherwise the marker stays and automatic
                // install remains blocked.
                if (journal.CanAttempt(state.TargetVersion))
                {
                    ClearAttemptMarker(state.TargetVersion);
                }
                else
                {
                    logger.LogWarning(
                        "v{Version} için {Max} deneme hakkı doldu; otomatik kurulum duruyor, elle kurulum gerekli.",
                        state.TargetVersion, UpdateInstallJournal.MaxAttempts);
                }
                break;

            case "pending":
                // A pending result with no running script does nothing here, so its marker is left
                // in place.
                if (journal.InstallScriptRunning())
                {
                    // Kurulum betiği sürüyor: sonucu o yazacak — araya girip işaret
                    // temizlemek aynı kurulumu ikinci kez başlatabilirdi.
                    logger.LogInformation(
                        "v{Version} kurulumu sürüyor; sonucu kurulum betiği yazacak.", state.TargetVersion);
                }
                break;

            case "none":
                // With no journal entry, markers for every version in the stage directory are
                // removed.
                ClearStaleAttemptMarkers();
                break;
        }
    }

    /// <summary>Günlük yokken aşamalama dizininde kalmış eski deneme işaretlerini temizler.</summary>
    private void ClearStaleAttemptMarkers()
    {
        try
        {
            var dir = paths.StageDirectory;
            if (!Directory.Exists(dir))
            {
                return;
            }

            // The wildcard matches the marker of every version; the first IO or permission error
            // stops the loop and leaves the remaining files.
            foreach (var marker in Directory.EnumerateFiles(dir, "install-attempted-*.marker"))
            {
                File.Delete(marker);
                logger.LogInformation("Eski kurulum deneme işareti temizlendi: {Marker}", Path.GetFileName(marker));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogDebug("Eski deneme işaretleri temizlenemedi: {Error}", ex.Message);
        }
    }

    /// <summary>
    /// Prefers the informational version, then the assembly version, then the literal 0.0.0 if
    /// neither is present.
    /// </summary>
    private static string CurrentVersion() =>
        typeof(UpdateScheduler).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(UpdateScheduler).Assembly.GetName().Version?.ToString()
        ?? "0.0.0";

    private void ClearAttemptMarker(string version)
    {
        try
        {
            var marker = paths.AttemptMarkerPath(version);
            if (File.Exists(marker))
            {
                File.Delete(marker);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogDebug("Deneme işareti silinemedi: {Error}", ex.Message);
        }
    }

    private async Task CheckOnceAsync(CancellationToken ct)
    {
        try
        {
            // A fresh scope per check means scoped dependencies of the download service are
            // disposed when each check ends.
            using var scope = services.CreateScope();
            var downloads = scope.ServiceProvider.GetRequiredService<UpdateDownloadService>();
            var stage = await downloads.DownloadAndStageAsync(ct);
            if (stage.Staged)
            {
                logger.LogInformation(
                    "Güncelleme hazırlandı: v{Version}{Mandatory}.",
                    stage.TargetVersion, stage.Mandatory ? " (ZORUNLU)" : "");
                // TryInstall runs synchronously inside this try, so its file write errors are
                // logged by the general catch below instead of stopping the loop.
                TryInstall(stage.TargetVersion, stage.Mandatory);
            }
            else
            {
                logger.LogDebug("Güncelleme yok/atlandı: {Reason}", stage.Reason);
            }
        }
        catch (Exception ex) when (ShutdownCancellation.IsShutdown(ex, ct))
        {
            // Planlı kapanış, "denetim başarısız" değil: yayılsın.
            throw;
        }
        catch (Exception ex)
        {
            // Ağ/disk/doğrulama — asla servisi düşürme: mevcut sürüm çalışmaya devam eder.
            logger.LogWarning(ex, "Güncelleme denetimi başarısız oldu; mevcut sürüm çalışmaya devam ediyor.");
        }
    }

    /// <summary>
    /// Hazırlanan paketi kurar: kurulum politikası izin verirse deneme işareti bırakılır
    /// ve kurulum betiği başlatılır.
    /// </summary>
    private void TryInstall(string version, bool mandatory)
    {
        var installDir = paths.InstallDirectory;
        var attemptMarker = paths.AttemptMarkerPath(version);
        // May be null; the policy receives this as ApplyScriptFound.
        var script = host.FindApplyScript();

        // The first decision uses a single UI snapshot; the retry below exists only for the two
        // UI-open reason codes.
        var decision = Decide(IsKasaUiRunning(installDir));

        // Kasa uygulaması kapanıyor olabilir: karar vermeden önce kısa aralıklarla bir kez daha yokla.
        var kasaOpenSorunu = decision.ReasonCode == "kasa-ui-open"
            || decision.ReasonCode == "kasa-ui-open-mandatory";
        if (kasaOpenSorunu)
        {
            const int yenidenDenemeAdedi = 3;
            const int yenidenDenemeBekleyisiMs = 1000;
            // Polls at most three times, a second apart, and stops as soon as the UI is gone, so
            // it blocks this thread for up to about three seconds before the second Decide.
            for (var i = 0; i < yenidenDenemeAdedi && IsKasaUiRunning(installDir); i++)
            {
                Thread.Sleep(yenidenDenemeBekleyisiMs);
            }
            decision = Decide(IsKasaUiRunning(installDir));
        }

        if (!decision.Install)
        {
            LogDeferral(version, decision);
            // The policy's Journal flag decides whether a deferral is also written to the journal;
            // it is logged either way.
            if (decision.Journal)
            {
                journal.RecordDeferred(version, decision.Message);
            }
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(attemptMarker)!);
        // The marker holds the UTC time in round-trip "O" format; its existence makes
        // AttemptMarkerPresent true on later decisions.
        File.WriteAllText(attemptMarker, DateTimeOffset.UtcNow.ToString("O"));
        // Set before launch, so every later Decide in this process sees AttemptedThisRun as true,
        // even for another version.
        _attemptedThisRun = true;

        // Deneme satırı betik BAŞLATILMADAN önce yazılır: betik hemen çökse bile deneme sayılır.
        journal.RecordAttempt(version);

        logger.LogInformation("v{Version} kuruluyor; servis kısa süre yeniden başlayacak.", version);
        // The marker path and per-version log path are passed to the script along with the local
        // API port read from configuration.
        host.Launch(new UpdateApplyLaunch(
            script!,
            installDir,
            true,
            attemptMarker,
            journal.LogPathFor(version),
            LocalApiPort.Resolve(configuration)));

        // A local function, so each call re-reads configuration, the journal, the marker file and
        // `_attemptedThisRun`; the second call after the retry sees current state rather than the
        // first snapshot.
        UpdateInstallDecision Decide(bool uiRunning) =>
            UpdateInstallPolicy.Decide(new UpdateInstallContext(
                AutoInstall: configuration.GetValue("Update:AutoInstall", true),
                Elevated: host.IsElevated,
                AttemptsLeft: journal.CanAttempt(version),
                AttemptedThisRun: _attemptedThisRun,
                AttemptMarkerPresent: File.Exists(attemptMarker),
                KasaUiRunning: uiRunning,
                ApplyScriptFound: script is not null,
                Mandatory: mandatory,
                InstallRunning: journal.InstallScriptRunning()));
    }

    /// <summary>
    /// Erteleme nedenini yapısal kodundan okur ve uygun günlük düzeyiyle yazar.
    /// </summary>
    private void LogDeferral(string version, UpdateInstallDecision decision)
    {
        // Case order matters: "already-attempted" with its marker already deleted goes to debug,
        // while the same code with the marker present falls to the warning group below.
        switch (decision.ReasonCode)
        {
            case "already-attempted" when !File.Exists(paths.AttemptMarkerPath(version)):
                logger.LogDebug("v{Version}: {Reason}", version, decision.Message);
                break;

            case "install-running":
                logger.LogInformation("v{Version}: {Reason}", version, decision.Message);
                break;

            case "already-attempted":
            case "attempts-exhausted":
            case "apply-script-missing":
            case "kasa-ui-open-mandatory":
                logger.LogWarning("v{Version}: {Reason}", version, decision.Message);
                break;

            default:
                logger.LogInformation("v{Version}: {Reason}", version, decision.Message);
                break;
        }
    }

    private static bool IsKasaUiRunning(string installDir)
    {
        // Every process returned here is disposed in the finally, including when the loop returns
        // early.
        var processes = Process.GetProcessesByName("RalteTor.Edge.UI");
        try
        {
            foreach (var process in processes)
            {
                string? path = null;
                try
                {
                    // Reading the main module can throw for processes the service cannot inspect;
                    // the catch turns any such error into a null path.
                    path = process.MainModule?.FileName;
                }
                catch
                {
                    path = null;
                }

                // Erişilemeyen yol (yetkisiz) varsayılan olarak "çalışıyor" sayılır:
                // yanlışlıkla sürüyor demek, açık bir arayüzü kapatmaktan ucuzdur.
                if (path is null || installDir is null || path.StartsWith(installDir, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
        finally
        {
            foreach (var process in processes)
            {
                process.Dispose();
            }
        }
    }

    /// <summary>
    /// Replaces every character except letters, digits, '-' and '.' with '_', so "1.2.3+abc/x"
    /// becomes "1.2.3_abc_x"; blank input is replaced by a fixed placeholder word first.
    /// </summary>
    public static string SanitiseVersion(string version)
    {
        var source = string.IsNullOrWhiteSpace(version) ? "bilinmeyen" : version;
        return new string(source.Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' ? c : '_').ToArray());
    }

    private TimeSpan ResolveInterval()
    {
        // Parsing uses the invariant culture, so "0.5" always means 30 minutes; a missing or
        // unparseable value defaults to 1 hour.
        if (!double.TryParse(
                configuration["Update:CheckIntervalHours"],
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var hours))
        {
            hours = 1;
        }

        // Zero or negative hours return TimeSpan.Zero, which ExecuteAsync treats as disabled.
        if (hours <= 0)
        {
            return TimeSpan.Zero;
        }

        var interval = TimeSpan.FromHours(hours);
        return interval < MinInterval ? MinInterval : interval;
    }
}
