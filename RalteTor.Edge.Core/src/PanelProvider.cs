/*
 * Immutable records that carry a closed session's figures, its per-method collections and its
 * payments.
 */
namespace RalteTor.Edge.Core;

public sealed record PanelClosure(
    DateTimeOffset? EndedAt,
    decimal SessionAmount,
    decimal OrderAmount,
    decimal TransferredAmount,
    decimal DiscountAmount,
    decimal TotalAmount,
    decimal PaidAmount,
    string PaymentMethod,
    bool IsFree,
    string? FreeReason,
    string? ClosedByName,
    IReadOnlyList<PanelCollection> Collections);

/// <summary>
/// One entry per payment method in PanelClosure.Collections.
/// </summary>
public sealed record PanelCollection(string Method, decimal Amount);

public sealed record PanelPayment(long CloudPaymentId, decimal Amount, string Method,
    string Type, string? Note, DateTimeOffset? PaidAt);
