using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core.Consoles;

public sealed record ConsoleAutomationUpdate(long? TableId, bool AutomationEnabled, bool WakeOnSessionStart);

/// <summary>Panel and cloud actions on a known console: table binding, automation flags and wakes.</summary>
public sealed class ConsoleManagementService(EdgeDbContext db, ConsoleCommandService commands,
    ConsoleDiscoveryService discovery, TimeProvider clock)
{
    private static readonly TimeSpan WakeTtl = TimeSpan.FromMinutes(2);

    public async Task<ConsoleView?> UpdateAutomationAsync(long consoleId, ConsoleAutomationUpdate update, CancellationToken ct)
    {
        var device = await db.Consoles.FirstOrDefaultAsync(c => c.Id == consoleId, ct);
        if (device is null)
            return null;
        // Any change moves the epoch on, which cancels commands queued under the old setting.
        if (device.TableId != update.TableId || device.AutomationEnabled != update.AutomationEnabled
            || device.WakeOnSessionStart != update.WakeOnSessionStart)
            device.AutomationEpoch++;
        device.TableId = update.TableId;
        device.AutomationEnabled = update.AutomationEnabled;
        device.WakeOnSessionStart = update.WakeOnSessionStart;
        await db.SaveChangesAsync(ct);
        return (await discovery.ListAsync(ct)).FirstOrDefault(v => v.Id == consoleId);
    }

    public async Task<IReadOnlyList<LocalConsoleCommand>> RecentCommandsAsync(long consoleId, int take, CancellationToken ct) =>
        await db.ConsoleCommands.AsNoTracking()
            .Where(c => c.ConsoleDeviceId == consoleId)
            .OrderByDescending(c => c.Id)
            .Take(take)
            .ToListAsync(ct);

    /// <summary>A wake asked for from the panel; one click per second at most makes one command.</summary>
    public Task<ConsoleCommandEnqueueResult> EnqueueManualWakeAsync(long consoleId, string? actor, CancellationToken ct) =>
        commands.EnqueueAsync(new ConsoleCommandRequest(consoleId, ConsoleCommandKind.Wake, ConsoleCommandSource.Panel,
            $"console:wake:{consoleId}:panel:{clock.GetUtcNow().ToUnixTimeSeconds()}", WakeTtl, CreatedBy: actor), ct);

    /// <summary>A wake sent by the cloud; a redelivered cloud command keeps its first key.</summary>
    public Task<ConsoleCommandEnqueueResult> EnqueueCloudWakeAsync(long consoleId, long cloudCommandId, string actor, CancellationToken ct) =>
        commands.EnqueueAsync(new ConsoleCommandRequest(consoleId, ConsoleCommandKind.Wake, ConsoleCommandSource.Cloud,
            $"console:wake:cloud:{cloudCommandId}", WakeTtl, CreatedBy: actor, CloudCommandId: cloudCommandId), ct);
}
