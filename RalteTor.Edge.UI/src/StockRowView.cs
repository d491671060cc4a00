using System.Windows;
using RalteTor.Edge.Shared;
using WpfUi = Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

/// <summary>One stock ledger row (read model).</summary>
public sealed record StockRowView(long ProductId, string Name, decimal Stock, bool TracksStock, bool Low);
