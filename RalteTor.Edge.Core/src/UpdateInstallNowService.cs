/*
 * Decides whether a staged update package can be installed now and, when asked with consent,
 * starts the external apply script that installs it. Assess only reads the staged record and runs
 * the shared FindServiceBlock checks. TryStart runs the consent policy, the same checks and a
 * fresh package verification, then writes an attempt marker, journals the attempt and launches the
 * script. All of TryStart runs under one static lock, so two concurrent requests in the process
 * cannot both pass the checks and launch. Expected refusals come back as string codes in the
 * result rather than as exceptions.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

public sealed class UpdateInstallNowService
{
    /// <summary>
    /// FindServiceBlock returns NotElevated, ApplyScriptMissing, NotNewer, InstallPending and
    /// AttemptsExhausted; TryStart itself returns PackageInvalid and LaunchFailed, and Started
    /// marks a successful launch.
    /// </summary>
    public const string NotElevated = "not-elevated";
    public const string ApplyScriptMissing = "apply-script-missing";
    public const string InstallPending = "install-pending";
    public const string AttemptsExhausted = "attempts-exhausted";
    public const string NotNewer = "not-newer";
    public const string PackageInvalid = "package-invalid";
    public const string LaunchFailed = "launch-failed";
    public const string Started = "started";

    /// <summary>
    /// Static, so it is shared by every instance and serializes the whole check-then-launch
    /// sequence across the process, not just per instance.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>Bu sürecin başlangıç zamanı.</summary>
    private static readonly DateTimeOffset ProcessStartedAt = new(Process.GetCurrentProcess().StartTime);

    /// <summary>Sonuçlanmamış bir kurulumun terk edilmiş sayılacağı süre.</summary>
    public static readonly TimeSpan AbandonedAfter = TimeSpan.FromMinutes(15);

    private readonly UpdateStagePaths paths;
    private readonly UpdateInstallJournal journal;
    private readonly UpdateService updates;
    private readonly IUpdateInstallHost host;
    private readonly IConfiguration configuration;
    private readonly ILogger<UpdateInstallNowService> logger;

    public UpdateInstallNowService(UpdateStagePaths paths, UpdateInstallJournal journal,
        UpdateService updates, IUpdateInstallHost host, IConfiguration configuration,
        ILogger<UpdateInstallNowService> logger)
    {
        this.paths = paths;
        this.journal = journal;
        this.updates = updates;
        this.host = host;
        this.configuration = configuration;
        this.logger = logger;
    }

    /// <summary>
    /// Şu an uygulanabilir bir güncelleme var mı + varsa kurulabilir mi.
    /// Herhangi bir şeyi DEĞİŞTİRMEZ — denetim yalnızca okur.
    /// </summary>
    public UpdateInstallReadiness Assess(string currentVersion)
    {
        // The log path is resolved before the null check, so even the nothing-staged answer
        // carries whatever LogPathFor returns for a null version.
        var record = paths.ReadStagedRecord();
        var logPath = journal.LogPathFor(record?.TargetVersion);
        if (record is null)
        {
            return new UpdateInstallReadiness(false, null, false, null, false,
                "nothing-staged", "Kurulacak hazır bir güncelleme yok.", logPath);
        }

        // Installable exactly when no service blocker is found; consent and floor counts (open
        // sessions, orders, outbox) are not considered here, only in TryStart.
        var (blocker, blockMessage) = FindServiceBlock(record, currentVersion);
        return new UpdateInstallReadiness(true, record.TargetVersion, record.Mandatory,
            record.SourceRevision, blocker is null, blocker, blockMessage, logPath);
    }

    /// <summary>
    /// Onaylı kurulum isteği için tek kurulum girişi. Marker oluşturma + journal + Launch aynı kilidin içinde.
    /// Onay kodlarının tablosu: <see cref="UpdateWindowPolicy.EvaluateInstallRequest"/>.
    /// </summary>
    public UpdateInstallNowResult TryStart(UpdateInstallConsent consent, bool confirmOpenSessions,
        UpdateFloorState floor, string currentVersion)
    {
        lock (Gate)
        {
            // Re-read inside the lock so the decision uses the staged state at launch time, not a
            // value an earlier Assess saw.
            var record = paths.ReadStagedRecord();
            var decision = UpdateWindowPolicy.EvaluateInstallRequest(consent, record is not null,
                record?.Mandatory ?? false, floor.OpenSessions, floor.OpenOrders, floor.PendingOutbox,
                confirmOpenSessions);
            // The record null check keeps the rest of the method free of null handling; only
            // policy refusals pass NeedsOpenSessionConsent, so the caller can ask for open-session
            // confirmation.
            if (!decision.Allowed || record is null)
                return Refused(decision.Code, decision.Message, record?.TargetVersion, decision.NeedsOpenSessionConsent);

            var (blocker, blockMessage) = FindServiceBlock(record, currentVersion);
            if (blocker is not null)
                return Refused(blocker, blockMessage, record.TargetVersion);

            // Kayıt indirmeden sonra değişmiş olabileceği için paket kurulumdan hemen önce yeniden doğrulanır.
            var packageWarning = VerifyStagedPackage(record);
            if (packageWarning is not null)
            {
                logger.LogWarning("v{Version} kurulmadı: stage edilmiş paket yeniden doğrulanamadı — {Error}",
                    record.TargetVersion, packageWarning);
                return Refused(PackageInvalid, packageWarning, record.TargetVersion);
            }

            // FindServiceBlock just returned no blocker, which includes a non-null FindApplyScript
            // result.
            var scriptPath = host.FindApplyScript();
            var marker = paths.AttemptMarkerPath(record.TargetVersion);
            var logPath = journal.LogPathFor(record.TargetVersion);

            // The marker holds the UTC write time in round-trip "O" format and is handed to the
            // script as AttemptMarker.
            Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
            File.WriteAllText(marker, DateTimeOffset.UtcNow.ToString("O"));
            // The attempt is journaled before the launch, so it stays recorded even if the launch
            // throws; that path adds a deferred entry instead of removing it.
            journal.RecordAttempt(record.TargetVersion);

            try
            {
                host.Launch(new UpdateApplyLaunch(scriptPath, paths.InstallDirectory, Unattended: false,
                    AttemptMarker: marker, LogPath: logPath, HealthPort: LocalApiPort.Resolve(configuration)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or Win32Exception or InvalidOperationException)
            {
                // On one of the four caught launch errors the marker is removed and the failure
                // journaled as deferred; any other exception type propagates and leaves the marker
                // in place.
                TryDelete(marker);
                journal.RecordDeferred(record.TargetVersion, "Kurulum betiği başlatılamadı: " + ex.Message);
                logger.LogWarning(ex, "v{Version} kurulum betiği başlatılamadı.", record.TargetVersion);
                return Refused(LaunchFailed, "Kurulum başlatılamadı: " + ex.Message, record.TargetVersion);
            }

            logger.LogInformation("v{Version} kasiyer/pencere onayıyla kuruluyor ({Consent}, açık masa {Sessions}); servis kısa süre yeniden başlayacak.",
                record.TargetVersion, consent, floor.OpenSessions);
            // Only the success result carries the log path; Refused always passes null.
            return new UpdateInstallNowResult(true, Started, decision.Message, record.TargetVersion, logPath, false);
        }
    }

    /// <summary>
    /// Consent-independent checks in this order: elevation, apply script presence, target newer
    /// than running, then the journal state for this version. The first failing check wins, and
    /// (null, null) means no blocker.
    /// </summary>
    private (string? Code, string? Message) FindServiceBlock(StagedPackageRecord record, string currentVersion)
    {
        if (!host.IsElevated)
            return (NotElevated,
                "Kasa servisi yönetici yetkisiyle çalışmıyor (taşınabilir kurulum); kurulum yönetici onayıyla elle yapılmalı.");

        if (host.FindApplyScript() is null)
            return (ApplyScriptMissing, "apply-staged-update.ps1 bulunamadı; kurulum yapılamaz.");

        var target = SemVer.Parse(record.TargetVersion);
        var current = SemVer.Parse(currentVersion);
        // An unparsable version on either side counts as not newer; for example target 1.4.0
        // against current 1.4.0 compares 0 and is refused, while 1.4.1 against 1.4.0 passes.
        if (target is null || current is null || target.CompareTo(current) <= 0)
            return (NotNewer,
                "Hazır paket (v" + record.TargetVersion + ") çalışan sürümden yeni değil; kurulmayacak.");

        // The journal state is resolved with this process's start time, the current UTC time and
        // the 15-minute AbandonedAfter window.
        var state = journal.ResolveAbandoned(ProcessStartedAt, DateTimeOffset.UtcNow, AbandonedAfter);
        // Pending and attempt-limit blocks apply only when the journal's target matches this
        // record's version, compared case-insensitively. A journal about another version never
        // blocks.
        if (string.Equals(state.TargetVersion, record.TargetVersion, StringComparison.OrdinalIgnoreCase))
        {
            if (state.Result == "pending")
                return (InstallPending, "Kurulum zaten başlatıldı; sonuç servis yeniden açılınca belli olur.");
            if (!journal.CanAttempt(record.TargetVersion))
                return (AttemptsExhausted,
                    $"v{record.TargetVersion} için 3 kurulum denemesi tutmadı; destekle elle kurulum gerekli.");
        }

        return (null, null);
    }

    /// <summary>
    /// Stage edilmiş paketin varlığını, boyutunu ve SHA-256/imzasını yeniden denetler; sorun yoksa null döner.
    /// </summary>
    private string? VerifyStagedPackage(StagedPackageRecord record)
    {
        // A record without a signature is refused before the file is touched.
        if (string.IsNullOrWhiteSpace(record.Signature))
            return "Stage kaydında imza yok (paketi eski bir sürüm hazırlamış); bir sonraki denetimde yeniden doğrulanacak.";

        try
        {
            var info = new FileInfo(paths.PackagePath);
            if (!info.Exists)
                return "Stage edilmiş paket dosyası yok.";
            // Existence and length are checked first, so a missing or wrong-sized package is
            // refused without reading the whole file into memory.
            if (info.Length != record.SizeBytes)
                return "Stage edilmiş paketin boyutu kayıtla uyuşmuyor.";

            var bytes = File.ReadAllBytes(paths.PackagePath);
            // An UpdateRelease is rebuilt from the stored record so UpdateService.VerifyPackage
            // can check the bytes against the recorded SHA-256 and signature. The empty strings
            // and null fill fields the record does not store.
            var release = new UpdateRelease(record.TargetVersion, "", "", record.Sha256, record.Signature,
                record.SizeBytes, record.Mandatory, null, record.SourceRevision);
            return updates.VerifyPackage(bytes, release)
                ? null
                : "Stage edilmiş paket doğrulanamadı (SHA-256/imza uyuşmuyor); kurulmayacak.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Read failures become warning text like the other checks, so TryStart reports
            // PackageInvalid instead of throwing.
            return "Stage edilmiş paket okunamadı: " + ex.Message;
        }
    }

    /// <summary>
    /// Refusals never carry a log path; needsConsent defaults to false and is set only by the
    /// policy refusal in TryStart.
    /// </summary>
    private static UpdateInstallNowResult Refused(string? code, string? message, string? version, bool needsConsent = false) =>
        new(false, code, message, version, null, needsConsent);

    /// <summary>
    /// IO and access errors on delete are swallowed, so a failed cleanup cannot replace the launch
    /// failure TryStart is about to report.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
