/*
 * Builds one customer's account statement by combining the receivables ledger with two kinds of
 * payments: those tied to the customer's own receivables, and positive payments from the
 * customer's closed sessions. Each payment gets a description, either the receivable's note or the
 * session's table label. The two payment lists are merged, sorted newest first, and totalled next
 * to the ledger's outstanding sum.
 */
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

public sealed partial class SessionService
{
    public async Task<CustomerAccountView?> GetCustomerAccountAsync(long customerId, CancellationToken ct = default)
    {
        // Yields null for a missing customer; the view is still built, using a placeholder name
        // and a zero balance.
        var customer = await db.Customers.FindAsync(new object[] { customerId }, ct);
        var ledger = await ListReceivablesAsync(customerId: customerId, ct: ct);
        var manualIds = await db.Receivables.AsNoTracking().Where(row => row.CustomerId == customerId).Select(row => (long?)row.Id).ToListAsync(ct);
        var manualNotes = await db.Receivables.AsNoTracking().Where(row => row.CustomerId == customerId).ToDictionaryAsync(row => row.Id, row => row.Note, ct);
        // The ID list becomes an IN filter, so only payments against this customer's receivables
        // are loaded.
        var manualPayments = await db.Payments.AsNoTracking().Where(payment => manualIds.Contains(payment.ReceivableId)).ToListAsync(ct);
        var sessionIds = await db.Sessions.AsNoTracking().Where(session => session.CustomerId == customerId && session.Status == SessionState.Closed).Select(session => (long?)session.Id).ToListAsync(ct);
        // Payments of zero or less on closed sessions are left out of both the list and the total.
        var sessionPayments = await db.Payments.AsNoTracking().Where(payment => sessionIds.Contains(payment.SessionId) && payment.Amount > 0).ToListAsync(ct);
        var payments = new List<CustomerAccountPaymentView>();
        foreach (var payment in manualPayments)
        {
            // A missing, blank or whitespace-only note falls back to "Cari hesap".
            var description = payment.ReceivableId is long receivableId && manualNotes.TryGetValue(receivableId, out var note) && !string.IsNullOrWhiteSpace(note) ? note : "Cari hesap";
            payments.Add(new CustomerAccountPaymentView(payment.TakenAt, payment.Amount, payment.Method, description, payment.Note));
        }

        foreach (var payment in sessionPayments)
        {
            var table = "—";
            if (payment.SessionId is long sid)
            {
                // This runs one table lookup per session payment, inside the loop.
                var tableId = await db.Sessions.Where(s => s.Id == sid).Select(s => s.TableId).FirstOrDefaultAsync(ct);
                table = await TableLabelAsync(tableId, ct);
            }
            var description = $"Masa {table}";
            payments.Add(new CustomerAccountPaymentView(payment.TakenAt, payment.Amount, payment.Method, description, payment.Note));
        }

        // Totals round away from zero, so a sum of 10.005 becomes 10.01.
        return new CustomerAccountView(
            customerId,
            customer?.Name ?? $"Silinmiş müşteri (#{customerId})",
            customer?.Balance ?? 0,
            decimal.Round(ledger.Sum(row => row.RemainingAmount), 2, MidpointRounding.AwayFromZero),
            decimal.Round(payments.Sum(row => row.Amount), 2, MidpointRounding.AwayFromZero),
            ledger,
            payments.OrderByDescending(row => row.PaidAt).ToArray());
    }
}
