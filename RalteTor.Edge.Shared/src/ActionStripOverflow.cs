namespace RalteTor.Edge.Shared;

/// <summary>One row of the strip, for <see cref="ActionStripOverflow.Compute"/>.
/// <param name="Width">laid-out button width in dips (a separator is its own fixed width)</param>
/// <param name="OverflowOrder">0 = never overflow; otherwise higher overflows first</param>
/// <param name="Present">false when the action isn't applicable at runtime — costs no width and
/// is never shown or counted</param>
/// </summary>
public readonly record struct StripItem(double Width, int OverflowOrder, bool IsSeparator, bool Present = true);

/// <summary>
/// A group separator is drawn <i>between</i> two buttons, so once an overflow rule empties a
/// group its separator has nothing on one side and would be left as a bare vertical line.
///
/// The list carries both invariants, so they are held by the layout rather than by each call site:
///   - a separator is shown only when there is a shown action before it (since the last shown
///     separator) and a shown action after it; and
///   - overflow drops the <b>latest</b> action of the highest order first.
/// </summary>
public static class ActionStripOverflow
{
    /// <summary>0 = never overflows.</summary>
    public const int Never = 0;

    public const int ActiveState = 1;

    public const int View = 2;

    public const int Customer = 3;

    public const int Loyalty = 4;

    public const int Reports = 5;

    public const int RecentClosed = 6;

    public const int Outage = 7;

    /// <summary>Drops actions from the highest OverflowOrder downward until the row — reserving
    /// <c>moreButtonWidth</c> for the overflow menu when something was dropped — fits, and returns
    /// which are shown. <c>items</c> is in strip order, so "the latest" is the highest index of a
    /// given order.
    /// </summary>
    public static bool[] Compute(IReadOnlyList<StripItem> items, double available, double moreButtonWidth)
    {
        // Applicability is settled before the budget loop: a group whose actions were never
        // present must neither carry its separators nor make the overflow button appear.
        var shown = items.Select(i => i.Present).ToArray();
        // Run once before the fit check so separators of absent groups cost no width in the first
        // comparison.
        ApplySeparators(items, shown);

        // The half-dip slack absorbs rounding in laid-out widths, so a row that fits to within
        // rounding is not overflowed.
        if (Total(items, shown) <= available + 0.5)
            return shown;

        // From here something will overflow, so the "more" button's width is reserved before
        // fitting the rest.
        var limit = available - moreButtonWidth;
        while (Total(items, shown) > limit + 0.5)
        {
            var latest = -1;
            // The >= comparison means ties go to the later index, so among equal orders the
            // rightmost action drops first.
            for (var i = 0; i < items.Count; i++)
                if (shown[i] && !items[i].IsSeparator && items[i].OverflowOrder > 0
                    && (latest < 0 || items[i].OverflowOrder >= items[latest].OverflowOrder))
                    latest = i;
            // Only Never-order actions and separators remain; nothing more can be dropped by
            // order.
            if (latest < 0)
                break;
            shown[latest] = false;
            // Recomputed after each drop, because emptying a group can orphan its separator and
            // that width must leave the total.
            ApplySeparators(items, shown);
        }

        // Still too wide with nothing left to drop: the separators go as well.
        if (Total(items, shown) > limit + 0.5)
            for (var i = 0; i < items.Count; i++)
                if (items[i].IsSeparator)
                    shown[i] = false;

        // May still exceed the limit when the Never actions alone are too wide; callers can check
        // with Fits.
        return shown;
    }

    /// <summary>Whether the shown items, plus the overflow button when anything overflowed, fit
    /// in <c>available</c>.
    /// </summary>
    public static bool Fits(IReadOnlyList<StripItem> items, bool[] shown, double available, double moreButtonWidth)
    {
        // The "more" button is counted only when some present action is hidden, matching what
        // Compute reserved.
        var extra = Overflowed(items, shown).Any() ? moreButtonWidth : 0;
        return Total(items, shown) + extra <= available + 0.5;
    }

    /// <summary>Indices that didn't fit — what the "more" button carries.</summary>
    public static IEnumerable<int> Overflowed(IReadOnlyList<StripItem> items, bool[] shown) =>
        Enumerable.Range(0, items.Count).Where(i => items[i].Present && !items[i].IsSeparator && !shown[i]);

    /// <summary>
    /// Absent items are never marked shown, so they contribute no width.
    /// </summary>
    private static double Total(IReadOnlyList<StripItem> items, bool[] shown) =>
        Enumerable.Range(0, items.Count).Where(i => shown[i]).Sum(i => items[i].Width);

    /// <summary>
    /// A separator is shown iff it is present, a shown action precedes it since the last shown
    /// separator, and a shown action follows it. Once a separator is dropped, the actions on either
    /// side pack together instead of being left apart by a divider that divides nothing.
    /// </summary>
    private static void ApplySeparators(IReadOnlyList<StripItem> items, bool[] shown)
    {
        var facesShownAction = false;
        for (var i = 0; i < items.Count; i++)
        {
            if (!items[i].IsSeparator)
            {
                // Any shown action since the last shown separator qualifies the next separator on
                // its left side.
                facesShownAction |= shown[i];
                continue;
            }
            var next = false;
            // Scans forward past later separators to the first shown action; e.g. A | B | with B
            // hidden leaves the second separator with nothing after it.
            for (var j = i + 1; j < items.Count && !next; j++)
                next = !items[j].IsSeparator && shown[j];
            shown[i] = items[i].Present && facesShownAction && next;
            // Reset so two separators with no shown action between them never both show.
            if (shown[i]) facesShownAction = false;
        }
    }

}
