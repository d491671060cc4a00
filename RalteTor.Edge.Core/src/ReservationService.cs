/*
 * Manages table reservations: creating, editing, confirming, cancelling, marking no-shows,
 * seating, listing and releasing tables. Each mutating method loads the reservation through the
 * shared context, validates its status and inputs, nudges the table's status between available and
 * reserved, queues an outbox event and saves everything in one SaveChangesAsync call. Seating is
 * handed to SessionService.OpenAsync, and forcing a table free with no pending booking goes
 * through its SetTableServiceStatusAsync. Every public method except seating and table release
 * returns a fresh view built by re-reading the saved row.
 */
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

public sealed class ReservationService
{
    private readonly EdgeDbContext _db;
    private readonly SessionService _sessions;
    public ReservationService(EdgeDbContext db, SessionService sessions)
    {
        _db = db;
        _sessions = sessions;
    }
    /// <summary>
    /// Rezervasyonlu bir masaya müşteri oturduğunda çağrılır.
    /// SessionService.OpenAsync'i rezervasyon kimliğiyle çağırır.
    /// </summary>
    public async Task<SessionView> SeatAsync(long id, long tariffId, int? plannedMinutes, CancellationToken ct,
        decimal prepaidAmount = 0m, string prepaidMethod = "cash", int playerCount = 1,
        decimal? timeBudgetAmount = null, long? customerId = null)
    {
        var res = await _db.Reservations.FindAsync([id], ct)
            ?? throw new KeyNotFoundException($"reservation {id} not found");
        var tableId = res.TableId
            ?? throw new InvalidOperationException("Rezervasyonun masası yok; oturulamaz.");
        if (ReservationStatus.IsTerminal(res.Status))
            throw new InvalidOperationException("Bu rezervasyon kapanmış; yeniden oturulamaz.");
        // A blank or whitespace payment method falls back to "cash"; any other value is passed on
        // trimmed. An explicit customerId takes precedence over the one stored on the reservation.
        var method = string.IsNullOrWhiteSpace(prepaidMethod) ? "cash" : prepaidMethod.Trim();
        // The session opens linked to this reservation id. Status changes for the reservation and
        // table are left to SessionService.OpenAsync.
        return await _sessions.OpenAsync(tableId, tariffId, customerId ?? res.CustomerId, plannedMinutes, ct,
            prepaidAmount, method, playerCount,
            reservationId: res.Id, timeBudgetAmount: timeBudgetAmount);
    }

    public async Task<ReservationView> ConfirmAsync(long id, CancellationToken ct)
    {
        var res = await _db.Reservations.FindAsync([id], ct)
            ?? throw new KeyNotFoundException($"reservation {id} not found");
        if (!ReservationStatus.IsPending(res.Status))
            throw new InvalidOperationException("Yalnız bekleyen rezervasyon teyit edilebilir.");
        // An already confirmed reservation returns its current view without changing anything or
        // queueing a second outbox event.
        if (res.Status == "confirmed") return await ViewAsync(res.Id, ct);

        res.Status = "confirmed";
        // The event and the status change are saved together by the following SaveChangesAsync, so
        // neither is persisted without the other.
        OutboxWriter.Enqueue(_db, res.LocalUuid, "reservation.updated", new { res.TableId, res.CustomerName, res.Phone, res.ReservedAt, res.PartySize, res.Note, res.DurationMinutes, status = "confirmed" });
        await _db.SaveChangesAsync(ct);
        return await ViewAsync(res.Id, ct);
    }

    public async Task<ReservationView> MarkNoShowAsync(long id, CancellationToken ct)
    {
        var res = await _db.Reservations.FindAsync([id], ct)
            ?? throw new KeyNotFoundException($"reservation {id} not found");
        // A seated reservation is rejected with its own message before the generic terminal-status
        // check runs.
        if (res.Status == "seated")
            throw new InvalidOperationException("Oturmuş rezervasyon 'gelmedi' işaretlenemez.");
        if (ReservationStatus.IsTerminal(res.Status))
            throw new InvalidOperationException("Bu rezervasyon zaten kapanmış.");

        res.Status = "no_show";
        // Only the table status is touched here; unlike cancellation, this path does not look for
        // other live reservations on the same table.
        if (res.TableId is { } noShowTableId)
        {
            var table = await _db.Tables.FindAsync([noShowTableId], ct);
            // Only release a table that's actually flagged reserved.
            if (table is not null && table.Status == "reserved")
                table.Status = "available";
        }
        OutboxWriter.Enqueue(_db, res.LocalUuid, "reservation.no_show", new { res.TableId, at = DateTimeOffset.UtcNow });
        await _db.SaveChangesAsync(ct);
        return await ViewAsync(res.Id, ct);
    }

    public async Task<ReservationView> CreateAsync(long? tableId, string customerName, string phone,
        DateTimeOffset reservedAt, int partySize, string note, int durationMinutes, CancellationToken ct,
        string? mutationId = null)
    {
        // The normalized id doubles as the reservation's LocalUuid, which is what the duplicate
        // lookup below matches on.
        var localUuid = MutationId.Normalize(mutationId);
        // The lease is disposed when the method returns, so it covers the duplicate lookup, the
        // insert and the save together.
        using var mutationLease = await MutationId.AcquireAsync("reservation", localUuid, ct);
        var existing = await _db.Reservations.FirstOrDefaultAsync(reservation => reservation.LocalUuid == localUuid, ct);
        if (existing is not null)
        {
            // A repeat call with the same mutation id counts as a replay only when every stored
            // field matches; any difference throws rather than overwriting the earlier
            // reservation.
            var sameSemantics = existing.TableId == tableId
                && existing.CustomerName == customerName
                && existing.Phone == phone
                && existing.ReservedAt == reservedAt
                && existing.PartySize == partySize
                && existing.Note == note
                && existing.DurationMinutes == durationMinutes;
            if (!sameSemantics)
                throw new InvalidOperationException("mutationId farklı bir rezervasyon için daha önce kullanılmış.");
            return await ViewAsync(existing.Id, ct);
        }
        // Validation runs only after the replay check, so a replayed request is answered from the
        // stored row even if its time has since passed.
        var tid = tableId ?? throw new InvalidOperationException("Masa seçilmelidir.");
        if (string.IsNullOrWhiteSpace(customerName))
            throw new InvalidOperationException("Müşteri adı gerekli.");
        if (reservedAt <= DateTimeOffset.UtcNow)
            throw new InvalidOperationException("Rezervasyon zamanı gelecekte olmalı.");
        if (partySize is < 1 or > 20)
            throw new InvalidOperationException("Kişi sayısı 1-20 arası olmalı.");
        if (durationMinutes is < 30 or > 480)
            throw new InvalidOperationException("Süre 30-480 dakika arası olmalı.");

        await EnsureTableCanHoldReservationAsync(tid, ct);

        // Overlap check: another active (booked/confirmed) reservation on this
        // table whose [time, time+duration) interval intersects the requested one.
        var newEnd = reservedAt.AddMinutes(durationMinutes);
        // Live rows for the table are loaded first and the interval test runs in memory. Example:
        // an existing 19:00 booking for 120 minutes ends at 21:00; a request at 20:30 for 60
        // minutes conflicts, since 20:30 < 21:00 and 19:00 < 21:30, while one starting exactly at
        // 21:00 does not, because the end is exclusive.
        var conflict = await _db.Reservations
            .Where(r => r.TableId == tid && (r.Status == "booked" || r.Status == "confirmed"))
            .ToListAsync(ct);
        if (conflict.Any(r => reservedAt < r.ReservedAt.AddMinutes(r.DurationMinutes) && r.ReservedAt < newEnd))
            throw new InvalidOperationException("Bu masa ve saat için zaten rezervasyon var.");

        var res = new LocalReservation
        {
            LocalUuid = localUuid,
            TableId = tid, CustomerName = customerName, Phone = phone,
            ReservedAt = reservedAt, DurationMinutes = durationMinutes, PartySize = partySize, Note = note,
            Status = "booked",
        };
        // The new row's Id is only assigned once SaveChangesAsync runs, which is why the view is
        // read after the save.
        _db.Reservations.Add(res);

        // Flag the table reserved, but never clobber an in-flight occupied/
        // cleaning state.
        var table = await _db.Tables.FindAsync([tid], ct);
        if (table is not null && table.Status == "available")
            table.Status = "reserved";

        // The payload carries the reservedAt argument, which is the same value just stored on the
        // entity.
        OutboxWriter.Enqueue(_db, res.LocalUuid, "reservation.created", new { res.TableId, res.CustomerName, res.Phone, reservedAt, res.PartySize, res.Note, res.DurationMinutes });
        await _db.SaveChangesAsync(ct);
        return await ViewAsync(res.Id, ct);
    }

    /// <summary>
    /// Edits a pending reservation.
    ///
    /// Table move keeps the overlap check (against the target table's own
    /// other bookings) and swaps the `reserved` nudge: moving off a table
    /// with no other live reservation frees it back to available; moving onto
    /// an available one marks it reserved — same don't-clobber guard as
    /// CreateAsync / CancelAsync.
    /// </summary>
    public async Task<ReservationView> UpdateAsync(long id, long? tableId, string customerName, string? phone,
        DateTimeOffset reservedAt, int partySize, string? note, int durationMinutes, CancellationToken ct)
    {
        var res = await _db.Reservations.FindAsync([id], ct)
            ?? throw new KeyNotFoundException($"reservation {id} not found");
        if (!ReservationStatus.IsPending(res.Status))
            throw new InvalidOperationException("Yalnız bekleyen (booked) rezervasyon düzenlenebilir.");
        var tid = tableId ?? throw new InvalidOperationException("Masa seçilmelidir.");
        if (string.IsNullOrWhiteSpace(customerName))
            throw new InvalidOperationException("Müşteri adı gerekli.");
        if (reservedAt <= DateTimeOffset.UtcNow)
            throw new InvalidOperationException("Rezervasyon zamanı gelecekte olmalı.");
        if (partySize is < 1 or > 20)
            throw new InvalidOperationException("Kişi sayısı 1-20 arası olmalı.");
        if (durationMinutes is < 30 or > 480)
            throw new InvalidOperationException("Süre 30-480 dakika arası olmalı.");

        // Table eligibility is rechecked only when the reservation moves, so an existing booking
        // on a table that was later deactivated can still be edited in place.
        if (res.TableId != tid)
            await EnsureTableCanHoldReservationAsync(tid, ct);

        var newEnd = reservedAt.AddMinutes(durationMinutes);
        // The reservation's own id is excluded so it can never conflict with its previous time
        // slot.
        var conflict = await _db.Reservations
            .Where(r => r.TableId == tid && (r.Status == "booked" || r.Status == "confirmed") && r.Id != id)
            .ToListAsync(ct);
        if (conflict.Any(r => reservedAt < r.ReservedAt.AddMinutes(r.DurationMinutes) && r.ReservedAt < newEnd))
            throw new InvalidOperationException("Bu masa ve saat için zaten rezervasyon var.");

        if (res.TableId != tid)
        {
            if (res.TableId is { } oldTid)
            {
                var oldTable = await _db.Tables.FindAsync([oldTid], ct);
                // The old table is freed only if it is still flagged reserved and no other booked
                // or confirmed reservation remains on it; an occupied or cleaning status is left
                // untouched.
                if (oldTable is not null && oldTable.Status == "reserved"
                    && !await _db.Reservations.AnyAsync(r => r.TableId == oldTid
                        && (r.Status == "booked" || r.Status == "confirmed") && r.Id != id, ct))
                    oldTable.Status = "available";
            }

            var newTable = await _db.Tables.FindAsync([tid], ct);
            if (newTable is not null && newTable.Status == "available")
                newTable.Status = "reserved";
        }

        // All fields are overwritten together, so phone and note may be set to null here even
        // though CreateAsync takes them as non-null strings.
        res.TableId = tid;
        res.CustomerName = customerName;
        res.Phone = phone;
        res.ReservedAt = reservedAt;
        res.PartySize = partySize;
        res.DurationMinutes = durationMinutes;
        res.Note = note;
        // The event is sent as reservation.updated with no status field, unlike the payload queued
        // by ConfirmAsync.
        OutboxWriter.Enqueue(_db, res.LocalUuid, "reservation.updated", new { res.TableId, res.CustomerName, res.Phone, reservedAt, res.PartySize, res.Note, res.DurationMinutes });
        await _db.SaveChangesAsync(ct);
        return await ViewAsync(res.Id, ct);
    }

    /// <summary>
    /// Rejects table ids below zero and tables marked inactive; an id with no matching table row
    /// passes this check.
    /// </summary>
    private async Task EnsureTableCanHoldReservationAsync(long tableId, CancellationToken ct)
    {
        // Negative ids are tables that haven't been sent to the cloud yet.
        if (tableId < 0)
            throw new InvalidOperationException("Bu masa henüz buluta gönderilmedi.");
        var table = await _db.Tables.FindAsync([tableId], ct);
        if (table is not null && !table.IsActive)
            throw new InvalidOperationException("Bu masa kaldırılmış.");
    }

    public async Task<ReservationView> CancelAsync(long id, CancellationToken ct)
    {
        var res = await _db.Reservations.FindAsync([id], ct)
            ?? throw new KeyNotFoundException($"reservation {id} not found");
        // Cancelling twice returns the view without a second outbox event or any table change.
        if (res.Status == "cancelled")
            return await ViewAsync(id, ct); // idempotent
        res.Status = "cancelled";

        // Release the table nudge only if this was its last live reservation —
        // another stacked reservation on the same table must keep it flagged,
        // and we never clobber a table that's actually been seated
        // (Occupied/cleaning) in the meantime.
        if (res.TableId is { } tid)
        {
            var table = await _db.Tables.FindAsync([tid], ct);
            // The database query still sees this reservation's old status because the change is
            // not saved yet, so the r.Id != id filter is what excludes it.
            if (table is not null && table.Status == "reserved"
                && !await _db.Reservations.AnyAsync(r => r.TableId == tid
                    && (r.Status == "booked" || r.Status == "confirmed") && r.Id != id, ct))
                table.Status = "available";
        }
        OutboxWriter.Enqueue(_db, res.LocalUuid, "reservation.cancelled", new { at = DateTimeOffset.UtcNow });
        await _db.SaveChangesAsync(ct);
        return await ViewAsync(id, ct);
    }

    public async Task<TableReleaseResult> ReleaseTableAsync(long tableId, CancellationToken ct)
    {
        var table = await _db.Tables.FindAsync([tableId], ct)
            ?? throw new KeyNotFoundException($"table {tableId} not found");
        // Every reservation for the table is loaded, and the earliest pending one by reserved time
        // is the one that gets cancelled.
        var reservations = await _db.Reservations.Where(r => r.TableId == tableId).ToListAsync(ct);
        var earliest = reservations
            .Where(r => ReservationStatus.IsPending(r.Status))
            .OrderBy(r => r.ReservedAt)
            .FirstOrDefault();
        if (earliest is not null)
        {
            // CancelAsync saves its own changes, including any table status update it makes on the
            // same tracked table entity read above.
            await CancelAsync(earliest.Id, ct);
            // TableReleased reports true only when the table was not flagged reserved before the cancel.
            // The table status is read before CancelAsync runs, and the entity is the tracked
            // instance.
            return new TableReleaseResult(tableId, earliest.Id, earliest.CustomerName,
                TableReleased: table.Status != "reserved");
        }
        // With no pending reservation left, a table still flagged reserved is forced available
        // through the session service.
        if (table.Status != "reserved")
            return new TableReleaseResult(tableId, null, null, TableReleased: false);
        // The status change is delegated with rolePermit set and a fixed reason text, and the
        // result reports the table as released.
        await _sessions.SetTableServiceStatusAsync(tableId, "available", null,
            "Açık rezervasyonu kalmayan masa serbest bırakıldı", ct, rolePermit: true);
        return new TableReleaseResult(tableId, null, null, TableReleased: true);
    }

    /// <summary>
    /// Lists reservations. upcomingOnly = pending with a future time;
    /// otherwise all. Ordered by time ascending, capped at 20.
    /// </summary>
    public async Task<IReadOnlyList<ReservationView>> ListAsync(bool upcomingOnly, CancellationToken ct)
    {
        // The whole table is loaded and filtered in memory; the 20-row cap is applied after
        // sorting by time, so the full list view shows the 20 earliest reservations of any status.
        var all = await _db.Reservations.ToListAsync(ct);
        var now = DateTimeOffset.UtcNow;
        var filtered = upcomingOnly
            ? all.Where(r => ReservationStatus.IsPending(r.Status) && r.ReservedAt >= now)
            : all;
        var picked = filtered.OrderBy(r => r.ReservedAt).Take(20).ToList();
        var views = new List<ReservationView>(picked.Count);
        // Views are built one at a time because each one may issue its own table lookup on the
        // shared context.
        foreach (var r in picked) views.Add(await ToViewAsync(r, ct));
        return views;
    }

    private async Task<ReservationView> ViewAsync(long id, CancellationToken ct)
    {
        // FirstAsync throws if the row is missing, which the callers avoid by loading or saving
        // the reservation first.
        var r = await _db.Reservations.FirstAsync(r => r.Id == id, ct);
        return await ToViewAsync(r, ct);
    }

    private async Task<ReservationView> ToViewAsync(LocalReservation r, CancellationToken ct)
    {
        // The table name is null both when the reservation has no table and when its table row
        // cannot be found.
        var tableName = r.TableId is long tid
            ? (await _db.Tables.FindAsync([tid], ct))?.Name
            : null;
        return new ReservationView(r.Id, r.TableId, tableName, r.CustomerName, r.Phone, r.ReservedAt,
            r.PartySize, r.Status, r.Note, r.DurationMinutes);
    }
}
