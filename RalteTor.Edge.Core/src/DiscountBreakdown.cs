/*
 * Turns a claimed list of discount lines into one whose amounts add up exactly to the given total.
 * It rounds each line to cents and scales the lines in proportion when their sum differs from the
 * total. Any rounding remainder goes onto the largest line. When no usable line is left, it
 * returns a single line covering the whole total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

public static class DiscountBreakdown
{
    public static IReadOnlyList<DiscountLine> Build(
        IReadOnlyList<DiscountLine>? claimed,
        decimal total,
        string fallbackType,
        string fallbackLabel)
    {
        // A zero or negative total yields no lines at all, even if discount lines were claimed.
        if (total <= 0)
        {
            return Array.Empty<DiscountLine>();
        }

        // Null lines and lines of unknown type are dropped, and amounts are rounded before lines
        // of zero or less are removed, so a claimed 0.004 disappears.
        var normalized = (claimed ?? Array.Empty<DiscountLine>())
            .Where(line => line is not null && DiscountBreakdownType.IsKnown(line.Type))
            .Select(line => line with { Amount = Round(line.Amount) })
            .Where(line => line.Amount > 0)
            .ToList();
        if (normalized.Count == 0)
        {
            return new[] { Fallback(total, fallbackType, fallbackLabel) };
        }

        var claimedTotal = normalized.Sum(line => line.Amount);
        if (claimedTotal == total)
        {
            return normalized;
        }

        // Each line is scaled by total over claimed sum, so claims of 3 and 1 against a total of 2
        // become 1.50 and 0.50.
        var balanced = normalized
            .Select(line => line with { Amount = Round(line.Amount * total / claimedTotal) })
            .Where(line => line.Amount > 0)
            .ToList();
        if (balanced.Count == 0)
        {
            return new[] { Fallback(total, fallbackType, fallbackLabel) };
        }

        var remainder = total - balanced.Sum(line => line.Amount);
        if (remainder != 0)
        {
            // The first line with the largest amount absorbs the cent left over from rounding, so
            // three lines of 0.33 against a total of 1 end as 0.34, 0.33 and 0.33.
            var absorber = balanced.IndexOf(balanced.MaxBy(line => line.Amount)!);
            var adjusted = balanced[absorber].Amount + remainder;
            if (adjusted <= 0)
            {
                return new[] { Fallback(total, fallbackType, fallbackLabel) };
            }

            balanced[absorber] = balanced[absorber] with { Amount = adjusted };
        }

        return balanced;
    }

    /// <summary>
    /// A fallback type that is not a known type is replaced by "manual".
    /// </summary>
    private static DiscountLine Fallback(decimal total, string fallbackType, string fallbackLabel) =>
        new(DiscountBreakdownType.IsKnown(fallbackType)
            ? fallbackType
            : "manual", total, fallbackLabel);

    private static decimal Round(decimal amount) => decimal.Round(amount, 2, MidpointRounding.AwayFromZero);
}
