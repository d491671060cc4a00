/*
 * Builds canonical JSON snapshots of a product and its recipe, compares a local and a remote
 * snapshot field by field, and reads server replies back into the same shapes. BuildJson writes
 * the local camelCase snapshot, and TryBuildFromConflictBody rebuilds a server conflict payload in
 * that shape, so DiffFields can compare the two strings. TryReadAccepted pulls the server id,
 * revision and returned recipe rows out of an accepted reply. The records at the end carry table
 * data for listing and for edit input.
 */
namespace RalteTor.Edge.Shared;

public static class ProductCloudState
{
    /// <summary>
    /// Product properties handed to the comparison; id, publicId and revision are not listed, so
    /// they are not passed to it.
    /// </summary>
    private static readonly string[] ComparedFields =
    [
        "name",
        "categoryPublicId",
        "price",
        "cost",
        "taxRate",
        "barcode",
        "description",
        "unit",
        "isIngredient",
        "tracksStock",
        "minStock",
        "isActive",
        "prepStation",
        "sortOrder",
    ];

    /// <summary>
    /// Recipe rows are ordered by componentPublicId with ordinal comparison, so the same recipe in
    /// any order yields the same string. Null cost or taxRate stays null, and when
    /// CatalogJson.Trimmed yields null, unit falls back to "adet" and prepStation to "none".
    /// </summary>
    public static string BuildJson(
        ProductStateInput product,
        IEnumerable<ProductRecipeState> recipe) =>
        new System.Text.Json.Nodes.JsonObject
        {
            ["product"] = new System.Text.Json.Nodes.JsonObject
            {
                ["id"] = product.Id,
                ["publicId"] = product.PublicId,
                ["revision"] = product.Revision,
                ["name"] = product.Name,
                ["categoryPublicId"] = product.CategoryPublicId,
                ["price"] = CatalogJson.Scale(product.Price),
                ["cost"] = product.Cost is { } ? CatalogJson.Scale(product.Cost.Value) : null,
                ["taxRate"] = product.TaxRate is { } ? CatalogJson.Scale(product.TaxRate.Value) : null,
                ["barcode"] = CatalogJson.Trimmed(product.Barcode),
                ["description"] = CatalogJson.Trimmed(product.Description),
                ["unit"] = CatalogJson.Trimmed(product.Unit) ?? "adet",
                ["isIngredient"] = product.IsIngredient,
                ["tracksStock"] = product.TracksStock,
                ["minStock"] = product.MinStock,
                ["isActive"] = product.IsActive,
                ["prepStation"] = CatalogJson.Trimmed(product.PrepStation) ?? "none",
                ["sortOrder"] = product.SortOrder,
            },
            ["recipeItems"] = new System.Text.Json.Nodes.JsonArray(
                [.. recipe.OrderBy(x => x.ComponentPublicId, StringComparer.Ordinal)
                    .Select(x => new System.Text.Json.Nodes.JsonObject
                    {
                        ["id"] = x.Id,
                        ["componentPublicId"] = x.ComponentPublicId,
                        ["quantity"] = CatalogJson.Scale(x.Quantity),
                    })]),
        }.ToJsonString();

    /// <summary>
    /// The projector turns recipeItems into one "componentPublicId|quantity" string per row,
    /// leaving row ids out, so rows that differ only by id compare equal. For example, rows for
    /// components b and a become two strings that sort with a first.
    /// </summary>
    public static IReadOnlyList<string> DiffFields(string localJson, string remoteJson) =>
        CatalogJson.Diff(
            localJson,
            remoteJson,
            "product",
            ComparedFields,
            "recipeItems",
            root =>
            {
                var rows = new List<string>();
                // A missing or non-array recipeItems gives an empty list, so it compares the same
                // as an empty recipe.
                if (!root.TryGetProperty("recipeItems", out var recipe) ||
                    recipe.ValueKind != System.Text.Json.JsonValueKind.Array)
                {
                    return rows;
                }

                foreach (var row in recipe.EnumerateArray())
                {
                    rows.Add(string.Join(
                        '|',
                        CatalogJson.RawOrNull(row, "componentPublicId"),
                        CatalogJson.RawOrNull(row, "quantity")));
                }

                // Sorting makes the comparison ignore the order of rows in the JSON.
                rows.Sort(StringComparer.Ordinal);
                return rows;
            });

    /// <summary>
    /// Returns null when CatalogJson.OpenConflictBody rejects the body. Otherwise id and publicId
    /// come from the caller's local values, and revision comes from the result of OpenConflictBody,
    /// which also receives fallbackRevision.
    /// </summary>
    public static CatalogCloudConflictState? TryBuildFromConflictBody(
        string responseJson,
        long localId,
        string publicId,
        int fallbackRevision)
    {
        var root = CatalogJson.OpenConflictBody(responseJson, fallbackRevision);
        if (root is null)
        {
            return null;
        }

        var (_, payload, revision) = root.Value;
        var product = new System.Text.Json.Nodes.JsonObject
        {
            ["id"] = localId,
            ["publicId"] = publicId,
            ["revision"] = revision,
        };
        // When the payload is not an object, the snapshot holds only id, publicId and revision.
        if (payload.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            // Server snake_case names are copied under the camelCase names that BuildJson writes
            // and ComparedFields lists.
            CatalogJson.CopyString(payload, product, "name", "name");
            CatalogJson.CopyString(payload, product, "category_public_id", "categoryPublicId");
            CatalogJson.CopyDecimal(payload, product, "price", "price");
            CatalogJson.CopyDecimal(payload, product, "cost", "cost");
            CatalogJson.CopyDecimal(payload, product, "tax_rate", "taxRate");
            CatalogJson.CopyString(payload, product, "barcode", "barcode");
            CatalogJson.CopyString(payload, product, "description", "description");
            CatalogJson.CopyString(payload, product, "unit", "unit");
            CatalogJson.CopyBool(payload, product, "is_ingredient", "isIngredient");
            CatalogJson.CopyBool(payload, product, "track_stock", "tracksStock");
            CatalogJson.CopyInt(payload, product, "min_stock", "minStock");
            CatalogJson.CopyBool(payload, product, "is_active", "isActive");
            CatalogJson.CopyString(payload, product, "prep_station", "prepStation");
            CatalogJson.CopyInt(payload, product, "sort_order", "sortOrder");
        }

        var state = new System.Text.Json.Nodes.JsonObject { ["product"] = product };
        // The snake_case recipe_items key is checked first and recipeItems second. If neither is
        // an array, no recipeItems key is written, and DiffFields then reads this side as an empty
        // recipe.
        if (payload.ValueKind == System.Text.Json.JsonValueKind.Object &&
            payload.TryGetProperty("recipe_items", out var recipe) &&
            recipe.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            state["recipeItems"] = ConflictRecipe(recipe);
        }
        else if (payload.ValueKind == System.Text.Json.JsonValueKind.Object &&
                 payload.TryGetProperty("recipeItems", out var camelRecipe) &&
                 camelRecipe.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            state["recipeItems"] = ConflictRecipe(camelRecipe);
        }

        return new CatalogCloudConflictState(state.ToJsonString(), revision);
    }

    public static bool TryReadAccepted(string json, out AcceptedCatalogEntity accepted)
    {
        // The out value is set before any return, so callers get zero ids and an empty recipe when
        // the method returns false.
        accepted = new AcceptedCatalogEntity(0, 0, [], false);
        var root = CatalogJson.OpenAccepted(json, "product");
        if (root is null)
        {
            return false;
        }

        var (reply, serverId, revision) = root.Value;
        var recipe = new List<ProductRecipeState>();
        // includesRecipes lets callers tell a reply with no recipe array apart from a reply whose
        // recipe array is empty.
        var includesRecipes = reply.TryGetProperty("recipeItems", out var rows) &&
                              rows.ValueKind == System.Text.Json.JsonValueKind.Array;
        if (includesRecipes)
        {
            foreach (var row in rows.EnumerateArray())
            {
                // Rows that are not objects are skipped. A missing id or quantity becomes 0.
                if (row.ValueKind != System.Text.Json.JsonValueKind.Object)
                {
                    continue;
                }

                recipe.Add(new ProductRecipeState(
                    CatalogJson.ReadLong(row, "id") ?? 0,
                    CatalogJson.ReadString(row, "componentPublicId"),
                    CatalogJson.ReadDecimal(row, "quantity") ?? 0));
            }
        }

        accepted = new AcceptedCatalogEntity(
            serverId,
            revision,
            recipe,
            includesRecipes);
        return true;
    }

    /// <summary>
    /// Either naming style is accepted for each field, and a missing quantity becomes 0. The id is
    /// written only when it is a JSON number that fits in Int64.
    /// </summary>
    private static System.Text.Json.Nodes.JsonArray ConflictRecipe(System.Text.Json.JsonElement lines)
    {
        var output = new List<System.Text.Json.Nodes.JsonObject>();
        foreach (var line in lines.EnumerateArray())
        {
            if (line.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                continue;
            }

            var row = new System.Text.Json.Nodes.JsonObject
            {
                ["componentPublicId"] = CatalogJson.ReadTextEither(
                    line,
                    "component_public_id",
                    "componentPublicId"),
                ["quantity"] = CatalogJson.Scale(
                    CatalogJson.ReadNumberEither(line, "quantity", "quantity") ?? 0),
            };
            if (CatalogJson.TryRead(line, "id", "id", out var id) &&
                id.ValueKind == System.Text.Json.JsonValueKind.Number &&
                id.TryGetInt64(out var value))
            {
                row["id"] = value;
            }

            output.Add(row);
        }

        var sorted = new System.Text.Json.Nodes.JsonArray();
        // Rows are ordered by componentPublicId with ordinal comparison, matching the order
        // BuildJson uses.
        foreach (var row in output.OrderBy(r => (string?)r["componentPublicId"], StringComparer.Ordinal))
        {
            sorted.Add(row);
        }

        return sorted;
    }
}

/// <summary>
/// Table row data for display: identity and revision, category, its own default tariff, open-bill
/// and local-only flags, sync state, open conflict id and last error. TypeLabel is optional and
/// defaults to null.
/// </summary>
public sealed record TableManageView(
    long Id,
    string PublicId,
    int Revision,
    string Name,
    long? CategoryId,
    string? CategoryName,
    long? OwnDefaultTariffId,
    string Icon,
    string Type,
    bool IsActive,
    bool LocalOnly,
    bool HasOpenBill,
    string SyncState,
    long? OpenConflictId,
    string LastError,
    string? TypeLabel = null);

/// <summary>
/// Input for creating or editing a table. Unlike TableManageView, CategoryId must be given here.
/// </summary>
public sealed record TableDraft(
    string Name,
    long CategoryId,
    long? DefaultTariffId,
    string Icon,
    string StationType);
