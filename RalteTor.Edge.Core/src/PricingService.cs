using RalteTor.Edge.Data;

namespace RalteTor.Edge.Core;

/// <summary>
/// Discount math. Invariant: <c>result in [0, gross]</c>.
/// </summary>
public static class DiscountMath {
	/// <summary>
	/// Resolves a discount given gross and the caller's inputs. Percent
	/// (share of gross) wins over amount; negative or over-gross discounts get
	/// clamped. Returns 0 when gross is not positive.
	/// </summary>
	public static decimal Resolve(decimal gross, decimal? amount, decimal? percent) {
		// Percent uses the share of gross, so 12.5% of 99.99 is 12.49875, rounded to 12.50; an
		// amount of 150 on a gross of 100 is clamped to 100.
		if (gross <= 0) return 0;
		var computed = percent is not null
			? Math.Round(gross * percent.Value / 100m, 2, MidpointRounding.AwayFromZero)
			: (amount ?? 0);
		return Math.Clamp(computed, 0m, gross);
	}

	/// <summary>
	/// Percentage that a computed discount is equal to on this gross
	/// (two decimals, rounded). Zero when gross is not positive.
	/// </summary>
	public static decimal EffectivePercent(decimal gross, decimal discount) =>
		gross <= 0 ? 0 : Math.Round(discount / gross * 100m, 2, MidpointRounding.AwayFromZero);
}

/// <summary>
/// Orchestrates discount resolution against LOCAL meta: verifies the manager
/// PIN when one is supplied, enforces the role-or-override gate and the policy
/// ceiling.
/// </summary>
public static class DiscountPolicy {
	/// <summary>
	/// Resolves the discount for a gross amount. Returns <c>(0, null)</c> when
	/// there is no discount input or it is zero. Throws
	/// <see cref="InvalidOperationException"/> on a bad PIN, a discount the
	/// caller is not permitted, or a policy breach.
	/// </summary>
	public static async Task<(decimal Discount, long ? AuthorisedBy)> ApplyAsync(OverrideService ov, EdgeDbContext db, decimal gross, DiscountInput? input, CancellationToken ct) {
		if (input is null) return (0, null);
		var discount = DiscountMath.Resolve(gross, input.Amount, input.Percent);
		if (discount <= 0) return (0, null);
		var maxMeta = await db.Meta.FindAsync(["policy.maxDiscountPercent"], ct);
		// A missing or unparsable ceiling means 100, so no percent discount can exceed the cap
		// without the setting.
		var max = maxMeta is not null && decimal.TryParse(maxMeta.Value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var m) ? m : 100m;
		OverrideResult? ovRes = null;
		if (!string.IsNullOrEmpty(input.ManagerPin)) {
			ovRes = await ov.VerifyAsync(input.ManagerPin, ct);
			if (!ovRes.Ok) throw new InvalidOperationException("Yönetici onayı geçersiz");
			// Self-approval becomes null when the role already permits discounts, and throws when
			// it does not, so a user never approves their own discount.
			ovRes = ov.WithoutSelfApproval(ovRes, !input.RolePermit);
		}
		// Either the caller's role permits it or a non-self approver with discount rights supplied
		// a PIN.
		if (!(input.RolePermit || ovRes is { Ok: true, CanDiscount: true })) throw new InvalidOperationException("İskonto için yetki veya yönetici onayı gerekli");
		// An admin's approval lifts the policy ceiling.
		var raised = ovRes?.Role == "admin";
		// Both the requested percent and the percent after clamping and rounding are checked, so a
		// percent just over the cap cannot pass by rounding down.
		var rawPercent = gross > 0 ? discount / gross * 100m : 0m;
		var requestedPercent = input.Percent ?? rawPercent;
		// Approvals-off self-approval is tried only when no PIN approver exists, and lifts the
		// ceiling only for an admin station user; it writes an approval-not-asked log entry.
		if (!raised && ovRes is null && (requestedPercent > max || rawPercent > max))
			raised = await ov.ApprovalNotAskedAsync(input.ManagerPin, $"İskonto üst sınırını aşma (%{max})", self => self.Role == "admin", ct) is not null;
		if (!raised && (requestedPercent > max || rawPercent > max)) throw new InvalidOperationException($"İskonto sınırı %{max} aşıldı");
		// The approver Id is returned even when the role alone permitted the discount, and null
		// for approvals-off.
		return (discount, ovRes?.UserId);
	}
}
