/*
 * Keeps the station's shift ledger: it opens and closes shifts, records manual cash in/out, and
 * builds shift summaries from stored cash movements. Each write stages its entity change and an
 * outbox event on the same context with OutboxWriter.Enqueue, then saves both in one
 * SaveChangesAsync call. SummaryAsync is the only place figures are derived. It reloads the shift
 * and its movements, splits sales by payment method, computes expected cash and variance, and adds
 * the movements with no shift that fall between the previous close and this opening. HandoverAsync
 * chains CloseAsync and OpenAsync, which produces three separate saves.
 */
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// İstasyonun vardiya (Z) defteri. Yerel kasa hareketlerini okuyarak
/// istasyonun beklenen nakdini ve ödeme yöntemi ayrımını üretir
/// (Z raporunun istasyon tarafı).
///
/// Kapanmış vardiya tekrar kapatılamaz; açık vardiya varken yenisi açılamaz.
/// </summary>
public sealed class ShiftService
{
    private readonly EdgeDbContext _db;
    /// <summary>
    /// Optional acting identity. When it is null, CredentialId, ClosedBy and
    /// HandedOverToCredentialId stay null, and null is passed to every Enqueue call.
    /// </summary>
    private readonly StationContext? _actor;
    public ShiftService(EdgeDbContext db, StationContext? actor = null)
    {
        _db = db;
        _actor = actor;
    }

    public async Task<ShiftSummary> OpenAsync(string openedBy, decimal openingFloat, CancellationToken ct)
    {
        // An open shift is any row whose ClosedAt is null. CurrentAsync relies on this check to
        // find at most one such row.
        if (await _db.Shifts.AnyAsync(s => s.ClosedAt == null, ct))
        {
            throw new InvalidOperationException("Zaten açık bir vardiya var.");
        }
        // A zero float is accepted; only negative values are rejected.
        if (openingFloat < 0) throw new InvalidOperationException("Açılış bakiyesi negatif olamaz.");

        var shift = new LocalShift { OpenedBy = openedBy, OpeningFloat = openingFloat, OpenedAt = DateTimeOffset.UtcNow };
        _db.Shifts.Add(shift);
        // Aynı SaveChanges içinde outbox'a event.
        OutboxWriter.Enqueue(_db, shift.LocalUuid, "shift.opened",
            new { shift.OpenedBy, shift.OpeningFloat, shift.OpenedAt }, _actor);
        // The shift's Id is only known after saving, and SummaryAsync looks the shift up by Id, so
        // the save must come first.
        await _db.SaveChangesAsync(ct);
        return await SummaryAsync(shift.Id, ct);
    }

    /// <summary>
    /// Kasaya nakit giriş/çıkış. Vardiya kapalıysa red.
    /// Aynı mutationId ile tekrar gelen istek aynı hareketi yeniden yazmaz.
    /// </summary>
    public async Task<ShiftSummary> CashMovementAsync(long shiftId, decimal amount, string type, string note,
        CancellationToken ct, string? mutationId = null)
    {
        // Runs before argument validation. An unknown id throws KeyNotFoundException and a closed
        // shift throws InvalidOperationException, even when the type or amount is also invalid.
        var shift = await RequireOpenAsync(shiftId, ct);
        // Types that SummaryAsync also reads, such as sale and tournament_entry, cannot be written
        // through this method.
        if (type != "in" && type != "out")
            throw new InvalidOperationException("Geçersiz hareket tipi (yalnız in/out).");
        // The sign is carried by type, so amounts must be positive. For example, 0.005 and -10 are
        // both rejected.
        if (amount < 0.01m)
            throw new InvalidOperationException("Tutar en az ₺0,01 olmalı.");

        var localUuid = MutationId.Normalize(mutationId);
        // The lease is held until the method returns, so the duplicate lookup, the insert and the
        // save all happen while it is held.
        using var mutationLease = await MutationId.AcquireAsync("cash-movement", localUuid, ct);
        var existing = await _db.CashMovements
            .FirstOrDefaultAsync(movement => movement.LocalUuid == localUuid, ct);
        if (existing is not null)
        {
            // A replay must match on shift, amount, type and note. The same id with 50 instead of
            // 60 throws. An exact match writes nothing and returns the current summary.
            if (existing.ShiftId != shiftId
                || existing.Amount != amount
                || existing.Type != type
                || existing.Note != note)
                throw new InvalidOperationException("mutationId farklı bir kasa hareketi için daha önce kullanılmış.");
            return await SummaryAsync(shiftId, ct);
        }

        _db.CashMovements.Add(new LocalCashMovement
        {
            LocalUuid = localUuid,
            ShiftId = shiftId,
            Amount = amount,
            Type = type,
            Note = note,
            CreatedAt = DateTimeOffset.UtcNow,
            CredentialId = _actor?.CredentialId
        });
        // The event's CreatedAt comes from a second UtcNow call, so it can differ slightly from
        // the stored row's CreatedAt.
        OutboxWriter.Enqueue(_db, localUuid, "shift.cash_movement",
            new { ShiftId = shiftId, Amount = amount, Type = type, Note = note, CreatedAt = DateTimeOffset.UtcNow }, _actor);
        await _db.SaveChangesAsync(ct);
        return await SummaryAsync(shiftId, ct);
    }

    /// <summary>
    /// Handover: closes the shift with the outgoing cashier's count
    /// (countedCash), records the handover event, then opens a new shift for
    /// the incoming cashier. Returns the new open shift.
    /// </summary>
    public async Task<ShiftSummary> HandoverAsync(long shiftId, decimal countedCash, string incomingName,
        decimal openingFloat, CancellationToken ct)
    {
        var closing = await RequireOpenAsync(shiftId, ct);
        // CloseAsync fetches the shift again with FindAsync, which returns the same tracked
        // instance as closing. That is why closing.ClosedBy below already holds the value
        // CloseAsync set.
        var closingSummary = await CloseAsync(shiftId, countedCash, ct);
        // This is set after the close has been saved, and it is persisted by the save below
        // together with the handover event.
        closing.HandedOverToCredentialId = _actor?.CredentialId;
        OutboxWriter.Enqueue(_db, closing.LocalUuid, "shift.handover",
            new
            {
                ClosingShiftId = shiftId,
                ClosedBy = closing.ClosedBy,
                CountedCash = countedCash,
                Variance = closingSummary.Variance,
                IncomingName = incomingName,
                OpeningFloat = openingFloat,
                At = DateTimeOffset.UtcNow
            }, _actor);
        await _db.SaveChangesAsync(ct);
        // The close and the handover event are already saved at this point. If OpenAsync throws,
        // for example on a negative openingFloat, the old shift stays closed and no new shift
        // exists.
        return await OpenAsync(incomingName, openingFloat, ct);
    }

    /// <summary>
    /// Vardiyayı kapatır: sayılan nakit beklenenle karşılaştırılır (variance).
    /// </summary>
    public async Task<ShiftSummary> CloseAsync(long shiftId, decimal countedCash, CancellationToken ct)
    {
        var shift = await RequireOpenAsync(shiftId, ct);
        // A zero count is accepted and yields a negative variance whenever cash is expected.
        if (countedCash < 0) throw new InvalidOperationException("Sayılan nakit negatif olamaz.");

        shift.ClosedAt = DateTimeOffset.UtcNow;
        shift.ClosingCount = countedCash;
        // Z raporu kim kapattı — aktör yoksa null kalır.
        shift.ClosedBy = _actor?.UserName;
        // The tracked-entity query inside SummaryAsync returns this same in-memory shift, so the
        // variance already uses the unsaved ClosingCount.
        var summary = await SummaryAsync(shiftId, ct);
        OutboxWriter.Enqueue(_db, shift.LocalUuid, "shift.closed",
            new
            {
                ClosedAt = shift.ClosedAt,
                shift.OpeningFloat,
                summary.CashSales,
                summary.CashIn,
                summary.CashOut,
                summary.ExpectedCash,
                CountedCash = countedCash,
                summary.Variance,
                shift.ClosedBy
            }, _actor);
        await _db.SaveChangesAsync(ct);
        // Recomputed after the save so the returned summary reflects the persisted state.
        return await SummaryAsync(shiftId, ct);
    }

    public async Task<ShiftSummary?> CurrentAsync(CancellationToken ct)
    {
        // No ordering is applied, because at most one open shift is expected.
        var open = await _db.Shifts.FirstOrDefaultAsync(s => s.ClosedAt == null, ct);
        return open is null ? null : await SummaryAsync(open.Id, ct);
    }

    /// <summary>
    /// Returns null for an unknown id instead of letting SummaryAsync's FirstAsync throw.
    /// </summary>
    public async Task<ShiftSummary?> GetAsync(long shiftId, CancellationToken ct)
        => await _db.Shifts.AnyAsync(s => s.Id == shiftId, ct) ? await SummaryAsync(shiftId, ct) : null;

    public async Task<IReadOnlyList<ShiftSummary>> ListAsync(int take, CancellationToken ct)
    {
        // Newest shifts first by Id. A take of 0 gives an empty list.
        var ids = await _db.Shifts.OrderByDescending(s => s.Id).Select(s => s.Id).Take(take).ToListAsync(ct);
        var list = new List<ShiftSummary>(ids.Count);
        // Every id triggers the full set of summary queries one after another.
        foreach (var id in ids) list.Add(await SummaryAsync(id, ct));
        return list;
    }

    /// <summary>Bir vardiyanın kasa hareketleri, yeniden eskiye.</summary>
    public async Task<IReadOnlyList<CashMovementView>> MovementsAsync(long shiftId, CancellationToken ct)
    {
        // Includes every movement type for the shift, not only in/out. It is sorted in memory
        // after loading.
        var movements = await _db.CashMovements.Where(m => m.ShiftId == shiftId).ToListAsync(ct);
        return movements
            .OrderByDescending(m => m.CreatedAt)
            .Select(m => new CashMovementView(m.Amount, m.Type, m.PaymentMethod, m.Note, m.CreatedAt))
            .ToList();
    }

    private async Task<LocalShift> RequireOpenAsync(long shiftId, CancellationToken ct)
    {
        // FindAsync checks tracked entities first, so later changes on the returned shift are
        // saved by the caller's SaveChangesAsync.
        var shift = await _db.Shifts.FindAsync([shiftId], ct) ?? throw new KeyNotFoundException($"shift {shiftId} not found");
        if (shift.ClosedAt is not null) throw new InvalidOperationException("Vardiya zaten kapalı.");
        return shift;
    }

    private async Task<ShiftSummary> SummaryAsync(long shiftId, CancellationToken ct)
    {
        // Throws if the shift is missing. The public callers check existence first or pass an id
        // they just loaded.
        var shift = await _db.Shifts.FirstAsync(s => s.Id == shiftId, ct);
        var movements = await _db.CashMovements.Where(m => m.ShiftId == shiftId).ToListAsync(ct);

        // Beklenen nakde yalnız nakit satışlar girer; diğer yöntemler Z raporu dökümü için.
        var sales = movements.Where(m => m.Type == "sale").ToList();
        // A sale with no payment method counts as cash. For example, sales of 100 (null), 50
        // (cash) and 80 (card) give cash 150 and card 80.
        var cashSales = sales.Where(m => m.PaymentMethod is null or "cash").Sum(m => m.Amount);
        var cardSales = sales.Where(m => m.PaymentMethod == "card").Sum(m => m.Amount);
        var balanceSales = sales.Where(m => m.PaymentMethod == "balance").Sum(m => m.Amount);
        var transferSales = sales.Where(m => m.PaymentMethod == "transfer").Sum(m => m.Amount);
        var creditSales = sales.Where(m => m.PaymentMethod == "credit").Sum(m => m.Amount);
        // Kanonik dışı ödeme yöntemi (bilinmeyen istemci, manuel düzenleme)
        // toplamda görünür kalsın diye ayrı toplanır.
        var otherSales = sales.Where(m => m.PaymentMethod is not null &&
                                          !PaymentMethods.IsCanonical(m.PaymentMethod))
            .Sum(m => m.Amount);
        var totalSales = cashSales + cardSales + balanceSales + transferSales + creditSales + otherSales;
        // Only cash in/out movements affect the drawer. Movements with another payment method are
        // excluded.
        var cashIn = movements.Where(m => m.Type == "in" && (m.PaymentMethod is null or "cash")).Sum(m => m.Amount);
        var cashOut = movements.Where(m => m.Type == "out" && (m.PaymentMethod is null or "cash")).Sum(m => m.Amount);
        // With a float of 500, cash sales of 1200, cash in of 100 and cash out of 300, expected is
        // 1500. A count of 1490 then gives a variance of -10.
        var expected = Math.Round(shift.OpeningFloat + cashSales + cashIn - cashOut, 2, MidpointRounding.AwayFromZero);
        // Variance stays null until a closing count exists, so open shifts report no variance.
        var variance = shift.ClosingCount is null ? (decimal?)null : Math.Round(shift.ClosingCount.Value - expected, 2, MidpointRounding.AwayFromZero);
        // Dönemsiz hareketler (önceki kapanış ile bu açılış arası) ayrı özet.
        var orphans = await OutOfShiftBeforeAsync(shift, ct);
        // Turnuva tahsilatı ayrı toplam — nakit kasa hesabına girmez.
        var tournamentTaken = movements.Where(m => m.Type == "tournament_entry").Sum(m => m.Amount);
        // OutOfShiftIn sums every orphan movement that is not of type out, including sales.
        return new ShiftSummary(shift.Id, shift.OpenedBy, shift.OpenedAt, shift.ClosedAt,
            shift.OpeningFloat, cashSales, cashIn, cashOut, expected, shift.ClosingCount, variance,
            CardSales: cardSales, BalanceSales: balanceSales, TotalSales: totalSales,
            SessionCount: sales.Count, OtherSales: otherSales,
            TransferSales: transferSales, CreditSales: creditSales,
            OutOfShiftOut: orphans.Where(m => m.Type == "out").Sum(m => m.Amount), OutOfShiftCount: orphans.Count,
            OutOfShiftIn: orphans.Where(m => m.Type != "out").Sum(m => m.Amount),
            LegacyTournamentEntries: tournamentTaken);
    }

    /// <summary>Önceki vardiya kapanışı ile bu vardiyanın açılışı arasındaki hareketler.</summary>
    private async Task<List<LocalCashMovement>> OutOfShiftBeforeAsync(LocalShift shift, CancellationToken ct)
    {
        // Orphans are movements with no shift. If there are none, the shift scan below is skipped.
        var orphans = await _db.CashMovements.Where(m => m.ShiftId == null).ToListAsync(ct);
        if (orphans.Count == 0) return new List<LocalCashMovement>();
        // The close times of all other shifts are loaded and filtered in memory.
        var previousClosedAt = await _db.Shifts
            .Where(s => s.Id != shift.Id)
            .Select(s => s.ClosedAt)
            .ToListAsync(ct);
        // Takes the latest close at or before this opening. For example, closes at 08:00 and 16:00
        // with an opening at 17:00 give 16:00. With no earlier close, MinValue opens the window
        // from the start.
        var previousClosedAtMax = previousClosedAt
            .Where(closedAt => closedAt.HasValue && closedAt.Value <= shift.OpenedAt)
            .Select(closedAt => closedAt!.Value)
            .DefaultIfEmpty(DateTimeOffset.MinValue)
            .Max();
        // The window excludes the previous close time and includes this opening time.
        return orphans
            .Where(m => m.CreatedAt > previousClosedAtMax && m.CreatedAt <= shift.OpenedAt)
            .OrderByDescending(m => m.CreatedAt)
            .ToList();
    }

    /// <summary>Vardiya açılışından önceki dönemsiz kasa hareketleri (rapor/UI gösterimi).</summary>
    public async Task<IReadOnlyList<CashMovementView>> OutOfShiftMovementsAsync(long shiftId, CancellationToken ct)
    {
        var shift = await _db.Shifts.FirstOrDefaultAsync(s => s.Id == shiftId, ct);
        // An unknown id yields an empty list rather than an exception.
        if (shift is null) return [];
        var orphans = await OutOfShiftBeforeAsync(shift, ct);
        return orphans
            .Select(m => new CashMovementView(m.Amount, m.Type, m.PaymentMethod, m.Note, m.CreatedAt))
            .ToList();
    }
}
