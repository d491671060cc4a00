/*
 * Immutable theme entry holding display text, a dark flag and named colours.
 */
using System.Collections.Generic;

namespace RalteTor.Edge.Shared;

public sealed record EdgeThemeDefinition(
    string Id,
    string Label,
    string Description,
    bool IsDark,
    IReadOnlyDictionary<string, string> Colors);
