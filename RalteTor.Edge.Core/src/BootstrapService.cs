using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using RalteTor.Edge.Sync;

namespace RalteTor.Edge.Core;

/// <summary>What one start-up bootstrap did.</summary>
public sealed record BootstrapResult(string? DataSource, IReadOnlyList<string> AppliedMigrations, bool CloudPaired);

/// <summary>
/// Start-up work, run once per boot and safe to repeat: applies the Data migrations to the SQLite
/// file and loads the stored cloud token into the token cache the cloud client reads.
/// </summary>
public sealed class BootstrapService(EdgeDbContext db, IEdgeTokenStore tokens, ReportOptions reportOptions)
{
    /// <summary>The steps this run took, in order (read after <see cref="RunAsync"/>).</summary>
    public IReadOnlyList<string> Steps => _steps;
    private readonly List<string> _steps = [];

    public async Task<BootstrapResult> RunAsync(CancellationToken ct)
    {
        var pending = (await db.Database.GetPendingMigrationsAsync(ct)).ToList();
        await db.Database.MigrateAsync(ct);
        _steps.Add($"migrations: {pending.Count} applied");

        // The token is stored protected (SecretProtector); an unreadable one leaves the edge unpaired.
        var stored = (await db.Meta.FindAsync([CloudPairingService.TokenKey], ct))?.Value;
        var token = SecretProtector.Unprotect(stored);
        tokens.SetCache(token);
        _steps.Add(string.IsNullOrWhiteSpace(token) ? "cloud: not paired" : "cloud: token loaded");

        // The business day pulled with the settings last time holds until the next pull.
        if (int.TryParse((await db.Meta.FindAsync([SettingsKeys.BusinessDayStartHourMetaKey], ct))?.Value, out var hour)) reportOptions.DayCutoverHour = hour;
        reportOptions.TrySetTimeZone((await db.Meta.FindAsync([SettingsKeys.TimezoneMetaKey], ct))?.Value);

        return new BootstrapResult(db.Database.GetDbConnection().DataSource, pending, !string.IsNullOrWhiteSpace(token));
    }
}
