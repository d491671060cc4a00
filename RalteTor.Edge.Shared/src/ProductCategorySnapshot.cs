/*
 * Serializes a product category as camelCase JSON under a "productCategory" key and rebuilds the
 * same shape from the snake_case current state in a conflict response. Both shapes can then be
 * passed to DiffFields, which compares only name, sortOrder and isActive. TryReadAccepted keeps
 * just the id and revision from an accepted response.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RalteTor.Edge.Shared;

public static class ProductCategoryCloudState
{
    public static string BuildJson(ProductCategoryStateInput category)
    {
        var root = new JsonObject
        {
            ["productCategory"] = new JsonObject
            {
                ["id"] = category.Id,
                ["publicId"] = category.PublicId,
                ["revision"] = category.Revision,
                ["name"] = category.Name,
                ["sortOrder"] = category.SortOrder,
                ["isActive"] = category.IsActive,
            },
        };
        return root.ToJsonString();
    }

    /// <summary>
    /// The id, publicId and revision keys are not in this list, so they are never passed to the
    /// field comparison.
    /// </summary>
    private static readonly string[] ComparedFields = ["name", "sortOrder", "isActive"];

    public static IReadOnlyList<string> DiffFields(string localJson, string remoteJson) =>
        CatalogJson.Diff(localJson, remoteJson, "productCategory", ComparedFields);

    public static CatalogCloudConflictState? TryBuildFromConflictBody(
        string responseJson, long localId, string publicId, int fallbackRevision)
    {
        var opened = CatalogJson.OpenConflictBody(responseJson, fallbackRevision);
        if (opened is not { } body) return null;
        var (_, current, revision) = body;

        // The id and publicId come from the caller's local record. Only the revision is taken from
        // the opened response.
        var category = new JsonObject
        {
            ["id"] = localId,
            ["publicId"] = publicId,
            ["revision"] = revision,
        };

        // If current is not a JSON object, the snapshot holds only id, publicId and revision, and
        // the other keys are left out rather than set to null.
        if (current.ValueKind == JsonValueKind.Object)
        {
            CatalogJson.CopyString(current, category, "name", "name");
            CatalogJson.CopyInt(current, category, "sort_order", "sortOrder");
            CatalogJson.CopyBool(current, category, "is_active", "isActive");
        }

        return new CatalogCloudConflictState(
            new JsonObject { ["productCategory"] = category }.ToJsonString(),
            revision);
    }

    public static bool TryReadAccepted(string json, out AcceptedCatalogEntity accepted)
    {
        // The out value is assigned before the early false return, so callers always get zeros and
        // an empty collection on failure.
        accepted = new AcceptedCatalogEntity(0, 0, [], HasRecipeItems: false);
        var opened = CatalogJson.OpenAccepted(json, "productCategory");
        if (opened is not { } v) return false;
        accepted = new AcceptedCatalogEntity(v.Id, v.Revision, [], HasRecipeItems: false);
        return true;
    }
}
