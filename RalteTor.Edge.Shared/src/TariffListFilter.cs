/*
 * Filters tariff views by state, type, category, sync state and free text. Apply runs Matches on
 * each item, and Matches needs every criterion to pass, with the field checks before the costlier
 * text search. The query is matched against the name, the display labels from TariffFormats and
 * TariffSyncLabels, and category names when a lookup is supplied.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalteTor.Edge.Shared;

public static class TariffListFilter
{
    public static IReadOnlyList<TariffManageView> Apply(
        IEnumerable<TariffManageView> items,
        string? query,
        string? type,
        TariffStateFilter state,
        long? categoryId,
        TariffSyncFilter sync,
        IReadOnlyDictionary<long, string>? categoryNames = null) =>
        items.Where(item => Matches(item, query, type, state, categoryId, sync, categoryNames)).ToList();

    public static bool Matches(
        TariffManageView tariff,
        string? query,
        string? type,
        TariffStateFilter state,
        long? categoryId,
        TariffSyncFilter sync,
        IReadOnlyDictionary<long, string>? categoryNames = null) =>
        MatchesState(tariff, state) &&
        MatchesType(tariff, type) &&
        MatchesCategory(tariff, categoryId) &&
        MatchesSync(tariff, sync) &&
        MatchesQuery(tariff, query, categoryNames);

    /// <summary>
    /// Active and Passive both leave out archived tariffs; any other filter value lets every tariff
    /// through.
    /// </summary>
    private static bool MatchesState(TariffManageView tariff, TariffStateFilter state) => state switch
    {
        TariffStateFilter.Active => tariff.IsActive && !tariff.Archived,
        TariffStateFilter.Passive => !tariff.IsActive && !tariff.Archived,
        TariffStateFilter.Archived => tariff.Archived,
        _ => true,
    };

    /// <summary>
    /// A null or empty type turns this filter off; otherwise the raw type code must match exactly
    /// and case-sensitively.
    /// </summary>
    private static bool MatchesType(TariffManageView tariff, string? type) =>
        string.IsNullOrEmpty(type) || string.Equals(tariff.Type, type, StringComparison.Ordinal);

    /// <summary>
    /// A tariff with no categories passes any category filter, so tariffs without a category appear
    /// under every category.
    /// </summary>
    private static bool MatchesCategory(TariffManageView tariff, long? categoryId) =>
        categoryId is null || tariff.CategoryIds.Count == 0 || tariff.CategoryIds.Contains(categoryId.Value);

    /// <summary>
    /// UpToDate is the complement of the four known states, so an unknown state counts as up to
    /// date, as it does in Describe.
    /// </summary>
    private static bool MatchesSync(TariffManageView tariff, TariffSyncFilter sync) => sync switch
    {
        TariffSyncFilter.Conflict => tariff.SyncState == "conflict",
        TariffSyncFilter.Failed => tariff.SyncState == "failed",
        TariffSyncFilter.Syncing => tariff.SyncState == "syncing",
        TariffSyncFilter.Pending => tariff.SyncState == "pending",
        TariffSyncFilter.UpToDate => tariff.SyncState is not ("conflict" or "failed" or "syncing" or "pending"),
        _ => true,
    };

    private static bool MatchesQuery(TariffManageView tariff, string? query, IReadOnlyDictionary<long, string>? categoryNames)
    {
        // A query that is only whitespace trims to empty and matches everything.
        var needle = query?.Trim();
        if (string.IsNullOrEmpty(needle))
        {
            return true;
        }

        // The needle is lowered once here so that each Contains call below can reuse it.
        var lowered = needle.ToLower(TariffFormats.Tr);
        if (Contains(tariff.Name, needle, lowered) ||
            Contains(TariffFormats.TypeLabel(tariff.Type), needle, lowered) ||
            Contains(TariffFormats.RateText(tariff), needle, lowered) ||
            Contains(TariffFormats.StateLabel(tariff), needle, lowered) ||
            Contains(TariffSyncLabels.Describe(tariff.SyncState), needle, lowered))
        {
            return true;
        }

        // Category names are searched only when a lookup is given; ids the lookup lacks are
        // skipped.
        return categoryNames is not null && tariff.CategoryIds.Any(id => categoryNames.TryGetValue(id, out var name) && Contains(name, needle, lowered));
    }

    /// <summary>
    /// The needle must not be null, because it is lowered before the haystack is checked.
    /// </summary>
    public static bool ContainsLoose(string? haystack, string needle) =>
        Contains(haystack, needle, needle.ToLower(TariffFormats.Tr));

    /// <summary>
    /// An empty or null haystack never matches. Ordinal ignore-case alone misses Turkish dotted
    /// capitals, so both sides are also lowered in tr-TR: "İndirim" against "indirim" fails the
    /// first test but matches after lowering.
    /// </summary>
    private static bool Contains(string? haystack, string needle, string loweredNeedle) =>
        !string.IsNullOrEmpty(haystack) &&
        (haystack.Contains(needle, StringComparison.OrdinalIgnoreCase) ||
         haystack.ToLower(TariffFormats.Tr).Contains(loweredNeedle, StringComparison.Ordinal));
}
