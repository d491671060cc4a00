using System.Text.Json;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using Microsoft.EntityFrameworkCore;

namespace RalteTor.Edge.Core;

/// <summary>
/// Kurulum güvenlik tabanı: açık oturum (Open/Paused), bir oturuma bağlı olmayan
/// açık sipariş ve henüz gönderilmemiş ya da atlanmamış outbox kayıtları.
/// Tanım tek yerde burada kalır.
/// </summary>
public sealed record UpdateFloorState(
    int OpenSessions,
    int OpenOrders,
    int PendingOutbox)
{
    public static async Task<UpdateFloorState> MeasureAsync(EdgeDbContext db, CancellationToken ct)
    {
        // Paused sessions count as open, so a paused table still blocks installing.
        var openSessions = await db.Sessions.CountAsync(s => s.Status == SessionState.Open || s.Status == SessionState.Paused, ct);
        // Orders tied to a session are left out here, since the session count already covers them.
        var openOrders = await db.Orders.CountAsync(o => o.Status == "open" && o.SessionId == null, ct);
        // An outbox row is cleared either by syncing or by being skipped; either timestamp removes
        // it from the count.
        var pendingOutbox = await db.Outbox.CountAsync(o => o.SyncedAt == null && o.SkippedAt == null, ct);
        return new UpdateFloorState(openSessions, openOrders, pendingOutbox);
    }
}
