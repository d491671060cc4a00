/*
 * Positional record holding one expense's id, category, title, amount and date; compared by value.
 */
namespace RalteTor.Edge.Core;

public sealed record ExpenseView(long Id, string Category, string Title, decimal Amount, DateTimeOffset ExpenseDate);
