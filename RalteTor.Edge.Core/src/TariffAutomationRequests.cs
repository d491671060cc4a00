/*
 * Request records for duplicating a tariff under a name and setting a product's recipe lines.
 */
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

public sealed record DuplicateTariffRequest(string Name);
public sealed record SetProductRecipeRequest(List<ProductRecipeLineDraft> Lines);
