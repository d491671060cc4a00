/*
 * Shows pending membership signup requests in a window and sends approve, snooze or reject
 * decisions to the local API. When the window loads it fetches the list. Render rebuilds the rows
 * in code, and each row's buttons are enabled only when the view reports the cloud as available. A
 * button click runs DecideAsync, which posts the decision and re-renders from the view returned in
 * the response, if there is one. It then reports the result in a banner. The shared _busy flag
 * allows only one decision at a time and blocks closing meanwhile. Changed tells the caller
 * whether any decision succeeded.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using RalteTor.Edge.Shared;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;
using TextBlock = System.Windows.Controls.TextBlock;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace RalteTor.Edge.UI;

/// <summary>
/// <para>Onay bekleyen üyelik taleplerini listeler; talepler onaylanabilir, bekletilebilir veya
/// reddedilebilir. Buluttan ulaşılamadığında hiçbir karar verilemez. Bir karar uygulandığında
/// <see cref="Changed"/> bayrağını ayarlar.</para>
/// </summary>
public partial class CustomerSignupsWindow : FluentWindow
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property matching for both the list fetch and
    /// the decision response.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// These brushes are used when theme resources are missing. The soft variants have low alpha so
    /// they tint the banner background rather than fill it.
    /// </summary>
    private static readonly Brush SuccessSoftFallback = new SolidColorBrush(Color.FromArgb(0x22, 0x16, 0xA3, 0x4A));

    private static readonly Brush SuccessInkFallback = new SolidColorBrush(Color.FromRgb(0x16, 0xA3, 0x4A));

    private static readonly Brush DangerInkFallback = new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26));

    private static readonly Brush DangerSoftFallback = new SolidColorBrush(Color.FromArgb(0x26, 0xDC, 0x26, 0x26));

    private readonly HttpClient _http;
    /// <summary>
    /// Set for the length of a decision request. DecideAsync and OnClose both return early while it
    /// is true.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// True iff a request was applied.
    /// </summary>
    public bool Changed { get; private set; }

    public CustomerSignupsWindow(Window owner, HttpClient http)
    {
        InitializeComponent();
        Owner = owner;
        _http = http;
        // Loading starts once the window is shown. The async lambda means the handler runs as an
        // async void event handler.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        CustomerSignupsView? view;
        try
        {
            // The relative path is resolved against the injected client's BaseAddress.
            view = await _http.GetFromJsonAsync<CustomerSignupsView>("/api/local/customer-signups", Json);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Network failures, timeouts or cancellations, and malformed JSON all fall through to
            // the unavailable view; other exceptions are not caught.
            view = null;
        }

        // A JSON null body also produces a null view, so it ends up in the same fallback as a
        // failed request.
        Render(view ?? CustomerSignupsView.Unavailable);
    }

    private void Render(CustomerSignupsView view)
    {
        // Clearing first lets Render be called again after a decision without duplicating rows.
        RowsPanel.Children.Clear();

        // Rows are still listed when the cloud is unreachable; only their buttons are disabled,
        // through canDecide.
        if (!view.CloudAvailable)
            ShowBanner("Buluta ulaşılamadı; liste son bilinen hâliyle gösteriliyor ve karar verilemiyor.", success: false);

        // The empty-list message tells "nothing pending" apart from "could not fetch".
        if (view.Items.Count == 0)
        {
            RowsPanel.Children.Add(new TextBlock
            {
                Text = view.CloudAvailable
                    ? "Onay bekleyen üyelik talebi yok."
                    : "Talepler alınamadı.",
                FontSize = 13,
                Foreground = Ink3,
            });
            return;
        }

        foreach (var item in view.Items)
            RowsPanel.Children.Add(BuildRow(item, view.CloudAvailable));
    }

    private Border BuildRow(CustomerSignupItem item, bool canDecide)
    {
        var name = new TextBlock
        {
            Text = item.Name,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = TryFindResource("Ink") as Brush ?? Brushes.Black,
        };
        // Blank parts are filtered out before joining, so a missing phone or time leaves no stray
        // separator. For example, a null phone with a set time on a new request gives "time ·
        // Yeni".
        var meta = new TextBlock
        {
            Text = string.Join(" · ", new[] { item.PhoneMasked, FormatTime(item.CreatedAt), item.Snoozed ? "Bekletildi" : "Yeni" }
                .Where(part => !string.IsNullOrWhiteSpace(part))),
            FontSize = 12,
            Margin = new Thickness(0, 2, 0, 0),
            Foreground = Ink3,
        };
        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        actions.Children.Add(DecisionButton("Onayla", ControlAppearance.Success, item, "approve", canDecide));
        // Snooze is only offered for requests that are not already snoozed, so snoozed rows show
        // just two buttons.
        if (!item.Snoozed)
            actions.Children.Add(DecisionButton("Beklet", ControlAppearance.Secondary, item, "snooze", canDecide));
        actions.Children.Add(DecisionButton("Reddet", ControlAppearance.Danger, item, "reject", canDecide));

        // The star column takes the remaining width for the text, and the auto column fits the
        // buttons at the right.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var textPanel = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        textPanel.Children.Add(name);
        textPanel.Children.Add(meta);
        grid.Children.Add(textPanel);
        Grid.SetColumn(actions, 1);
        grid.Children.Add(actions);

        return new Border
        {
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 8),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            BorderBrush = TryFindResource("Stroke") as Brush ?? Brushes.LightGray,
            Background = TryFindResource("Surface") as Brush ?? Brushes.Transparent,
            Child = grid,
        };
    }

    private Button DecisionButton(string label, ControlAppearance appearance, CustomerSignupItem item, string decision, bool enabled)
    {
        var button = new Button
        {
            Content = label,
            Appearance = appearance,
            Margin = new Thickness(6, 0, 0, 0),
            MinWidth = 84,
            Height = 38,
            IsEnabled = enabled,
        };
        // Each handler captures its own item and decision code. The code becomes the last segment
        // of the POST URL.
        button.Click += async (_, _) => await DecideAsync(item, decision);
        return button;
    }

    private async Task DecideAsync(CustomerSignupItem item, string decision)
    {
        // Ignores clicks that arrive while another decision is still in flight.
        if (_busy)
            return;

        // Only reject asks for confirmation. Any answer other than Yes returns before the busy
        // flag is set.
        if (decision == "reject"
            && MessageBox.Show(this, $"{item.Name} adlı kişinin üyelik talebi reddedilsin mi? Reddedilen kişi indirim ve puan alamaz.",
                "Talebi reddet", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        _busy = true;
        // Disabling the container disables every row button for the length of the request.
        RowsPanel.IsEnabled = false;

        try
        {
            CustomerSignupDecisionResult result;
            try
            {
                // The id is formatted with the invariant culture so the URL carries plain digits.
                // The request has no body, and success is judged from the response body's Ok
                // field, not the HTTP status code.
                using var resp = await _http.PostAsync($"/api/local/customer-signups/{item.CustomerId.ToString(System.Globalization.CultureInfo.InvariantCulture)}/{decision}", content: null);
                // A JSON null response becomes a failure with the catalog's default error message.
                result = await resp.Content.ReadFromJsonAsync<CustomerSignupDecisionResult>(Json)
                    ?? new CustomerSignupDecisionResult(false, CustomerSignupCatalog.ErrorMessage(null), null);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
            {
                result = new CustomerSignupDecisionResult(false, CustomerSignupCatalog.ErrorMessage("offline"), null);
            }

            if (result.Ok)
                Changed = true;

            // The rows are rebuilt only when the server returns a fresh view; otherwise the
            // current rows stay as they are.
            if (result.View is not null)
                Render(result.View);

            // A null message becomes empty, and ShowBanner then collapses the banner.
            ShowBanner(result.Message ?? string.Empty, result.Ok);
        }
        finally
        {
            // Runs even if an exception the catch above does not handle escapes, so the panel and
            // flag are always reset.
            RowsPanel.IsEnabled = true;
            _busy = false;
        }
    }

    private Brush Ink3 => TryFindResource("Ink3") as Brush ?? Brushes.Gray;

    private static string FormatTime(DateTimeOffset? createdAt)
    {
        if (createdAt is null)
            return string.Empty;

        // Uses the fixed tr-TR culture and a short day.month hours:minutes form, rather than the
        // current culture.
        return createdAt.Value.ToLocalTime().ToString("dd.MM HH:mm", CultureInfo.GetCultureInfo("tr-TR"));
    }

    private void ShowBanner(string message, bool success)
    {
        // An empty or blank message collapses the banner, but its colours are still updated below.
        StatusBanner.Visibility = string.IsNullOrWhiteSpace(message) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        StatusBannerText.Text = message;
        var ink = success
            ? (TryFindResource("StBusy") as Brush ?? SuccessInkFallback)
            : (TryFindResource("StExpired") as Brush ?? DangerInkFallback);
        // The success background always uses the fixed soft brush, while the danger background
        // checks the theme resource first.
        StatusBanner.Background = success
            ? SuccessSoftFallback
            : (TryFindResource("DangerSoft") as Brush ?? DangerSoftFallback);
        StatusBanner.BorderBrush = ink;
        StatusBannerText.Foreground = ink;
    }

    private async void OnRefresh(object sender, RoutedEventArgs e)
    {
        // Hides the previous banner before reloading; LoadAsync shows it again if the cloud is
        // still unavailable.
        StatusBanner.Visibility = System.Windows.Visibility.Collapsed;
        await LoadAsync();
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        // The close button does nothing while a decision is in flight, so the window stays open
        // until the request finishes.
        if (_busy)
            return;

        Close();
    }
}
