/*
 * Background service that calls BackupService.CreateBackup with reason "scheduled" once per
 * configured number of hours until the host stops, and logs each result.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace RalteTor.Edge.Core;

/// <summary>Periyodik otomatik yedek (Backup:IntervalHours saatlik tur; 0 → kapalı).</summary>
public sealed class BackupScheduler : BackgroundService
{
    private readonly BackupService _backup;
    private readonly ILogger<BackupScheduler> _log;
    private readonly int _intervalHours;

    public BackupScheduler(BackupService backup, ILogger<BackupScheduler> log, int intervalHours)
    {
        _backup = backup;
        _log = log;
        _intervalHours = intervalHours;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Zero or negative intervals disable scheduling: the method returns and the service does
        // nothing further.
        if (_intervalHours <= 0)
        {
            _log.LogInformation("Scheduled backup disabled (Backup:IntervalHours=0).");
            return;
        }

        _log.LogInformation("Scheduled backup every {Hours}h.", _intervalHours);
        // The first tick comes one full interval after start, so no backup is taken at startup.
        using var timer = new PeriodicTimer(TimeSpan.FromHours(_intervalHours));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            try
            {
                var info = _backup.CreateBackup("scheduled");
                _log.LogInformation("Scheduled backup {File} ({Size} bytes, integrity {Ok}).",
                    info.FileName, info.SizeBytes, info.IntegrityOk);
            }
            catch (Exception ex)
            {
                // A failed backup is only logged; the loop keeps waiting for the next tick.
                _log.LogError(ex, "Scheduled backup failed.");
            }
        }
    }
}
