/*
 * Immutable records that carry read-only account data: tariff periods and transfers within a
 * session, receivables, and a customer summary that nests receivables and payments.
 */
namespace RalteTor.Edge.Core;

public sealed record SessionTariffPeriodView(
    long TariffId,
    string TariffName,
    DateTimeOffset StartedAt,
    DateTimeOffset? EndedAt,
    int Minutes,
    decimal Amount);

public sealed record SessionTransferView(
    string FromTable,
    string TariffName,
    int Minutes,
    decimal Amount,
    DateTimeOffset At);

/// <summary>
/// Kind, ReceivableId and Note are optional; callers that omit them get "session", 0 and null.
/// </summary>
public sealed record ReceivableView(
    long SessionId,
    string SessionLocalUuid,
    long CustomerId,
    string CustomerName,
    string TableName,
    DateTimeOffset ClosedAt,
    decimal TotalAmount,
    decimal PaidAmount,
    decimal RemainingAmount,
    string Kind = "session",
    long ReceivableId = 0,
    string? Note = null);

/// <summary>
/// Record equality compares Debts and Payments by reference, so equal contents in different list
/// instances are not equal.
/// </summary>
public sealed record CustomerAccountView(
    long CustomerId,
    string CustomerName,
    decimal Balance,
    decimal OpenDebt,
    decimal CollectedTotal,
    IReadOnlyList<ReceivableView> Debts,
    IReadOnlyList<CustomerAccountPaymentView> Payments);
