using System.Runtime.Versioning;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace RalteTor.Edge.Core;

/// <summary>
/// Veri dosyalarinin ACL'ini arka planda tekrar tekrar dar seviyeye ceker.
/// Acilista bir kez, sonra on dakikada bir tam ACL'i idempotent olarak
/// geri kurar.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DataFileAclHardener : Microsoft.Extensions.Hosting.BackgroundService
{
    /// <summary>
    /// ACL tazelemesi on dakikada.
    /// </summary>
    public static readonly System.TimeSpan Interval = System.TimeSpan.FromMinutes(10d);
    private DataFileAclTargets targets;
    private Microsoft.Extensions.Logging.ILogger<DataFileAclHardener> log;

    public DataFileAclHardener(DataFileAclTargets targets, Microsoft.Extensions.Logging.ILogger<DataFileAclHardener> log) { this.targets = targets; this.log = log; }

    /// <summary>Hosted servisi DI'a kaydeder.</summary>
    public static void Register(Microsoft.Extensions.DependencyInjection.IServiceCollection services, DataFileAclTargets targets)
    {
        services.AddHostedService(sp => new DataFileAclHardener(targets, sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<DataFileAclHardener>>()));
    }

    /// <summary>Acilis + on dakikalik periyotlar; host kapandiginda iptal dongüyü keser.</summary>
    protected override async System.Threading.Tasks.Task ExecuteAsync(System.Threading.CancellationToken stoppingToken)
    {
        // Runs once before the first wait so files are narrowed at startup, not ten minutes later.
        RunOnce();
        using var timer = new System.Threading.PeriodicTimer(Interval);
        // WaitForNextTickAsync throws OperationCanceledException when the host stops, which ends
        // the loop; a slow pass delays the next tick rather than overlapping it.
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            RunOnce();
        }
    }

    private void RunOnce()
    {
        // Any exception is only logged so one failed pass never stops the service; the next tick
        // retries.
        try
        {
            var report = DataFileAcl.Apply(targets);
            // Logs only when something changed, so idempotent passes over already narrowed paths
            // stay quiet.
            if (report.Hardened > 0)
            {
                log.LogInformation(
                    "Veri dosyasi izinleri daraltildi: {Hardened} yol (zaten dar: {Already}).",
                    report.Hardened,
                    report.AlreadyHardened);
            }
            // Each path that could not be narrowed is logged separately, without aborting the
            // others.
            foreach (var failure in report.Failures)
            {
                log.LogWarning("Veri dosyasi izni daraltilamadi: {Failure}", failure);
            }
        }
        catch (System.Exception exception)
        {
            log.LogWarning(exception, "Veri dosyasi izinleri uygulanamadi.");
        }
    }
}
