/*
 * Shows a data-reset failure notice in its own window, with no actions besides closing. The notice
 * title goes to both the window and the header. The summary and the blocker list are made visible
 * only when the notice reports having them; otherwise they stay as the markup sets them. Each
 * blocker is turned into a BlockerRow with its visibility values already worked out, so the list
 * template can bind to them directly.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using RalteTor.Edge.Shared;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

/// <summary>bulut veri sıfırlama önkoşul red bildirimi — sunucunun
/// sıfırlamayı engelleyen kayıtlarını listeler.</summary>
public partial class DataResetFailureDialog : FluentWindow
{
    public DataResetFailureDialog(DataResetFailureNotice notice)
    {
        InitializeComponent();
        Title = notice.Title;
        HeadTitle.Text = notice.Title;
        if (notice.HasMessage)
        {
            SummaryText.Text = notice.Message;
            SummaryText.Visibility = Visibility.Visible;
        }
        if (notice.HasBlockers)
        {
            // Each detail gets a bullet prefix, so details ["A", "B"] become ["• A", "• B"]. A
            // blocker without details or an action collapses those parts.
            var rows = notice.Blockers.Select(item => new BlockerRow(
                item.Message,
                item.Details.Select(detail => "• " + detail).ToList(),
                item.HasDetails ? Visibility.Visible : Visibility.Collapsed,
                item.Action,
                item.HasAction ? Visibility.Visible : Visibility.Collapsed)).ToList();
            // ToList builds the rows once, so the list does not rerun the projection.
            BlockersList.ItemsSource = rows;
            BlockersScroll.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Bindings resolve these properties by name, so renaming one also means changing the matching
    /// binding path.
    /// </summary>
    private sealed record BlockerRow(
        string Message,
        IReadOnlyList<string> Details,
        Visibility DetailsVisibility,
        string Action,
        Visibility ActionVisibility);

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
