/*
 * Pairs the last config pull time, kept as text, with a license status and a feature catalog,
 * either of which may be null.
 */
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

internal sealed record LicenseStatusEnvelope(
    string LastConfigPullAt,
    LicenseStatusDto? LicenseStatus,
    FeatureCatalogDto? FeatureCatalog);
