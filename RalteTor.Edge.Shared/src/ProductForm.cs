/*
 * Holds catalog badges, per-field errors and a product form result, which is Ok only with a draft
 * and no errors.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace RalteTor.Edge.Shared;

public sealed record CatalogBadge(string Text, TariffBadgeTone Tone);
public sealed record CatalogFieldError(string Field, string Message);
public sealed record ProductFormResult(
    ProductDraft? Draft,
    IReadOnlyList<CatalogFieldError> Errors)
{
    public bool Ok => Draft is not null && Errors.Count == 0;
}
