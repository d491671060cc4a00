/*
 * Groups the time charges and order lines carried over from another table in the checkout dialog
 * and exposes their subtotals for WPF binding. Subtotals are recomputed on every read, but
 * bindings only refresh when NotifySubtotalChanged is called after OrderLines is edited.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

    /// <summary>
    /// Masa değiştirme: başka masadan devralınan süre ve sipariş satırları grubu.
    /// </summary>
    public sealed class CheckoutTransferGroupVm : INotifyPropertyChanged
    {
        /// <summary>Devralınan masa.</summary>
        public string FromTable { get; init; } = string.Empty;

        /// <summary>Grup başlığı.</summary>
        public string HeaderTitle { get; init; } = string.Empty;

        /// <summary>Devir zamanı notu; boşsa gizlenir.</summary>
        public string? TransferredAtNote { get; init; }

        /// <summary>
        /// Whitespace-only or null notes collapse the row, so it takes no layout space.
        /// </summary>
        public Visibility TransferredAtVisibility
            => string.IsNullOrWhiteSpace(TransferredAtNote) ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>Devralınan süre satırları.</summary>
        public IReadOnlyList<BreakdownTransferTimeLine> TimeRows { get; init; } = Array.Empty<BreakdownTransferTimeLine>();

        /// <summary>Gruptaki sipariş satırları.</summary>
        public ObservableCollection<CheckoutLine> OrderLines { get; } = new();

        public decimal TimeSubtotal => TimeRows.Sum(r => r.Amount);
        public decimal OrdersSubtotal => OrderLines.Sum(l => l.LineTotal);
        /// <summary>
        /// An empty group totals 0; time rows of 40 and 10 plus a 25 order line give 75.
        /// </summary>
        public decimal GroupSubtotal => TimeSubtotal + OrdersSubtotal;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>OrderLines değiştikten sonra ara toplam bağlamalarını yeniler.</summary>
        public void NotifySubtotalChanged()
        {
            // TimeSubtotal is not raised because TimeRows is init-only.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OrdersSubtotal)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GroupSubtotal)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SubtotalText)));
        }

        /// <summary>
        /// N2 follows the current culture, so 75 may show as ₺75.00 or ₺75,00.
        /// </summary>
        public string SubtotalText => $"₺{GroupSubtotal:N2}";
    }
