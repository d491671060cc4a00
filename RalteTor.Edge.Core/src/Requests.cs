using System;

namespace RalteTor.Edge.Core;

/// <summary>Calificación de un ticket de soporte resuelto.</summary>
public sealed record RateSupportTicketRequest(int Rating, string? Comment);

/// <summary>Cuentas por Cobrar. Fiar a un cliente del catálogo.</summary>
public sealed record CreateReceivableRequest(long CustomerId, decimal Amount, string? Note = null, string? ManagerPin = null);

/// <summary>Marcar todas las cuentas por cobrar como liquidadas. Reason opcional.</summary>
public sealed record ClearReceivablesRequest(string? Reason = null, string? ManagerPin = null);

/// <summary>"Transferir" — mover la sesión activa de esta máquina a otra.</summary>
public sealed record TransferIntoRequest(long TargetId, string? ManagerPin = null, long? TargetSessionId = null)
{
    public long TargetId { get; init; } = TargetSessionId ?? TargetId;
}

/// <summary>Add time: minutes and an optional amount.</summary>
public sealed record AddTimeRequest(int Minutes = 0, decimal? Amount = null);

/// <summary>Unified time-limit request (reset / unlimited / minutes / total / delta),
/// with ManagerPin + Reason + an idempotency key.</summary>
/// The till's editor sends no action: "minutes" is then the new total, "amount" the total
/// amount, and neither means unlimited.
public sealed record TimeLimitRequest(
    string? Action = null, int? Minutes = null, int? TotalMinutes = null,
    decimal? TotalAmount = null, bool Unlimited = false, decimal? PrepaidDelta = null,
    string? PrepaidMethod = null,
    string? Reason = null, string? ManagerPin = null, string? IdempotencyKey = null, decimal? Amount = null)
{
    public int? TotalMinutes { get; init; } = TotalMinutes ?? (Action is null ? Minutes : null);
    public decimal? TotalAmount { get; init; } = TotalAmount ?? Amount;
    public bool Unlimited { get; init; } = Unlimited || (Action is null && (TotalMinutes ?? Minutes) is null && (TotalAmount ?? Amount) is null);
}
