/*
 * Immutable records shaping customer query results: a ledger with debt, payment and open-debt
 * totals plus its entries, account payments, and customers with open receivables.
 */
namespace RalteTor.Edge.Core;

public sealed record CustomerLedgerView(
    long CustomerId, string CustomerName,
    decimal DebtTotal, decimal PaymentTotal, decimal OpenDebt,
    IReadOnlyList<CustomerLedgerEntry> Entries);

/// <summary>
/// Method is optional and defaults to null when not supplied.
/// </summary>
public sealed record CustomerLedgerEntry(
    DateTimeOffset At, string Description,
    decimal Debt, decimal Payment, decimal Balance,
    string Kind, string? Method = null);

public sealed record CustomerAccountPaymentView(
    DateTimeOffset PaidAt, decimal Amount,
    string Method, string Source, string Note);

public sealed record ReceivableCustomerView(
    long CustomerId, string CustomerName, string Phone,
    decimal OpenDebt, int OpenCount, DateTimeOffset? LastActivityAt);
