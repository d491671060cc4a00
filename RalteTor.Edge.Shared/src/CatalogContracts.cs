using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Canonical, CLR-free, immutable product acceptance state: the cloud snapshot the edge receives
/// (Id/Revision/PublicId) followed by the value fields both the cloud and local validators
/// require. Field editors build the next state from accepted or submitted state; no edit mutates
/// accepted state. Names/order match the outbox product payload.
/// </summary>
public sealed record ProductStateInput(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("publicId")] string PublicId,
    [property: JsonPropertyName("revision")] int Revision,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("categoryPublicId")] string CategoryPublicId,
    [property: JsonPropertyName("price")] decimal Price,
    [property: JsonPropertyName("cost")] decimal? Cost,
    [property: JsonPropertyName("taxRate")] decimal? TaxRate,
    [property: JsonPropertyName("barcode")] string Barcode,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("unit")] string Unit,
    [property: JsonPropertyName("isIngredient")] bool IsIngredient,
    [property: JsonPropertyName("tracksStock")] bool TracksStock,
    [property: JsonPropertyName("minStock")] long MinStock,
    [property: JsonPropertyName("isActive")] bool IsActive,
    [property: JsonPropertyName("prepStation")] string PrepStation,
    [property: JsonPropertyName("sortOrder")] int SortOrder);

/// <summary>Recipe component of an ingredient product (composition edited, stock never).</summary>
public sealed record ProductRecipeState(
    long Id,
    string ComponentPublicId,
    decimal Quantity);

/// <summary>
/// Canonical, CLR-free, immutable category state (snapshot facts + the value fields the cloud
/// and local validators require).
/// </summary>
public sealed record ProductCategoryStateInput(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("publicId")] string PublicId,
    [property: JsonPropertyName("revision")] int Revision,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("sortOrder")] int SortOrder,
    [property: JsonPropertyName("isActive")] bool IsActive);

/// <summary>
/// Cloud's authored current catalog entity (its full product JSON — the editor baseline a moved
/// edit rebuilds on — and its current Revision), carried in the rejection detail by the cloud's
/// dual generated catalog result, never client constants.
/// </summary>
public sealed record CatalogCloudConflictState(
    [property: JsonPropertyName("json")] string Json,
    [property: JsonPropertyName("revision")] int Revision);

/// <summary>
/// Cloud-accepted entity state applied only after sync confirms a product/category write: the
/// cloud's authoritative Id and Revision, plus a product's recipe output as typed state. A
/// product payload without a well-formed recipe array carries the has-defined-recipe marker
/// false with an empty RecipeItems, so the cache updater can tell "recipe explicitly empty"
/// from "no recipe output".
/// </summary>
public sealed record AcceptedCatalogEntity(
    long CloudId,
    int Revision,
    IReadOnlyList<ProductRecipeState> RecipeItems,
    bool HasRecipeItems);
