/*
 * Asks for the name of a copied hourly tariff, prefilled with a suggestion, and exposes the
 * trimmed name through TariffName once confirmed.
 */
using System.Windows;

namespace RalteTor.Edge.UI;

/// <summary>Saat tarifesi kopyalarken yeni tarife adını sorar.</summary>
public partial class TariffNameDialog
{
    public string TariffName { get; private set; } = string.Empty;

    public TariffNameDialog(string sourceName, string suggestedName)
    {
        InitializeComponent();
        HeadSub.Text = $"Kaynak: {sourceName}";
        NameBox.Text = suggestedName;
        // Selecting the suggestion after load lets typing replace it straight away.
        Loaded += (_, _) =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        };
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text?.Trim() ?? string.Empty;
        // A blank or whitespace-only name shows an error and keeps the dialog open.
        if (name.Length == 0)
        {
            Err.Text = "Tarife adı gerekli.";
            NameBox.Focus();
            return;
        }
        TariffName = name;
        DialogResult = true;
    }
}
