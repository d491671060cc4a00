using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// Post-insert settlement for a <c>LocalPayment</c>: attaches it to the open
/// shift as a cash movement, and — when method is `balance` — debits the
/// customer, writes a <c>LocalBalanceMovement(spend)</c> and enqueues a
/// <c>customer.balance.used</c> outbox event carrying the payment's own
/// LocalUuid. Caller owns the surrounding transaction.
/// </summary>
public static class PaymentRouter {
	/// <summary>
	/// Runs the method-specific side effects for an already inserted payment.
	/// Rejects non-canonical payment methods, and methods that need a customer
	/// when none is given.
	/// </summary>
	public static async Task SettleAsync(EdgeDbContext db, LocalPayment payment, string method, long? customerId, long? sessionId, long? orderId, CancellationToken ct, StationContext? actor = null) {
		if (!PaymentMethods.IsCanonical(method))
			throw new InvalidOperationException("Geçersiz ödeme yöntemi: " + method);
		if (PaymentMethods.NeedsCustomer(method) && customerId is null)
			throw new InvalidOperationException("'" + method + "' ödemesi için müşteri gerekli.");
		var now = DateTimeOffset.UtcNow;
		// With no open shift the cash movement is still written with a null ShiftId.
		var shift = await db.Shifts.FirstOrDefaultAsync(s => s.ClosedAt == null, ct);
		db.CashMovements.Add(new LocalCashMovement {
			ShiftId = shift?.Id, Amount = payment.Amount,
			Type = "sale", PaymentMethod = method,
			Note = "payment " + payment.LocalUuid, CreatedAt = now, CredentialId = actor?.CredentialId,
		});
		if (method == "balance") {
			// This repeats the customer check because NeedsCustomer may not cover "balance"; it
			// also gives cid a non-null type.
			if (customerId is not { } cid) throw new InvalidOperationException("Bakiye ödemesi için müşteri gerekli");
			var c = await db.Customers.FindAsync([cid], ct) ?? throw new InvalidOperationException("Müşteri bulunamadı");
			// Balance can never go negative; an equal amount brings it exactly to zero.
			if (payment.Amount > c.Balance) throw new InvalidOperationException("Yetersiz bakiye");
			var before = c.Balance;
			c.Balance -= payment.Amount;
			var mv = new LocalBalanceMovement {
				CustomerId = cid, Delta = -payment.Amount, Reason = "spend",
				BalanceBefore = before, BalanceAfter = c.Balance,
				PaymentMethod = method, SessionId = sessionId, OrderId = orderId,
				CreatedAt = now,
			};
			db.BalanceMovements.Add(mv);
			// An unknown session Id yields a null session uuid rather than an error.
			var sessionLocalUuid = sessionId is long s ? await db.Sessions.Where(x => x.Id == s).Select(x => x.LocalUuid).FirstOrDefaultAsync(ct) : null;
			// The payment's own LocalUuid goes with the event so it can be tied to this payment;
			// the caller's transaction must commit for it to be sent.
			OutboxWriter.EnqueueBalanceMovement(db, mv, "customer.balance.used", sessionLocalUuid, payment.LocalUuid, actor);
		}
	}
}
