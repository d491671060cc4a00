using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RalteTor.Edge.Core;
using RalteTor.Edge.Sync;

/// <summary>
/// What the start needs beside the registrations in Program.cs: the cloud token cache, the agent
/// channel (nonces, pairing, poll) and the terminals view, and their routes.
/// </summary>
public partial class Program
{
    static void AddStartServices(IServiceCollection services, string coreRoot)
    {
        // Windows only: the data files' ACL is narrowed at start and every ten minutes.
        if (OperatingSystem.IsWindows())
            DataFileAclHardener.Register(services, DataFileAcl.TargetsFor(Path.Combine(coreRoot, "Data", "raltetor.db"),
                Path.Combine(coreRoot, "Backups"), Path.Combine(coreRoot, "Logs"), Directory.GetParent(coreRoot)?.FullName,
                Path.Combine(coreRoot, "Data", "support-attachments")));
        services.AddHostedService(sp => new AppSettingsUpgradeSnapshot(AppContext.BaseDirectory,
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<AppSettingsUpgradeSnapshot>>()));
        services.AddSingleton<BootstrapSummaryReporter>();
        services.AddSingleton<IEdgeTokenStore, EdgeTokenStore>();
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<RemoteSessionStore>();
        services.AddScoped<TableSectionGuard>();
        services.AddScoped<CloudPairingService>();
        // A nonce is accepted once per process; the window (HmacSigner.MaxSkew) is shorter than its retention.
        services.AddSingleton<INonceStore, InMemoryNonceStore>();
        services.AddScoped<AgentService>();
        services.AddScoped<TerminalStateService>();
        // SyncWorker's own dependencies and the services it resolves each tick.
        services.AddSingleton<ClockSkewMonitor>();
        services.AddSingleton<InMemoryLogBuffer>();
        services.AddSingleton<ConfigPullRequest>();
        services.AddScoped<SyncService>();
        services.AddScoped<LocalDataResetService>();
        // Updates: packages are verified against Update:PublicKeyPem; without a key none verifies.
        services.AddSingleton<IUpdateSignatureVerifier>(sp =>
            sp.GetRequiredService<IConfiguration>()["Update:PublicKeyPem"] is { Length: > 0 } pem
                ? new RsaSignatureVerifier(pem) : new StubSignatureVerifier());
        services.AddSingleton<UpdateService>();
        services.AddSingleton(UpdateStagePaths.Default);
        services.AddSingleton<UpdateInstallJournal>();
        services.AddSingleton<UpdateCheckSignal>();
        services.AddSingleton<IUpdateInstallHost, PowerShellUpdateInstallHost>();
        services.AddScoped<UpdateDownloadService>();
        services.AddScoped<UpdateInstallNowService>();
        services.AddHostedService<UpdateScheduler>();
    }

    static void MapStartRoutes(WebApplication app)
    {
        // The UI reads the running version here after an update.
        var version = typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                      ?? typeof(Program).Assembly.GetName().Version?.ToString();
        app.MapGet("/health", () => Results.Ok(new { ok = true, service = "RalteTor.Edge", version }));
        app.MapStatusEndpoints();

        // The agent signs its calls (HMAC, Agent.Protocol); these live outside /api/local.
        app.MapPost("/api/agent/pair", PairAgentAsync);
        app.MapPost("/api/agent/heartbeat", AgentHeartbeatAsync);
        app.MapPost("/api/agent/poll", PollAgentCommandsAsync);

        app.MapGet("/api/local/terminals", async (TerminalStateService s, CancellationToken ct) =>
            Results.Ok(await s.GetAllAsync(ct)));
        app.MapGet("/api/local/terminals/{stationId:long}", async (long stationId, TerminalStateService s, CancellationToken ct) =>
            await s.GetAsync(stationId, ct) is { } state ? Results.Ok(state) : Results.NotFound());
        app.MapPut("/api/local/terminals/{stationId:long}/status", async (long stationId, TerminalStatusRequest req, TerminalStateService s, CancellationToken ct) =>
            Results.Ok(await s.ForceStatusAsync(stationId, req.Status, ct)));
        app.MapPost("/api/local/terminals/{stationId:long}/commands", async (long stationId, TerminalCommandRequest req, AgentService agents, CancellationToken ct) =>
        {
            var command = await agents.QueueStationCommandAsync(stationId, req.Kind, req.Message, ct);
            return Results.Ok(new { command.Id, command.Kind, command.PayloadJson, command.CreatedAt });
        });
    }
}
