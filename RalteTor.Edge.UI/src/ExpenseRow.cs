/*
 * Holds one expense with display strings built from its fields on every read.
 */
namespace RalteTor.Edge.UI;

internal sealed record ExpenseRow(long Id, string Category, string Title, decimal Amount)
{
    public string Label => $"{Category} · {Title}";
    public string AmountText => $"{Amount:N2} ₺";
}
