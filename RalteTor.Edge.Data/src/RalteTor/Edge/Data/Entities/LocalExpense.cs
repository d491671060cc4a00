/*
 * Holds one expense with a category, title and amount; PaidFromDrawer flags how it was paid.
 */
namespace RalteTor.Edge.Data;

public class LocalExpense
{
    public long Id { get; set; }
    public decimal Amount { get; set; }
    public string Category { get; set; } = "";
    public long? CloudId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>
    /// Separate from CreatedAt, so the expense date can differ from the time it was entered.
    /// </summary>
    public DateTimeOffset ExpenseDate { get; set; }
    public string LocalUuid { get; set; } = Guid.NewGuid().ToString("N");
    public bool PaidFromDrawer { get; set; }
    public SyncStatus SyncStatus { get; set; }
    public string Title { get; set; } = "";
}
