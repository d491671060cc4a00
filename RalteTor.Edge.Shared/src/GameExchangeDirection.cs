/*
 * Defines the two exchange direction strings and accepts only those exact, case-sensitive values;
 * null is invalid.
 */
namespace RalteTor.Edge.Shared;

/// <summary>
/// Takas yönü değerleri.
/// </summary>
public static class GameExchangeDirection
{
    public const string Given = "given";
    public const string Taken = "taken";

    public static bool IsValid(string? direction) =>
        direction is Given or Taken;
}
