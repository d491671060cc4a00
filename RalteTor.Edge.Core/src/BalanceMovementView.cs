namespace RalteTor.Edge.Core;

/// <summary>Movimiento de saldo para la consulta del cliente — reason + delta + saldo resultante, sin leaks de operador. Nunca expone reference_table/reference_id ni created_by.</summary>
public sealed record BalanceMovementView(
    decimal Delta,
    string Reason,
    decimal BalanceAfter,
    DateTimeOffset CreatedAt);
