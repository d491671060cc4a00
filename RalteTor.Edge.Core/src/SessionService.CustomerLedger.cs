/*
 * Builds a customer's account ledger from two sources: closed sessions that are neither free nor
 * refunded, and manual receivables, each paired with its positive payments. Both sources feed one
 * list of movement tuples, which is then sorted by time and turned into entries with a running
 * balance. Totals and the net balance are summed from those entries. Amounts are rounded to two
 * decimals, with midpoints rounded away from zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

public sealed partial class SessionService
{
    /// <summary>
    /// Cari ledger. Borç: ücretli seans toplamları + manuel receivable'lar.
    /// Alacak: bu seanslara ve receivable'lara bağlı payment'lar.
    /// Tarih sıralı (okunuşta) — bakiye soldan sağa kümülatif hesaplanır.
    /// </summary>
    public async Task<CustomerLedgerView?> GetCustomerLedgerAsync(long customerId, CancellationToken ct = default)
    {
        // The customer may not exist; the ledger is still built and the name falls back below.
        var customer = await db.Customers.FindAsync(new object[] { customerId }, ct);

        var movements = new List<(DateTimeOffset At, string Description, decimal Debit, decimal Credit, string Source, string? Method)>();

        // 1) Seanslar — toplam (indirim sonrası) borç; ücretsiz ve iade edilenler hariç.
        var sessions = await db.Sessions
            .Where(s => s.CustomerId == customerId && s.Status == SessionState.Closed && s.RefundedAt == null && !s.IsFree)
            .ToListAsync(ct);
        // Cast to nullable so Contains matches the nullable Payment.SessionId column.
        var sessionIds = sessions.Select(s => (long?)s.Id).ToList();
        var sessionPayments = await db.Payments
            .AsNoTracking()
            .Where(p => sessionIds.Contains(p.SessionId) && p.Amount > 0)
            .ToListAsync(ct);
        foreach (var s in sessions)
        {
            // Debt is the total minus the discount, clamped at zero. For example, 100 − 12.345 =
            // 87.655 rounds to 87.66. A zero or negative result skips the session.
            var baseDebt = System.Math.Max(0m, Math.Round(s.TotalAmount - s.DiscountAmount, 2, MidpointRounding.AwayFromZero));
            if (baseDebt <= 0m) continue;
            var related = sessionPayments.Where(p => p.SessionId == s.Id).ToList();
            // Borç kaydı her zaman seans bitiş saatiyle yapılır; sonradan eklenen ödemeler ilgili tutarda
            // ayrıca Alacak satırı olarak görünür.
            var debitAt = s.EndedAt ?? s.StartedAt;
            var paidSum = Math.Round(s.PaidAmount, 2, MidpointRounding.AwayFromZero);
            var unpaidDebt = Math.Round(baseDebt - paidSum, 2, MidpointRounding.AwayFromZero);
            // Only payments taken after the debit time count here. A session that was fully paid
            // at or before closing is left out entirely.
            var hasPayments = related.Any(p => p.TakenAt > debitAt);
            // If the session is kept, every related payment is listed below, including ones taken
            // before debitAt.
            if (unpaidDebt <= 0m && !hasPayments) continue;
            // The table label is looked up once for each kept session.
            var label = await TableLabelAsync(s.TableId, ct);
            movements.Add((debitAt, $"Masa {label} hesabı (#{s.Id})", baseDebt, 0m, "session", null));
            foreach (var p in related)
            {
                movements.Add((p.TakenAt, string.IsNullOrWhiteSpace(p.Note) ? $"Masa {label} tahsilatı" : p.Note!.Trim(), 0m, Math.Round(p.Amount, 2, MidpointRounding.AwayFromZero), "session", p.Method));
            }
        }

        // 2) Manuel veresiye borçları.
        var receivables = await db.Receivables.AsNoTracking()
            .Where(r => r.CustomerId == customerId)
            .ToListAsync(ct);
        var receivableIds = receivables.Select(r => (long?)r.Id).ToList();
        var receivablePayments = await db.Payments.AsNoTracking()
            .Where(p => receivableIds.Contains(p.ReceivableId) && p.Amount > 0)
            .ToListAsync(ct);
        foreach (var r in receivables)
        {
            var desc = string.IsNullOrWhiteSpace(r.Note) ? "Cari hesap" : r.Note.Trim();
            // A negative receivable amount becomes a zero debit row; the row is still added.
            movements.Add((r.CreatedAt, desc, Math.Max(0m, Math.Round(r.Amount, 2, MidpointRounding.AwayFromZero)), 0m, "manual", null));
            foreach (var p in receivablePayments.Where(p => p.ReceivableId == r.Id))
            {
                movements.Add((p.TakenAt, string.IsNullOrWhiteSpace(p.Note) ? $"{desc} tahsilatı" : p.Note!.Trim(), 0m, Math.Round(p.Amount, 2, MidpointRounding.AwayFromZero), "manual", p.Method));
            }
        }

        // Kümülatif bakiye (Borç+ veya Alacak- olarak soldan-sağa) sonradan
        // ödeme eklenirse geriye doğru bozulmasın diye okunuşta hesaplanır.
        decimal runningBalance = 0m;
        var entries = new List<CustomerLedgerEntry>(movements.Count);
        // When times are equal, debits sort before credits. A debit of 80 and a payment of 80 at
        // the same instant give balances of 80 then 0, never −80.
        foreach (var item in movements.OrderBy(x => x.At).ThenByDescending(x => x.Debit))
        {
            runningBalance = Math.Round(runningBalance + item.Debit - item.Credit, 2, MidpointRounding.AwayFromZero);
            entries.Add(new CustomerLedgerEntry(item.At, item.Description, item.Debit, item.Credit, runningBalance, item.Source, item.Method));
        }

        // Totals come from the entries, so sessions that were skipped never count.
        var totalDebit = Math.Round(entries.Sum(e => e.Debt), 2, MidpointRounding.AwayFromZero);
        var totalCredit = Math.Round(entries.Sum(e => e.Payment), 2, MidpointRounding.AwayFromZero);
        // A missing customer gets a placeholder name that includes their id.
        var customerName = customer?.Name ?? $"Silinmiş müşteri (#{customerId})";
        return new CustomerLedgerView(
            customerId, customerName,
            totalDebit, totalCredit, Math.Round(totalDebit - totalCredit, 2, MidpointRounding.AwayFromZero),
            entries);
    }
}
