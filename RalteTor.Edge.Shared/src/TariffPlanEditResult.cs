/*
 * Records an edit's outcome as a success flag, optional message and affected cell count.
 */
namespace RalteTor.Edge.Shared;

public sealed record TariffPlanEditResult(bool Ok, string? Message, int AffectedCells)
{
    /// <summary>
    /// A failure always reports zero affected cells.
    /// </summary>
    public static TariffPlanEditResult Failed(string message) => new(false, message, 0);

    /// <summary>
    /// A success carries a null message.
    /// </summary>
    public static TariffPlanEditResult Applied(int affectedCells) => new(true, null, affectedCells);
}
