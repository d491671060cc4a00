/*
 * Builds a per-customer list of outstanding balances from two sources: closed, non-refunded,
 * non-free sessions tied to a customer, and standalone receivable records. Each amount is rounded
 * to two decimals and turned into an unpaid remainder, which is added to one tally per customer
 * id. Payment times are also touched on the tally so later payments count as activity. Customer
 * rows are loaded afterward for names and phones. The tallies are then filtered by settlement and
 * keyword and sorted.
 */
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using Microsoft.EntityFrameworkCore;

namespace RalteTor.Edge.Core;

public sealed partial class SessionService
{
    public async Task<IReadOnlyList<ReceivableCustomerView>> GetOpenReceivableCustomersAsync(string? query, bool includeSettled = false, CancellationToken ct = default)
    {
        var tallies = new Dictionary<long, CustomerDebtTally>();
        // Sessions are loaded into memory so their ids can drive the payment query below.
        var sessions = await db.Sessions.AsNoTracking().Where(session => session.Status == SessionState.Closed && session.CustomerId != null && session.RefundedAt == null && !session.IsFree).ToListAsync(ct);
        var sessionIds = sessions.Select(session => (long?)session.Id).ToList();
        // Ids are cast to long? to match the nullable SessionId in Contains. Only positive
        // payments are loaded.
        var payments = await db.Payments.AsNoTracking().Where(payment => sessionIds.Contains(payment.SessionId) && payment.Amount > 0).ToListAsync(ct);

        foreach (var session in sessions)
        {
            // Net charge is total minus discount, rounded half away from zero and floored at zero.
            // For example, 100.005 minus 0 gives 100.01. A zero charge skips the session.
            var total = Math.Max(0m, Math.Round(session.TotalAmount - session.DiscountAmount, 2, MidpointRounding.AwayFromZero));
            if (total <= 0m)
            {
                continue;
            }

            var paid = Math.Max(0m, Math.Round(session.PaidAmount, 2, MidpointRounding.AwayFromZero));
            var debt = Math.Max(0m, Math.Round(total - paid, 2, MidpointRounding.AwayFromZero));
            // A session without EndedAt uses StartedAt as its close time.
            var closedAt = session.EndedAt ?? session.StartedAt;
            var sessionPayments = payments.Where(payment => payment.SessionId == session.Id).ToList();
            // A fully paid session still reaches the tally when a payment was taken after close.
            // For example, total 50, paid 50 and a late payment give debt 0, but the tally is
            // touched.
            if (debt <= 0m && !sessionPayments.Any(payment => payment.TakenAt > closedAt))
            {
                continue;
            }

            var customerId = session.CustomerId!.Value;
            var tally = GetTally(tallies, customerId);
            tally.AddDebt(debt, closedAt);
            foreach (var payment in sessionPayments)
            {
                tally.Touch(payment.TakenAt);
            }
        }

        var receivables = await db.Receivables.AsNoTracking().ToListAsync(ct);
        var receivableIds = receivables.Select(row => (long?)row.Id).ToList();
        var receivablePayments = await db.Payments.AsNoTracking()
            .Where(payment => receivableIds.Contains(payment.ReceivableId))
            .ToListAsync(ct);
        foreach (var receivable in receivables)
        {
            var original = Math.Max(0m, Math.Round(receivable.Amount, 2, MidpointRounding.AwayFromZero));
            var receivablePaymentRows = receivablePayments.Where(payment => payment.ReceivableId == receivable.Id).ToList();
            var paid = Math.Round(receivablePaymentRows.Sum(payment => payment.Amount), 2, MidpointRounding.AwayFromZero);
            // Every receivable creates a tally, even a fully paid one.
            var tally = GetTally(tallies, receivable.CustomerId);
            // The remainder is floored at zero. For example, 80 with payments of 30 and 60 adds 0,
            // not -10.
            tally.AddDebt(Math.Max(0m, Math.Round(original - paid, 2, MidpointRounding.AwayFromZero)), receivable.CreatedAt);
            foreach (var payment in receivablePaymentRows)
            {
                tally.Touch(payment.TakenAt);
            }
        }

        var ids = tallies.Keys.ToList();
        var customers = await db.Customers.AsNoTracking()
            .Where(customer => ids.Contains(customer.Id))
            .ToDictionaryAsync(customer => customer.Id, ct);
        var keyword = query?.Trim();
        var rows = new List<ReceivableCustomerView>();
        foreach (var (customerId, tally) in tallies)
        {
            // With includeSettled, customers whose tallies hold no open debt are kept.
            if (!includeSettled && tally.OpenDebt <= 0m)
            {
                continue;
            }

            customers.TryGetValue(customerId, out var customer);
            // A tally whose customer row is missing still appears, under a fallback label carrying
            // the id.
            var name = customer?.Name ?? $"Silinmiş müşteri (#{customerId})";
            var phone = customer?.Phone;
            // A blank keyword disables filtering. Otherwise name or phone must contain it,
            // ignoring case in the current culture.
            if (!string.IsNullOrWhiteSpace(keyword)
                && !name.Contains(keyword, StringComparison.CurrentCultureIgnoreCase)
                && !(phone ?? string.Empty).Contains(keyword, StringComparison.CurrentCultureIgnoreCase))
            {
                continue;
            }

            rows.Add(new ReceivableCustomerView(customerId, name, phone, tally.OpenDebt, tally.OpenCount, tally.LastActivityAt));
        }

        // Rows are ordered by highest debt, then most recent activity, then name.
        return [.. rows.OrderByDescending(row => row.OpenDebt).ThenByDescending(row => row.LastActivityAt).ThenBy(row => row.CustomerName, StringComparer.CurrentCulture)];
    }
}
