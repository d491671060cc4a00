namespace RalteTor.Edge.Core;

/// <summary>
/// "N TL harcayan kaç dakika alır" — hedef tutardan süreye.
/// </summary>
public static class TimeBudget
{
    public const int MaxSpanMinutes = 1_440;

    /// <summary><paramref name="from"/>..<paramref name="cap"/> aralığında
    /// <c>price(d) ≤ amount</c> olan d; hiçbiri yoksa null (amount &lt; price(from), ya da
    /// from &gt; cap). <paramref name="monotone"/>: <c>price</c> aralıkta monoton artan →
    /// ikili arama ile en büyük d; değilse doğrusal tarama, ilk aşımdan önceki d.</summary>
    public static int? MaxAffordableMinutes(
        Func<int, decimal> price, decimal amount, int from, int cap, bool monotone)
    {
        // Returns null for an empty range, or when even the first duration costs more than the
        // amount.
        if (cap < from || price(from) > amount) return null;
        if (!monotone)
        {
            // The linear scan stops at the first overrun, even if a longer duration later becomes
            // affordable again.
            for (var d = from + 1; d <= cap; d++)
                if (price(d) > amount) return d - 1;
            return cap;
        }

        if (price(cap) <= amount) return cap; // tüm aralık ödenebilir
        var lo = from; // price(from) ≤ amount ön kabul
        var hi = cap; // price(cap) > amount
        // The loop keeps price(lo) ≤ amount < price(hi). For example, with from 30, cap 120 and
        // price(d) = d, an amount of 75 narrows down to lo = 75.
        while (hi - lo > 1)
        {
            var mid = lo + (hi - lo) / 2;
            if (price(mid) <= amount) lo = mid; else hi = mid;
        }
        return lo;
    }
}

public sealed class TimeBudgetTooLowException(string message, decimal minimumAmount)
    : InvalidOperationException(message)
{
    /// <summary>Makinece okunabilir hata kodu.</summary>
    public const string Code = "amount_below_minimum";

    public decimal MinimumAmount { get; } = minimumAmount;
}
