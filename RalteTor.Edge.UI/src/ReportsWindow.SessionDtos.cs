using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;
using Colors      = System.Windows.Media.Colors;
using Brushes     = System.Windows.Media.Brushes;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace RalteTor.Edge.UI;

public partial class ReportsWindow : Wpf.Ui.Controls.FluentWindow
{
    // ─── Modelos UI ─────────────────────────────────────────────────
    /// <summary>
    /// Only the first eleven fields are required; the rest default so shorter payloads still bind,
    /// with TableId 0 and zero totals when absent.
    /// </summary>
    private sealed record SessionDto(
        long Id, string TableName, string TariffName,
        DateTimeOffset StartedAt, DateTimeOffset EndedAt,
        int Minutes, decimal Total, decimal Discount, decimal Paid,
        bool IsFree, string PaymentMethods,
        long TableId = 0, DateTimeOffset? RefundedAt = null,
        long? CustomerId = null,
        decimal OrderTotal = 0m,
        decimal UsageTotal = 0m,
        string? Cashier = null,
        string? Zone = null,
        bool IsCancelled = false,
        decimal? AttributedAmount = null,
        bool IsTransferred = false,            // ← viajó a otra mesa terminada
        decimal TransferredUsageTotal = 0m,     // ← monto que viajó a la otra mesa
        string? FreeReason = null,              // ← motivo del override FREE
        decimal OrderDiscount = 0m, string? TransferNote = null, string? StatusMeta = null,
        string? RefundReason = null, string? CancelReason = null);
    /// <summary>
    /// ProductId is nullable, so a sale line can carry a name without a catalog product.
    /// </summary>
    private sealed record ProductReportDto(long? ProductId, string Name, int Quantity, decimal Total);
    /// <summary>
    /// CategorySort defaults to 9999 so tables without a category sort after those that have one.
    /// </summary>
    private sealed record TableFilterDto(long Id, string Name,
        string? Zone = null,
        string? CategoryName = null, int CategorySort = 9999,
        long? CategoryId = null);

    // Catálogo de todas las mesas.
    private sealed record TableCatalogItem(
        long Id, string Name, string? Section, int CategorySort)
    {
        /// <summary>
        /// Shows "Section — Name" when Section has text, otherwise just Name; a null, empty or
        /// whitespace-only Section falls back to the bare name, e.g. ("Salón", "Mesa 3") gives
        /// "Salón — Mesa 3".
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(Section)
            ? Name
            : $"{Section} — {Name}";
    }
}
