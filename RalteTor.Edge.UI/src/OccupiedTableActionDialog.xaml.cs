using System.Windows;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

/// <summary>
/// A session was dropped on an occupied table: merge it into the target's account, swap the two
/// tables' sessions, or back out (also when the window is closed).
/// </summary>
public partial class OccupiedTableActionDialog : FluentWindow
{
    public OccupiedTableActionDialog(string sourceName, string targetName)
    {
        InitializeComponent();
        HeadText.Text = $"{sourceName} → {targetName}";
        MergeButton.Content = $"Hesabı birleştir ({sourceName} hesabı {targetName} hesabına eklenir)";
        SwapButton.Content = $"Masaları değiştir ({sourceName} ↔ {targetName})";
    }

    internal OccupiedTableAction Action { get; private set; } = OccupiedTableAction.Cancel;

    private void Finish(OccupiedTableAction action)
    {
        Action = action;
        DialogResult = action != OccupiedTableAction.Cancel;
    }

    private void OnMerge(object sender, RoutedEventArgs e) => Finish(OccupiedTableAction.Merge);
    private void OnSwap(object sender, RoutedEventArgs e) => Finish(OccupiedTableAction.Swap);
}
