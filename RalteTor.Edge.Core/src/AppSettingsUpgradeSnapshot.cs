/*
 * Hosted service that copies appsettings.json from the given base directory to a snapshot file
 * beside it, once when the host starts and again when it stops, overwriting any earlier snapshot.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace RalteTor.Edge.Core;

/// <summary>Başlangıçta ve kapanışta appsettings.json'u aynı dizine
/// appsettings.service-snapshot.json olarak kopyalar; kaynak dosya yoksa bir şey yapmaz.</summary>
public sealed class AppSettingsUpgradeSnapshot : IHostedService
{
    public const string SnapshotFileName = "appsettings.service-snapshot.json";

    private readonly string _appBase;
    private readonly ILogger<AppSettingsUpgradeSnapshot> _log;

    public AppSettingsUpgradeSnapshot(string appBase, ILogger<AppSettingsUpgradeSnapshot> log)
    {
        _appBase = appBase;
        _log = log;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        Write();
        return Task.CompletedTask;
    }

    // Kapanışta da yazılır.
    public Task StopAsync(CancellationToken cancellationToken)
    {
        Write();
        return Task.CompletedTask;
    }

    private void Write()
    {
        // If appsettings.json is absent, neither call creates or changes the snapshot.
        var src = Path.Combine(_appBase, "appsettings.json");
        if (!File.Exists(src))
        {
            return;
        }

        try
        {
            File.Copy(src, Path.Combine(_appBase, SnapshotFileName), overwrite: true);
        }
        catch (IOException ex)
        {
            // Ayar kopyası best-effort; yazılamaması süreci durdurmaz.
            _log.LogWarning("Ayar kopyası yazılamadı ({File}): {Error}", SnapshotFileName, ex.Message);
        }
        catch (UnauthorizedAccessException ex)
        {
            // Access denial is logged the same way as I/O errors; other exception types are not
            // caught and propagate out of StartAsync or StopAsync.
            _log.LogWarning("Ayar kopyası yazılamadı ({File}): {Error}", SnapshotFileName, ex.Message);
        }
    }
}
