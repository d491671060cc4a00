/*
 * Records expenses in the local database and, when they are deleted, undoes their effect on the
 * cash drawer; each change is queued through OutboxWriter before the single SaveChangesAsync call.
 * CreateAsync is idempotent per mutation id: a repeated id with the same data returns the stored
 * expense, and different data throws. A drawer-paid positive expense adds an "out" cash movement
 * whose note embeds the expense uuid. ReverseDrawerEffectAsync later finds that movement by its
 * note, and DeleteAsync calls it.
 */
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;

namespace RalteTor.Edge.Core;

/// <summary>
/// Gider kaydı: giderler yerel veritabanına yazılır, kasadan ödenenler kasa
/// hareketi üretir ve her değişiklik outbox üzerinden merkeze gönderilmek üzere
/// kuyruğa alınır.
/// </summary>
public sealed class ExpenseService
{
    private readonly EdgeDbContext _db;
    private readonly StationContext? _actor;

    public ExpenseService(EdgeDbContext db, StationContext? actor = null)
    {
        _db = db;
        _actor = actor;
    }

    public async Task<ExpenseView> CreateAsync(
        string category,
        string title,
        decimal amount,
        DateTimeOffset? date,
        CancellationToken ct,
        string? mutationId = null,
        bool paidFromDrawer = true)
    {
        var effectiveDate = date ?? DateTimeOffset.UtcNow;
        var localUuid = MutationId.Normalize(mutationId);
        // The lock is disposed when the method returns, so the existence check and the insert
        // below both run while it is held.
        using var mutationLock = await MutationId.AcquireAsync("expense", localUuid, ct);

        // Rounds half away from zero to two decimals, e.g. 10.005 becomes 10.01 and -2.345 becomes
        // -2.35.
        var normalizedAmount = Math.Round(amount, 2, MidpointRounding.AwayFromZero);
        // Keeps only the calendar day in the caller's offset, e.g. 14:30 at +03:00 becomes
        // midnight at +03:00 on the same day.
        var expenseDate = new DateTimeOffset(
            effectiveDate.Date,
            effectiveDate.Offset);
        var existing = await _db.Expenses.FirstOrDefaultAsync(
            expense => expense.LocalUuid == localUuid,
            ct);
        if (existing is not null)
        {
            // A null category is compared as empty, matching how it is stored below.
            if (existing.Category != (category ?? string.Empty)
                || existing.Title != title
                || existing.Amount != normalizedAmount
                || existing.ExpenseDate != expenseDate)
            {
                throw new InvalidOperationException("mutationId farklı bir gider işlemi için daha önce kullanılmış.");
            }

            return ToView(existing);
        }

        var e = new LocalExpense
        {
            LocalUuid = localUuid,
            Category = category ?? string.Empty,
            Title = title,
            Amount = normalizedAmount,
            ExpenseDate = expenseDate,
            PaidFromDrawer = paidFromDrawer,
            CreatedAt = DateTimeOffset.UtcNow
        };

        _db.Expenses.Add(e);

        // Sadece kasadan ödenen giderler kasadan çıkış hareketi üretir.
        if (e.PaidFromDrawer && normalizedAmount > 0m)
        {
            // With no open shift the movement is saved with a null ShiftId.
            var open = await _db.Shifts.FirstOrDefaultAsync(s => s.ClosedAt == null, ct);
            // The note "expense {uuid}" is the only link ReverseDrawerEffectAsync uses to find
            // this movement again.
            _db.CashMovements.Add(new LocalCashMovement
            {
                ShiftId = open?.Id,
                Amount = normalizedAmount,
                Type = "out",
                PaymentMethod = "cash",
                Note = $"expense {e.LocalUuid}",
                CreatedAt = e.CreatedAt,
                CredentialId = _actor?.CredentialId
            });
        }

        OutboxWriter.Enqueue(_db, e.LocalUuid, "expense.created", new
        {
            category = e.Category,
            title = e.Title,
            amount = e.Amount,
            expenseDate = e.ExpenseDate,
            paidFromDrawer = e.PaidFromDrawer
        }, _actor);
        await _db.SaveChangesAsync(ct);
        return ToView(e);
    }

    /// <summary>
    /// Loads every expense and sorts newest first in memory.
    /// </summary>
    public async Task<IReadOnlyList<ExpenseView>> ListAsync(CancellationToken ct) =>
        (await _db.Expenses.ToListAsync(ct))
            .OrderByDescending(x => x.CreatedAt)
            .Select(e => new ExpenseView(e.Id, e.Category, e.Title, e.Amount, e.ExpenseDate))
            .ToList();

    private static ExpenseView ToView(LocalExpense expense) => new(
        expense.Id,
        expense.Category,
        expense.Title,
        expense.Amount,
        expense.ExpenseDate);

    private async Task ReverseDrawerEffectAsync(LocalExpense expense, CancellationToken ct)
    {
        var note = $"expense {expense.LocalUuid}";
        // No matching movement means the expense never touched the drawer, so there is nothing to
        // undo.
        var movement = await _db.CashMovements.FirstOrDefaultAsync(m => m.Note == note, ct);
        if (movement is null)
        {
            return;
        }

        // Any shift closed after the movement's time, e.g. a movement at 10:00 and a close at
        // 18:00, keeps the movement in place and adds an opposite "in" movement of the same
        // amount. Otherwise the movement is simply removed.
        var closedAfterMovement = (await _db.Shifts.ToListAsync(ct))
            .Any(s => s.ClosedAt is { } closed && closed > movement.CreatedAt);
        if (!closedAfterMovement)
        {
            _db.CashMovements.Remove(movement);
            return;
        }

        var open = await _db.Shifts.FirstOrDefaultAsync(s => s.ClosedAt == null, ct);
        _db.CashMovements.Add(new LocalCashMovement
        {
            ShiftId = open?.Id,
            Amount = movement.Amount,
            Type = "in",
            PaymentMethod = "cash",
            Note = $"expense-void {expense.LocalUuid}",
            CreatedAt = DateTimeOffset.UtcNow,
            CredentialId = _actor?.CredentialId
        });
    }

    public async Task DeleteAsync(long id, CancellationToken ct)
    {
        // An unknown id returns without changes or outbox entry.
        var e = await _db.Expenses.FindAsync([id], ct);
        if (e is null)
        {
            return;
        }

        // The drawer reversal, the removal and the outbox entry are all staged first, so one
        // SaveChangesAsync persists them together.
        await ReverseDrawerEffectAsync(e, ct);
        _db.Expenses.Remove(e);
        OutboxWriter.Enqueue(_db, e.LocalUuid, "expense.deleted", new { id, amount = e.Amount }, _actor);
        await _db.SaveChangesAsync(ct);
    }
}
