using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;

namespace RalteTor.Edge.Core;

/// <param name="Position">1-based place in the waiting line; 0 for departed rows.</param>
public sealed record WaitingView(
    long Id, string CustomerName, string Phone, int PartySize, string? Notes,
    string Status, DateTimeOffset CreatedAt, int WaitingMinutes, int Position);

/// <summary>
/// Day-to-day waiting list. Every write goes straight to the context and
/// enqueues its state event via the outbox.
/// </summary>
public sealed class WaitingService
{
    private readonly EdgeDbContext _db;

    public WaitingService(EdgeDbContext db) => _db = db;

    /// <summary>Adds a player to the list. Enqueues <c>waiting.created</c>.</summary>
    public async Task<WaitingView> CreateAsync(
        string name, string? phone, int partySize, string? notes, CancellationToken ct)
    {
        var local = new LocalWaitingCustomer
        {
            CustomerName = name,
            Phone = phone,
            PartySize = partySize,
            Notes = notes,
            Status = "waiting",
            CreatedAt = DateTimeOffset.UtcNow,
        };
        _db.WaitingCustomers.Add(local);

        // The event is enqueued before SaveChangesAsync, so the row and its event are written in
        // the same save.
        OutboxWriter.Enqueue(_db, local.LocalUuid, "waiting.created",
            new { customerName = local.CustomerName, phone = local.Phone, partySize = local.PartySize });

        await _db.SaveChangesAsync(ct);

        // Position = this row's place among still-waiting customers, by arrival.
        List<LocalWaitingCustomer> rows = await _db.WaitingCustomers.ToListAsync(ct);
        return Map(local, now: DateTimeOffset.UtcNow, position: PositionOf(rows, local));
    }

    /// <summary>Current rows with minutes waited; waiting rows carry their live position.</summary>
    public async Task<IReadOnlyList<WaitingView>> ListAsync(bool waitingOnly, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        // All rows are loaded even when filtering, because a position counts every waiting row.
        List<LocalWaitingCustomer> rows = await _db.WaitingCustomers.ToListAsync(ct);
        IEnumerable<LocalWaitingCustomer> filtered = waitingOnly
            ? rows.Where(x => x.Status == "waiting")
            : rows;

        // Ordering by arrival lists waiting rows in the same order as their positions.
        return filtered
            .OrderBy(x => x.CreatedAt)
            .Select(w => Map(w, now, PositionOf(rows, w)))
            .ToList();
    }

    public async Task<int> CountAsync(CancellationToken ct)
    {
        List<LocalWaitingCustomer> rows = await _db.WaitingCustomers.ToListAsync(ct);
        return rows.Count(x => x.Status == "waiting");
    }

    /// <summary>
    /// Sets a row's status and enqueues its state event.
    /// <c>seated</c> stamps <c>SeatedAt</c>; <c>cancelled</c>/<c>no_show</c> stamp
    /// <c>CancelledAt</c>.
    /// </summary>
    public async Task<WaitingView> TransitionAsync(
        long id, string status, string eventType, CancellationToken ct)
    {
        LocalWaitingCustomer w = await _db.WaitingCustomers.FindAsync(new object[] { id }, ct)
            ?? throw new KeyNotFoundException($"waiting customer {id} not found");

        w.Status = status;
        // Any other status sets no timestamp and leaves earlier stamps as they are.
        if (status == "seated")
            w.SeatedAt = DateTimeOffset.UtcNow;
        else if (status is "cancelled" or "no_show")
            w.CancelledAt = DateTimeOffset.UtcNow;

        OutboxWriter.Enqueue(_db, w.LocalUuid, eventType, new { status });

        await _db.SaveChangesAsync(ct);
        // Rows are read again after the save, so the position reflects the new status. A departed
        // row gets 0.
        List<LocalWaitingCustomer> rows = await _db.WaitingCustomers.ToListAsync(ct);
        return Map(w, now: DateTimeOffset.UtcNow, position: PositionOf(rows, w));
    }

    /// <summary>1-based place among waiting customers (by arrival); 0 once seated/cancelled.</summary>
    private static int PositionOf(List<LocalWaitingCustomer> rows, LocalWaitingCustomer w)
    {
        if (w.Status != "waiting") return 0;
        // Rows with the same CreatedAt get the same position. For example, two earlier waiting
        // rows give position 3.
        return rows.Count(x =>
            x.Status == "waiting" && x.CreatedAt < w.CreatedAt) + 1;
    }

    /// <param name="position">Place among still-waiting customers, or 0 for departed rows.</param>
    private static WaitingView Map(LocalWaitingCustomer w, DateTimeOffset now, int position)
    {
        // The value is floored, so 119 seconds of waiting counts as 1 minute.
        int waited = (int)Math.Floor((now - w.CreatedAt).TotalMinutes);
        if (waited < 0) waited = 0; // never negative, not even on clock skew
        return new WaitingView(
            w.Id, w.CustomerName, w.Phone, w.PartySize, w.Notes,
            w.Status, w.CreatedAt, waited, position);
    }
}
