using System;
using System.Collections.Generic;
using System.Linq;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Üye indirimlerinin özeti: etiket, brüt, indirim ve net tutar.
/// </summary>
public sealed record MemberDiscountSummary(string Label, decimal Gross, decimal Discount, decimal Net)
{
    /// <summary>
    /// Uygulanan pozitif tutarlı teklifleri toplar; promosyon olmayan teklif varsa
    /// promosyonlar hesaba katılmaz. İndirim brüt tutarı aşmaz. Uygun teklif yoksa
    /// veya brüt sıfır/negatifse null.
    /// </summary>
    public static MemberDiscountSummary? From(decimal gross, IEnumerable<Offer> offers)
    {
        // A zero or negative gross returns null before offers are enumerated.
        if (gross <= 0m) return null;
        var applied = offers.Where(o => o.Applies && o.Amount > 0m).ToList();
        // Promotions are used only when no regular offer applies; they are never combined with
        // regular offers.
        if (applied.Any(o => !o.IsPromotion))
            applied = applied.Where(o => !o.IsPromotion).ToList();
        if (applied.Count == 0) return null;
        // The sum is capped at gross, so Net never drops below zero. Example: gross 100 and offers
        // 60 + 70 give discount 100 and net 0.
        var discount = Math.Min(gross, applied.Sum(o => o.Amount));
        return new MemberDiscountSummary(
            string.Join(" + ", applied.Select(o => o.Label)), gross, discount, gross - discount);
    }

    /// <summary>Tek bir indirim teklifi.</summary>
    public sealed record Offer(bool Applies, decimal Amount, string Label, bool IsPromotion = false);
}
