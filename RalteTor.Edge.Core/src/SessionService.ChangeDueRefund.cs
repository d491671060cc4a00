/*
 * Refunds a session's change due by walking its positive payments from newest to oldest, taking
 * from each no more than is still owed. Cash and card shares become outgoing cash movements tied
 * to the open shift. Balance shares are credited back to the customer, logged as a balance
 * movement and queued to the outbox. No SaveChanges call is made here, so the added rows stay
 * pending in the context.
 */
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;

namespace RalteTor.Edge.Core;

public sealed partial class SessionService
{
    /// <summary>Give back the change due on a session, newest payment first: cash and card change is
    /// logged as a cash-out in the open shift, balance payments are credited back to the customer.</summary>
    private async Task RefundChangeDueAsync(LocalSession s, decimal changeDue, DateTimeOffset now, CancellationToken ct)
    {
        // If no shift is open, shiftId stays null and the cash movements are logged without a
        // shift.
        var shift = await db.Shifts.FirstOrDefaultAsync(x => x.ClosedAt == null, ct);
        long? shiftId = shift?.Id;

        // Sorting happens in memory after the query, newest TakenAt first.
        var payments = (await db.Payments
                .Where(p => p.SessionId == s.Id && p.Amount > 0m)
                .ToListAsync(ct))
            .OrderByDescending(p => p.TakenAt)
            .ToList();

        decimal remaining = changeDue;
        foreach (var payment in payments)
        {
            if (remaining <= 0m) break;
            // Example: change due 15 over payments of 10 (newest) and 20 takes 10 from the first
            // and 5 from the second.
            decimal amount = Math.Min(remaining, payment.Amount);
            // Any other method leaves remaining unchanged, so older payments cover that share.
            switch (payment.Method)
            {
                case "cash":
                case "card":
                    db.CashMovements.Add(new LocalCashMovement
                    {
                        ShiftId = shiftId,
                        Amount = amount,
                        Type = "out",
                        PaymentMethod = payment.Method,
                        Note = "change " + s.LocalUuid,
                        CreatedAt = now,
                        CredentialId = actor?.CredentialId,
                    });
                    remaining -= amount;
                    break;
                case "balance":
                    // A balance payment with no customer id, or whose customer isn't found, is
                    // skipped the same way.
                    if (payment.CustomerId is not long customerId) break;
                    var customer = await db.Customers.FindAsync(new object[] { customerId }, ct);
                    if (customer == null) break;
                    // The before value is kept so the movement records both sides of the credit.
                    decimal balanceBefore = customer.Balance;
                    customer.Balance += amount;
                    var movement = new LocalBalanceMovement
                    {
                        CustomerId = customerId,
                        Delta = amount,
                        Reason = "refund",
                        BalanceBefore = balanceBefore,
                        BalanceAfter = customer.Balance,
                        PaymentMethod = "balance",
                        SessionId = s.Id,
                        PaymentId = payment.Id,
                        CreatedAt = now,
                    };
                    db.BalanceMovements.Add(movement);
                    OutboxWriter.EnqueueBalanceMovement(db, movement, "customer.balance.refunded", s.LocalUuid, payment.LocalUuid, null);
                    remaining -= amount;
                    break;
            }
        }
    }
}
