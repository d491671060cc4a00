/*
 * Decides whether a tariff may be offered at a table. An inactive tariff is never offered, and an
 * active tariff is offered if it is the table's default. Otherwise it is offered when its JSON
 * list of category ids is absent, empty or contains the table's category.
 */
namespace RalteTor.Edge.Shared;

using System.Text.Json;

public static class TariffOffer
{
    public static bool IsOfferable(bool isActive, string? categoryIdsJson,
        long? tableCategoryId, long tariffId, long? tableDefaultTariffId)
    {
        // The table's default tariff passes even when its category list leaves out the table's
        // category.
        if (isActive && tableDefaultTariffId.HasValue
            && tableDefaultTariffId.GetValueOrDefault() == tariffId)
            return true;
        return IsOfferable(isActive, categoryIdsJson, tableCategoryId);
    }

    public static bool IsOfferable(bool isActive, string? categoryIdsJson,
        long? tableCategoryId)
    {
        if (!isActive)
            return false;

        // A tariff with no restriction, or a table with no category, accepts any active tariff.
        if (string.IsNullOrEmpty(categoryIdsJson) || !tableCategoryId.HasValue)
            return true;

        try
        {
            var categories = JsonSerializer.Deserialize<List<long>>(categoryIdsJson);
            // A JSON null or [] counts as unrestricted; for example "[3,7]" gives true for table
            // category 7 and false for 5.
            return categories is null || categories.Count == 0
                || categories.Contains(tableCategoryId.Value);
        }
        catch (JsonException)
        {
            // Structurally corrupt JSON: a broken row must surface as offerable,
            // never vanish silently.
            return true;
        }
    }
}
