/*
 * Holds one option as an immutable pair of strings.
 */
namespace RalteTor.Edge.Shared;

/// <summary>
/// As a record, two options are equal when both strings match.
/// </summary>
public sealed record SupportOption(string Value, string Label);
