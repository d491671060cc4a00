/*
 * Shows a read-only view of the station's license by fetching one JSON envelope from a local HTTP
 * endpoint and projecting it onto the window's controls. Loading runs when the window loads and
 * again on each refresh click, and both paths go through LoadAsync, which either renders the
 * status, usage, pending payment and feature matrix or falls back to the unknown state. The window
 * owns its HttpClient: the auth header is attached on load and the client is disposed when the
 * window closes. Static helpers map state codes, billing cycles and dates to display text and
 * theme resource keys.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using RalteTor.Edge.Shared;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

/// <summary>Read-only license status window backed by the local edge API.</summary>
public partial class LicenseStatusWindow : FluentWindow
{
    public string? StationToken { get; init; }

    private const string LocalApi = "http://127.0.0.1:9477";
    /// <summary>
    /// The 8-second timeout surfaces as a TaskCanceledException, which LoadAsync catches and shows
    /// as the unknown state with the error text.
    /// </summary>
    private readonly HttpClient _http = new() { BaseAddress = new Uri(LocalApi), Timeout = TimeSpan.FromSeconds(8) };

    public LicenseStatusWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Closed += OnWindowClosed;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(StationToken))
        {
            // Removing first keeps exactly one header value if OnLoaded runs again, since Add
            // would otherwise append a second value; a blank token sends no header at all.
            _http.DefaultRequestHeaders.Remove("X-Edge-Auth");
            _http.DefaultRequestHeaders.Add("X-Edge-Auth", StationToken);
        }

        await LoadAsync();
    }

    private void OnWindowClosed(object sender, EventArgs e)
    {
        _http.Dispose();
    }

    private async void OnRefresh(object sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        LoadErrorText.Visibility = Visibility.Collapsed;
        try
        {
            // A literal JSON null body yields a null payload, which leads to the unknown state
            // below rather than an exception.
            var payload = await _http.GetFromJsonAsync<LicenseStatusEnvelope>("/api/local/license-status", Json);
            // Freshness is rendered before the status check, so the last sync time still shows
            // when the status itself is missing.
            RenderFreshness(payload?.LastConfigPullAt);
            var status = payload?.LicenseStatus;
            if (status is null)
            {
                UnknownState.Visibility = Visibility.Visible;
                ContentPanel.Visibility = Visibility.Collapsed;
                return;
            }
            UnknownState.Visibility = Visibility.Collapsed;
            ContentPanel.Visibility = Visibility.Visible;
            RenderStatus(status);
            // The payload cannot be null here, because a non-null status was read from it.
            RenderCatalog(payload!.FeatureCatalog);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // Only transport, timeout and JSON errors are caught; any other exception escapes this
            // method and the async void handler that awaited it.
            UnknownState.Visibility = Visibility.Visible;
            ContentPanel.Visibility = Visibility.Collapsed;
            LoadErrorText.Visibility = Visibility.Visible;
        }
    }

    private void RenderFreshness(string? value)
    {
        SyncFreshnessText.Text = DateTimeOffset.TryParse(value, out var at)
            ? $"Son bilinen bulut durumu · {at.ToLocalTime():dd.MM.yyyy HH:mm}"
            : "Son bilinen bulut durumu · henüz senkronlanmadı";
    }

    private void RenderStatus(LicenseStatusDto status)
    {
        // With no plan name, a manual license still gets a descriptive label, and anything else
        // reads as having no active package.
        PlanNameText.Text = status.PlanName
            ?? (status.AccessSource == "manual_license" ? "Manuel işletme lisansı" : "Aktif paket yok");
        // For subscriptions, a null or unrecognised billing cycle falls through to the monthly
        // label.
        AccessSourceText.Text = status.AccessSource switch
        {
            "manual_license" => "Manuel lisans · bulut otoritesi",
            "subscription" => status.BillingCycle switch
            {
                "yearly" => "Yıllık abonelik",
                "biennial" => "2 yıllık abonelik",
                "triennial" => "3 yıllık abonelik",
                "quadrennial" => "4 yıllık abonelik",
                "quinquennial" => "5 yıllık abonelik",
                _ => "Aylık abonelik"
            },
            _ => "Abonelik erişimi yok"
        };
        StateText.Text = StateLabel(status.State);
        var (badge, text) = BadgeTokens(status.State, status.AccessValid);
        // SetResourceReference binds the resource keys dynamically, so the badge colours follow
        // theme changes without rendering again.
        StateBadge.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, badge);
        StateText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, text);
        StartsAtText.Text = DateText(status.EffectiveStartsAt);
        EndsAtText.Text = EndText(status.EffectiveEndsAt);
        RenderUsage(TableUsageText, TableUsageBar, status.TablesUsed, status.MaxTables);
        RenderUsage(UserUsageText, UserUsageBar, status.UsersUsed, status.MaxUsers);
        RenderPendingPayment(status.PendingPayment);
    }

    // Read-only: shows the plan and amount of a pending payment and the exact
    // havale description to include with the bank transfer.
    private void RenderPendingPayment(PendingPaymentDto? payment)
    {
        if (payment is null)
        {
            PendingPaymentSummary.Text = "";
            PendingPaymentReference.Text = "";
            PendingPaymentReference.Visibility = Visibility.Collapsed;
            PendingPaymentCard.Visibility = Visibility.Collapsed;
            return;
        }

        // The summary drops the plan name when it is blank, so it reads as the amount alone rather
        // than a leading separator.
        var amount = PendingPaymentChip.FormatMoney(payment.Amount);
        var planName = payment.PlanName?.Trim();
        PendingPaymentSummary.Text = string.IsNullOrEmpty(planName)
            ? amount
            : $"{planName} · {amount}";
        if (string.IsNullOrWhiteSpace(payment.Reference))
        {
            PendingPaymentReference.Text = "";
            PendingPaymentReference.Visibility = Visibility.Collapsed;
        }
        else
        {
            PendingPaymentReference.Text = $"Havale açıklaması: {payment.Reference.Trim()}";
            PendingPaymentReference.Visibility = Visibility.Visible;
        }
        PendingPaymentCard.Visibility = Visibility.Visible;
    }

    private void RenderCatalog(FeatureCatalogDto? catalog)
    {
        if (catalog is null)
        {
            FeatureMatrix.ItemsSource = Array.Empty<FeatureCategoryRow>();
            return;
        }
        // Each feature row lists every plan with a tick or dash, matched by ordinal key
        // comparison; with plans A holding the feature and B not, the text is "✓ A   — B".
        FeatureMatrix.ItemsSource = catalog.Catalog.Select(category => new FeatureCategoryRow(
            category.Key,
            category.Value.Select(feature => new FeatureMatrixRow(
                feature.Label,
                feature.Description ?? string.Empty,
                string.Join("   ", catalog.Plans.Select(plan => $"{(plan.FeatureKeys.Contains(feature.Key, StringComparer.Ordinal) ? "✓" : "—")} {plan.Name}"))
            )).ToList()
        )).ToList();
    }

    private static void RenderUsage(System.Windows.Controls.TextBlock text, System.Windows.Controls.ProgressBar bar, int used, int? maximum)
    {
        // A used count of 7 with a maximum of 10 shows "7 / 10" and a 70% bar, while 15 of 10 caps
        // the bar at 100. A null or zero maximum counts as unlimited and leaves the bar at 0.
        text.Text = maximum is > 0 ? $"{used:N0} / {maximum:N0}" : $"{used:N0} / Sınırsız";
        bar.Value = maximum is > 0 ? Math.Min(100, used * 100.0 / maximum.Value) : 0;
        bar.IsIndeterminate = false;
    }

    private static string EndText(DateTimeOffset? value)
    {
        if (value is null) return "Süresiz";
        var local = value.Value.ToLocalTime();
        // Remaining days round up and never go below zero, so 1.2 days left shows 2 and a past end
        // date shows 0.
        var remaining = Math.Max(0, (int)Math.Ceiling((local - DateTimeOffset.Now).TotalDays));
        return $"{local:dd.MM.yyyy} · {remaining} gün";
    }

    private static string DateText(DateTimeOffset? value) =>
        value?.ToLocalTime().ToString("dd.MM.yyyy") ?? "—";

    private static string StateLabel(string state) => state switch
    {
        "active" => "Aktif",
        "trial" => "Deneme",
        "pending_payment" or "payment_initiated" => "Ödeme bekliyor",
        "cancelled" => "İptal edildi",
        "expired" => "Süresi doldu",
        "tenant_disabled" => "İşletme kapalı",
        _ => "Aktif paket yok"
    };

    /// <summary>
    /// The when clause covers both active and trial, so an active state with invalid access falls
    /// to the danger tokens.
    /// </summary>
    private static (string Background, string Text) BadgeTokens(string state, bool accessValid) => state switch
    {
        "active" or "trial" when accessValid => ("SuccessSoft", "StBusy"),
        "pending_payment" or "payment_initiated" => ("WarnSoft", "StWarn"),
        _ => ("DangerSoft", "StExpired")
    };

    /// <summary>
    /// Web defaults match JSON property names case-insensitively and expect camelCase.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);
}
