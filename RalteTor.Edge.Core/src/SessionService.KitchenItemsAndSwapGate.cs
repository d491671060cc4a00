/*
 * Moves a session's unfinished kitchen items to a terminal status and queues one sync message for
 * each, and provides a gate that lets one caller at a time hold a lease, which is released by
 * disposing it.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

public sealed partial class SessionService
{
    /// <summary>
    /// Lleva a estado terminal los ítems de cocina aún pendientes o en preparación de la sesión y
    /// encola el cambio de cada uno para la sincronización.
    /// </summary>
    private async Task CloseOpenKitchenItemsAsync(long sessionId, string terminalStatus, CancellationToken ct)
    {
        // The join supplies each order's LocalUuid for the payload; only "pending" and "preparing"
        // items match, so items already in a terminal status are left alone.
        var openItems = await (
            from item in db.OrderItems
            join order in db.Orders on item.OrderId equals order.Id
            where order.SessionId == sessionId && (item.KitchenStatus == "pending" || item.KitchenStatus == "preparing")
            select new { Item = item, OrderUuid = order.LocalUuid })
            .ToListAsync(ct);

        foreach (var entry in openItems)
        {
            entry.Item.KitchenStatus = terminalStatus;
            // For example, item 42 with status "cancelled" gets the key "kitem-42-cancelled" and
            // the reason "session_cancelled"; any other status gives "session_closed".
            Enqueue(
                $"kitem-{entry.Item.Id}-{terminalStatus}",
                "kitchen.item_status",
                new
                {
                    itemId = entry.Item.Id,
                    orderId = entry.Item.OrderId,
                    orderUuid = entry.OrderUuid,
                    status = terminalStatus,
                    reason = "session_" + (terminalStatus == "cancelled" ? "cancelled" : "closed"),
                });
        }
    }
}

/// <summary>
/// Concurrency gate: callers are serialized through a single semaphore.
/// </summary>
public sealed class SessionSwapGate
{
    private readonly SemaphoreSlim semaphore = new(1, 1);

    public async Task<IDisposable> EnterAsync(CancellationToken ct)
    {
        // If ct is cancelled during the wait, WaitAsync throws and no lease is created, so there
        // is nothing to release.
        await semaphore.WaitAsync(ct);
        return new Lease(semaphore);
    }

    private sealed class Lease : IDisposable
    {
        private SemaphoreSlim? held;
        public Lease(SemaphoreSlim semaphore) => held = semaphore;

        /// <summary>
        /// Clearing the field before releasing means a repeated Dispose releases nothing.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref held, null)?.Release();
    }
    /// <summary>
    /// Callers serialize only against others using this same instance.
    /// </summary>
    public static SessionSwapGate Shared { get; } = new SessionSwapGate();
}

public sealed record SettingsSaveResult(bool Ok, string? Error, int Applied, int BaseRevision, SettingsView View);
