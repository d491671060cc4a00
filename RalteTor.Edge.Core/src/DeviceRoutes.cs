using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using RalteTor.Edge.Core;
using RalteTor.Edge.Core.Consoles;
using RalteTor.Edge.Shared;

/// <summary>
/// Device and game-room till routes (/api/local): consoles, PSN accounts, gamepads, rentals,
/// device service and game exchange.
/// </summary>
public partial class Program
{
    /// <summary>
    /// The {id:long} constraints mean a non-numeric id matches no route and gets the routing 404,
    /// never reaching a service.
    /// </summary>
    internal static void MapDeviceRoutes(WebApplication app)
    {
        // ---- Consoles ----
        app.MapGet("/api/local/consoles", ListConsolesAsync);
        app.MapPost("/api/local/consoles/scan", RunConsoleDiscoveryAsync);
        app.MapPost("/api/local/consoles/probe", ProbeConsoleAsync);
        app.MapPut("/api/local/consoles/{id:long}/automation", UpdateConsoleAutomationAsync);
        app.MapGet("/api/local/consoles/{id:long}/commands", ListConsoleCommandsAsync);
        app.MapPost("/api/local/consoles/{id:long}/wake", WakeConsoleAsync);
        app.MapPut("/api/local/consoles/{id:long}/wake-credential", ImportConsoleCredentialAsync);
        app.MapDelete("/api/local/consoles/{id:long}/wake-credential", ClearConsoleCredentialAsync);

        // ---- PSN accounts ----
        app.MapGet("/api/local/psn-accounts", async (long? tableId, string? status, string? q, PsnAccountService s, CancellationToken ct) =>
            Results.Ok(await s.ListAsync(tableId, status, q, ct)));
        // Writes run through Guarded, so service errors become 400 or 404. Plain reads and the
        // bool-returning deletes are not wrapped, so their exceptions propagate.
        app.MapPost("/api/local/psn-accounts", (PsnAccountCreateDto dto, PsnAccountService s, CancellationToken ct) =>
            Guarded(async () => Results.Ok(await s.CreateAsync(dto, ct))));
        app.MapPut("/api/local/psn-accounts/{id:long}", (long id, PsnAccountUpdateDto dto, PsnAccountService s, CancellationToken ct) =>
            Guarded(async () => Results.Ok(await s.UpdateAsync(id, dto, ct))));
        // DeleteAsync reports a missing account with false, which becomes 404.
        app.MapDelete("/api/local/psn-accounts/{id:long}", async (long id, PsnAccountService s, CancellationToken ct) =>
            await s.DeleteAsync(id, ct) ? Results.Ok(new { ok = true }) : Results.NotFound());
        app.MapGet("/api/local/psn-accounts/by-table/{tableId:long}", async (long tableId, PsnAccountService s, CancellationToken ct) =>
            Results.Ok(await s.GetAccountsForTableAsync(tableId, ct)));
        app.MapPost("/api/local/psn-accounts/{id:long}/reveal", (long id, PsnAccountRevealRequest req, PsnAccountService s, CancellationToken ct) =>
            Guarded(async () => Results.Ok(await s.RevealAsync(id, req.Reason, ct))));

        // ---- Gamepads ----
        app.MapGet("/api/local/gamepads", async (long? tableId, string? status, string? q, GamepadAssetService s, CancellationToken ct) =>
            Results.Ok(await s.ListAsync(tableId, status, q, ct)));
        app.MapPost("/api/local/gamepads", (GamepadAssetCreateDto dto, GamepadAssetService s, CancellationToken ct) =>
            Guarded(async () => Results.Ok(await s.CreateAsync(dto, ct))));
        app.MapPost("/api/local/gamepads/batch", (GamepadBatchCreateDto dto, GamepadAssetService s, CancellationToken ct) =>
            Guarded(async () => Results.Ok(new { created = await s.BatchCreateAsync(dto, ct) })));
        app.MapPut("/api/local/gamepads/{id:long}", (long id, GamepadAssetUpdateDto dto, GamepadAssetService s, CancellationToken ct) =>
            Guarded(async () => Results.Ok(await s.UpdateAsync(id, dto, ct))));
        app.MapDelete("/api/local/gamepads/{id:long}", async (long id, GamepadAssetService s, CancellationToken ct) =>
            await s.DeleteAsync(id, ct) ? Results.Ok(new { ok = true }) : Results.NotFound());
        app.MapPost("/api/local/gamepads/confirm-count", (ShiftGamepadCountDto dto, GamepadAssetService s, CancellationToken ct) =>
            Guarded(async () => Results.Ok(new { ok = await s.ConfirmShiftCountAsync(dto, ct) })));
        app.MapGet("/api/local/gamepads/stats", async (GamepadAssetService s, CancellationToken ct) =>
            Results.Ok(await s.GetStatsAsync(ct)));
        app.MapPost("/api/local/gamepads/{id:long}/service", (long id, GamepadSendToServiceDto dto, GamepadAssetService s, CancellationToken ct) =>
            Guarded(async () => Results.Ok(await s.SendToServiceAsync(id, dto, ct))));
        app.MapGet("/api/local/gamepads/service-records", async (long? gamepadId, string? status, GamepadAssetService s, CancellationToken ct) =>
            Results.Ok(await s.ListServiceRecordsAsync(gamepadId, status, ct)));
        app.MapPost("/api/local/gamepads/service-records/{id:long}/return", (long id, GamepadReturnFromServiceDto dto, GamepadAssetService s, CancellationToken ct) =>
            Guarded(async () => Results.Ok(await s.ReturnFromServiceAsync(id, dto, ct))));

        // ---- Rentals ----
        app.MapGet("/api/local/devices", async (RentalService s, CancellationToken ct) => Results.Ok(await s.ListDevicesAsync(ct)));
        app.MapPost("/api/local/rentals", (RentRequest req, RentalService s, CancellationToken ct) =>
            Guarded(async () => Results.Ok(await s.RentAsync(req.DeviceId, req.CustomerName, req.Amount, req.DueMinutes, req.Phone, ct, req.IdNumber))));
        app.MapGet("/api/local/rentals/unpaid", async (RentalService s, CancellationToken ct) => Results.Ok(await s.ListUnpaidAsync(ct)));
        app.MapPost("/api/local/rentals/{id:long}/pay", (long id, MarkRentalPaidRequest req, RentalService s, CancellationToken ct) =>
            Guarded(async () => Results.Ok(await s.MarkPaidAsync(id, req.PaymentMethod ?? req.Method, ct))));
        app.MapPost("/api/local/rentals/{id:long}/return", (long id, ReturnRentalRequest req, RentalService s, CancellationToken ct) =>
            Guarded(async () => Results.Ok(await s.ReturnAsync(id, req.ExtraFee, req.ReturnCondition ?? req.Condition, ct))));

        // ---- Device service ----
        app.MapGet("/api/local/device-services", async (string? status, bool? openOnly, string? q, DeviceServiceService s, CancellationToken ct) =>
            Results.Ok(await s.ListAsync(ct, status, openOnly ?? false, q)));
        app.MapPost("/api/local/device-services", (CreateDeviceServiceRequest r, DeviceServiceService s, CancellationToken ct) =>
            Guarded(async () => Results.Ok(await s.CreateAsync(r.CustomerName, r.DeviceName, ct, r.CustomerPhone, r.DeviceType,
                r.SerialNumber, r.Problem, r.EstimatedCost, r.Notes))));
        app.MapGet("/api/local/device-services/stats", async (DeviceServiceService s, CancellationToken ct) => Results.Ok(await s.StatsAsync(ct)));
        // Soft-deleted tickets come back as null too, so they answer 404 here.
        app.MapGet("/api/local/device-services/{id:long}", async (long id, DeviceServiceService s, CancellationToken ct) =>
            await s.GetAsync(id, ct) is { } view ? Results.Ok(view) : Results.NotFound());
        // DeviceServiceService reports an unknown id with InvalidOperationException, so this route
        // answers 400 for it. An already deleted ticket gives 200.
        app.MapDelete("/api/local/device-services/{id:long}", (long id, DeviceServiceService s, CancellationToken ct) =>
            Guarded(async () => { await s.DeleteAsync(id, ct); return Results.Ok(new { id }); }));
        app.MapPost("/api/local/device-services/{id:long}/paid", (long id, DeviceServicePaidRequest req, DeviceServiceService s, CancellationToken ct) =>
            Guarded(async () => Results.Ok(await s.SetPaidAsync(id, req.IsPaid, ct))));
        app.MapPost("/api/local/device-services/{id:long}/status", (long id, DeviceServiceStatusRequest req, DeviceServiceService s, CancellationToken ct) =>
            Guarded(async () => Results.Ok(await s.UpdateStatusAsync(id, req.Status, ct, req.Note, req.FinalCost))));

        // ---- Game exchange ----
        app.MapGet("/api/local/games", async (GameExchangeService s, CancellationToken ct, string? q) =>
            Results.Ok(await s.CatalogueAsync(ct, q)));
        app.MapGet("/api/local/game-exchanges", async (GameExchangeService s, CancellationToken ct, string? q) =>
            Results.Ok(await s.ListAsync(ct, q, 200)));
        app.MapGet("/api/local/game-exchanges/{id:long}", async (long id, GameExchangeService s, CancellationToken ct) =>
            await s.GetAsync(id, ct) is { } exchange ? Results.Ok(exchange) : Results.NotFound());
        app.MapPost("/api/local/game-exchanges", (CreateGameExchangeRequest req, GameExchangeService s, CancellationToken ct) =>
            Guarded(async () => Results.Ok(await s.CreateAsync(req.Items, ct, req.CustomerName, req.CustomerPhone, req.PaymentMethod, req.Notes))));
    }

    /// <summary>A refused input comes back as 400 and an unknown record as 404, each with its message.</summary>
    static async Task<IResult> Guarded(Func<Task<IResult>> action)
    {
        // Only these three exception types are translated. Anything else, cancellation included,
        // is not caught and propagates to the host.
        try { return await action(); }
        catch (KeyNotFoundException ex) { return Results.NotFound(new { error = ex.Message }); }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        { return Results.BadRequest(new { error = ex.Message }); }
    }
}

namespace RalteTor.Edge.Core
{
    public static class DeviceServices
    {
        /// <summary>Services behind the device routes, the console queue worker included.</summary>
        public static IServiceCollection AddDeviceServices(this IServiceCollection services)
        {
            // TryAdd keeps any registration made before this call, so a host or test can supply
            // its own clock, fallback or UDP channel first.
            services.TryAddSingleton(TimeProvider.System);
            services.TryAddSingleton(ConsoleDiscoveryFallback.Disabled);
            services.TryAddSingleton<IUdpDatagramChannel, UdpDatagramChannel>();
            // TryAddEnumerable adds each adapter type at most once, even if this method runs
            // twice.
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IConsoleAdapter, Ps4ConsoleAdapter>());
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IConsoleAdapter, Ps5ConsoleAdapter>());
            // One wake adapter per family a discovered console carries.
            foreach (var family in new[] { ConsoleFamily.Ps4, ConsoleFamily.Ps5 })
                services.AddSingleton<IConsoleCommandAdapter>(sp => new DdpWakeCommandAdapter(family,
                    sp.GetRequiredService<IUdpDatagramChannel>(), sp.GetRequiredService<ILogger<DdpWakeCommandAdapter>>()));
            services.TryAddScoped<ConsoleSettingsProvider>();
            services.TryAddScoped<ConsoleDiscoveryService>();
            // This forwards to the scoped ConsoleDiscoveryService, so within a scope both names
            // resolve to the same instance.
            services.TryAddScoped<IConsolePowerObserver>(sp => sp.GetRequiredService<ConsoleDiscoveryService>());
            services.TryAddScoped<ConsoleCommandService>();
            services.TryAddScoped<ConsoleCredentialService>();
            services.TryAddScoped<ConsoleManagementService>();
            services.TryAddScoped<ConsoleCloudCommands>();
            services.TryAddScoped<ConsoleAutomationHook>();
            services.TryAddScoped<ConsoleSnapshotBuilder>();
            // A hosted service lives in the root provider, so it cannot take the scoped services
            // above by constructor injection.
            services.AddHostedService<ConsoleCommandWorker>();
            services.TryAddScoped<PsnAccountService>();
            services.TryAddScoped<GamepadAssetService>();
            services.TryAddScoped<RentalService>();
            services.TryAddScoped<DeviceServiceService>();
            services.TryAddScoped<GameExchangeService>();
            services.TryAddScoped<ClosedModuleRecordService>();
            return services;
        }
    }
}
