/*
 * Does the same job for a dining table under a "table" key: BuildJson writes the local state,
 * TryBuildFromConflictBody maps the snake_case server fields to camelCase keys, and DiffFields
 * compares six of them. Missing values are handled in different ways in the conflict path. A
 * missing or non-number category_id leaves categoryId out. Tariff and icon always get a key, set
 * to null when absent. stationType and typeLabel get a key only when the server sent that
 * property.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RalteTor.Edge.Shared;

/// <summary>Estado local de una mesa para escritura y conflictos.</summary>
public sealed record TableStateInput(
    long Id,
    string PublicId,
    int Revision,
    string Name,
    long? CategoryId,
    string? DefaultTariffPublicId,
    string? Icon,
    string Type,
    bool IsActive);

public static class TableCloudState
{
    public static string BuildJson(TableStateInput table)
    {
        // An empty icon is written as null, so a local "" and a remote icon that is missing or not
        // a string both end up as null.
        var root = new JsonObject
        {
            ["table"] = new JsonObject
            {
                ["id"] = table.Id,
                ["publicId"] = table.PublicId,
                ["revision"] = table.Revision,
                ["name"] = table.Name,
                ["categoryId"] = table.CategoryId,
                ["defaultTariffPublicId"] = table.DefaultTariffPublicId,
                ["icon"] = string.IsNullOrEmpty(table.Icon) ? null : table.Icon,
                ["stationType"] = TableTypes.CloudValueOf(table.Type),
                ["isActive"] = table.IsActive,
            },
        };
        return root.ToJsonString();
    }

    /// <summary>
    /// typeLabel is absent from this list, so a value set only by the conflict path never counts as
    /// a difference.
    /// </summary>
    private static readonly string[] ComparedFields =
    [
        "name", "categoryId", "defaultTariffPublicId", "icon", "stationType", "isActive",
    ];

    public static IReadOnlyList<string> DiffFields(string localJson, string remoteJson) =>
        CatalogJson.Diff(localJson, remoteJson, "table", ComparedFields);

    public static CatalogCloudConflictState? TryBuildFromConflictBody(
        string responseJson, long localId, string publicId, int fallbackRevision)
    {
        var opened = CatalogJson.OpenConflictBody(responseJson, fallbackRevision);
        if (opened is not { } body) return null;
        var (_, current, revision) = body;

        var table = new JsonObject
        {
            ["id"] = localId,
            ["publicId"] = publicId,
            ["revision"] = revision,
        };

        if (current.ValueKind == JsonValueKind.Object)
        {
            CatalogJson.CopyString(current, table, "name", "name");
            // Any other kind of value, including JSON null, leaves the categoryId key absent,
            // while the two fields below always get a key.
            if (current.TryGetProperty("category_id", out var cat)
                && cat.ValueKind == JsonValueKind.Number)
            {
                table["categoryId"] = cat.GetInt64();
            }

            // For example, a missing property or a number gives "defaultTariffPublicId": null.
            table["defaultTariffPublicId"] = current.TryGetProperty("default_tariff_public_id", out var tariff)
                && tariff.ValueKind == JsonValueKind.String
                    ? tariff.GetString()
                    : null;
            table["icon"] = current.TryGetProperty("icon", out var icon)
                && icon.ValueKind == JsonValueKind.String
                    ? icon.GetString()
                    : null;
            // If station_type is present but not a string (for example null), stationType is
            // written as null. If it is absent, the key is omitted.
            if (current.TryGetProperty("station_type", out var st))
            {
                table["stationType"] = st.ValueKind == JsonValueKind.String
                    ? TableTypes.CloudValueOf(st.GetString())
                    : null;
            }

            // BuildJson never writes typeLabel, so only snapshots built from a conflict response
            // carry it.
            if (current.TryGetProperty("type_label", out var label))
            {
                table["typeLabel"] = label.ValueKind == JsonValueKind.String
                    ? TableTypes.NormalizeTypeLabel(label.GetString())
                    : null;
            }

            CatalogJson.CopyBool(current, table, "is_active", "isActive");
        }

        return new CatalogCloudConflictState(
            new JsonObject { ["table"] = table }.ToJsonString(),
            revision);
    }

    public static bool TryReadAccepted(string json, out AcceptedCatalogEntity accepted)
    {
        accepted = new AcceptedCatalogEntity(0, 0, [], HasRecipeItems: false);
        // The table branch does not read recipe items, so the collection is empty and
        // HasRecipeItems is false.
        var opened = CatalogJson.OpenAccepted(json, "table");
        if (opened is not { } v) return false;
        accepted = new AcceptedCatalogEntity(v.Id, v.Revision, [], HasRecipeItems: false);
        return true;
    }
}
