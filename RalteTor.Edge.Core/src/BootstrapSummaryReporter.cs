using Microsoft.Extensions.Logging;

namespace RalteTor.Edge.Core;

/// <summary>Writes the start-up bootstrap summary to the log.</summary>
public sealed class BootstrapSummaryReporter(ILogger<BootstrapSummaryReporter> log)
{
    public void Report(BootstrapResult result, IReadOnlyList<string> steps)
    {
        // One summary line is written, then one line per step in the order the bootstrap recorded
        // them.
        log.LogInformation("Bootstrap: veritabanı {DataSource}, {Count} migration uygulandı, bulut eşli: {Paired}.",
            result.DataSource, result.AppliedMigrations.Count, result.CloudPaired);
        foreach (var step in steps) log.LogInformation("Bootstrap: {Step}", step);
    }
}
