namespace RalteTor.Edge.Core;

/// <summary>
/// Vista de un movimiento de stock para el historial.
/// </summary>
public sealed record StockMovementView(
    long Id,
    long ProductId,
    string ProductName,
    decimal Delta,
    decimal StockBefore,
    decimal StockAfter,
    decimal? UnitCost,
    string Reason,
    string Type,
    DateTimeOffset CreatedAt
);
