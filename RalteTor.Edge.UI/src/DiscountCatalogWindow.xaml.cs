/*
 * Shows a read-only discount catalog, fetched from a local HTTP service, as three lists with
 * empty-state placeholders and a summary line. Loading the window sets the optional auth header
 * and loads the catalog once, the refresh handler loads it again, and closing the window disposes
 * the shared client. The records describe the expected JSON shape.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace RalteTor.Edge.UI;

public partial class DiscountCatalogWindow
{
    /// <summary>
    /// Web defaults match property names case-insensitively, so camelCase keys such as
    /// customerCampaigns bind to the record parameters.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public string? StationToken { get; init; }
    private const string LocalApi = "http://127.0.0.1:9477";
    /// <summary>
    /// Requests that exceed eight seconds throw, and LoadAsync turns that into the failure summary.
    /// </summary>
    private readonly HttpClient _http = new() { BaseAddress = new Uri(LocalApi), Timeout = TimeSpan.FromSeconds(8) };

    public DiscountCatalogWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Closed += OnWindowClosed;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // With a blank or missing token, requests go out without the header.
        if (!string.IsNullOrWhiteSpace(StationToken))
        {
            // Add would append a second value to an existing header, so any previous value is
            // removed first.
            _http.DefaultRequestHeaders.Remove("X-Edge-Auth");
            _http.DefaultRequestHeaders.Add("X-Edge-Auth", StationToken);
        }
        await LoadAsync();
    }

    private void OnWindowClosed(object? sender, EventArgs e) => _http.Dispose();

    private async void OnRefresh(object sender, RoutedEventArgs e) => await LoadAsync();

    private async Task LoadAsync()
    {
        try
        {
            var snapshot = await _http.GetFromJsonAsync<DiscountCatalogDto>(
                "/api/local/discount-catalog", Json);
            // A null snapshot or missing array becomes an empty list. For example, two promotions
            // and no coupons give counts 2 and 0, so only CouponEmpty becomes visible.
            var promotions = (snapshot?.Promotions ?? Array.Empty<PromotionCatalogDto>())
                .Select(DiscountCatalogItem.From).ToList();
            var coupons = (snapshot?.Coupons ?? Array.Empty<CouponCatalogDto>())
                .Select(DiscountCatalogItem.From).ToList();
            var campaigns = (snapshot?.CustomerCampaigns ?? Array.Empty<CustomerCampaignCatalogDto>())
                .Select(DiscountCatalogItem.From).ToList();

            PromotionList.ItemsSource = promotions;
            CouponList.ItemsSource = coupons;
            CampaignList.ItemsSource = campaigns;
            PromotionEmpty.Visibility = promotions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            CouponEmpty.Visibility = coupons.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            CampaignEmpty.Visibility = campaigns.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Shows the online label only when a snapshot exists and its Online flag is true.
            SummaryText.Text = $"{promotions.Count} promosyon · {coupons.Count} kupon · {campaigns.Count} müşteri kampanyası · {(snapshot?.Online == true ? "Çevrimiçi" : "Çevrimdışı")}";
        }
        catch
        {
            // Any failure, such as a timeout, bad JSON or a mapping error, leaves the previous
            // lists in place and replaces only the summary text.
            SummaryText.Text = "İndirim snapshot'ı yüklenemedi.";
        }
    }
}

internal sealed record DiscountCatalogDto(
    DateTimeOffset GeneratedAt,
    bool Online,
    IReadOnlyList<PromotionCatalogDto> Promotions,
    IReadOnlyList<CouponCatalogDto> Coupons,
    IReadOnlyList<CustomerCampaignCatalogDto> CustomerCampaigns);

/// <summary>
/// Schedule fields arrive as raw strings, and usage is kept as separate cloud and local counters.
/// </summary>
internal sealed record PromotionCatalogDto(
    long Id, string Name, string Type, decimal Value, decimal? MaxDiscount, decimal? MinBasket,
    DateTimeOffset? StartsAt, DateTimeOffset? EndsAt, string? DaysOfWeek, string? StartTime, string? EndTime,
    bool OfflineAllowed, int CloudUsageCount, int LocalUsageCount, decimal LocalDiscountTotal,
    string Eligibility, string? EligibilityReason, bool IsUnbounded);
