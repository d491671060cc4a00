/*
 * Immutable record pairing a left-hand text with a right-hand text.
 */
namespace RalteTor.Edge.UI;

internal sealed record DetailLine(string Left, string Right);
