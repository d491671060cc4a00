/*
 * Record pairing a category name with the feature matrix rows listed under it.
 */
namespace RalteTor.Edge.UI;

internal sealed record FeatureCategoryRow(
    string Category,
    IReadOnlyList<FeatureMatrixRow> Rows);
