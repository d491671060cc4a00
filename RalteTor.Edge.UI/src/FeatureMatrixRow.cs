/*
 * Record holding one feature's label, description and coverage, all kept as plain strings.
 */
namespace RalteTor.Edge.UI;

internal sealed record FeatureMatrixRow(
    string Label,
    string Description,
    string Coverage);
