using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RalteTor.Edge.Shared;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

/// <summary>
/// Picks a customer from Core's list (/api/local/customers, searched by ?q=). Confirming with
/// "Müşterisiz" returns true with no customer, which clears the caller's choice.
/// </summary>
public partial class CustomerPickDialog : FluentWindow
{
    private const string LocalApi = "http://127.0.0.1:9477";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http = new() { BaseAddress = new Uri(LocalApi), Timeout = TimeSpan.FromSeconds(8) };
    private readonly DispatcherTimer _searchDebounce = new() { Interval = TimeSpan.FromMilliseconds(300) };

    public CustomerPickDialog()
    {
        InitializeComponent();
        _searchDebounce.Tick += async (_, _) => { _searchDebounce.Stop(); await LoadAsync(); };
        Closed += (_, _) => { _searchDebounce.Stop(); _http.Dispose(); };
    }

    public string? StationToken { get; init; }
    public long? SelectedCustomerId { get; private set; }
    public string? SelectedCustomerName { get; private set; }

    /// <summary>The session the customer is picked for; the caller binds the pick to it.</summary>
    public long? SessionId { get; init; }

    /// <summary>The customer selected when the list first loads.</summary>
    public long? InitialCustomerId { get; init; }

    /// <summary>
    /// True when the picker bound the customer to SessionId on Core itself. This picker never
    /// does, so the caller sends the binding (and AppliedNotice stays empty).
    /// </summary>
    public bool SessionBindingApplied { get; private set; }
    public string? AppliedNotice { get; private set; }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(StationToken)) _http.DefaultRequestHeaders.Add("X-Edge-Auth", StationToken);
        SearchBox.Focus();
        await LoadAsync();
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }

    private async Task LoadAsync()
    {
        var query = SearchBox.Text?.Trim() ?? "";
        try
        {
            var rows = await _http.GetFromJsonAsync<List<CustomerRowVm>>(
                "/api/local/customers" + (query.Length == 0 ? "" : "?q=" + Uri.EscapeDataString(query)), Json) ?? [];
            CustomerList.ItemsSource = rows;
            if (CustomerList.SelectedItem == null && InitialCustomerId is { } initial)
                CustomerList.SelectedItem = rows.FirstOrDefault(r => r.Id == initial);
            StatusText.Text = rows.Count == 0 ? "Eşleşen müşteri bulunamadı." : "";
        }
        catch (Exception ex)
        {
            UiLog.Error("CustomerPickDialog.Load", ex);
            StatusText.Text = "Müşteriler okunamadı: " + LocalApiFailureText.For(ex);
        }
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e) =>
        PickButton.IsEnabled = CustomerList.SelectedItem is CustomerRowVm;

    private void OnPick(object sender, RoutedEventArgs e)
    {
        if (CustomerList.SelectedItem is not CustomerRowVm row) return;
        SelectedCustomerId = row.Id;
        SelectedCustomerName = row.Name;
        DialogResult = true;
    }

    private void OnClear(object sender, RoutedEventArgs e)
    {
        SelectedCustomerId = null;
        SelectedCustomerName = null;
        DialogResult = true;
    }

    /// <summary>The end of an approved post: saved, or the error to show.</summary>
    public sealed record ApprovedPostOutcome(bool Ok, string? Error = null, string? ApproverName = null);

    /// <summary>
    /// Posts a change that may need a manager's approval: first without approval (when the site
    /// allows trying that and the caller holds the permission), then through the approval dialog,
    /// where the chosen approver enters their own code. Every attempt carries the same
    /// Idempotency-Key. Null when the cashier backed out or no approver could be offered
    /// (showError has then said why).
    /// </summary>
    internal static async Task<ApprovedPostOutcome?> RunApprovedPostAsync(
        Window owner, ApprovalPromptSite site, HttpClient http, string? stationToken,
        string title, string subtitle, string path, Func<ProgramApproval, object> buildBody,
        Action<string> showError, string idempotencyPrefix = "approved", bool preflightDenied = false)
    {
        var key = $"{idempotencyPrefix}-{Guid.NewGuid():N}";
        if (!preflightDenied && ApprovalPromptsContext.TriesWithoutApproval(site))
        {
            var (status, body) = await PostAsync(http, stationToken, path, buildBody(new ProgramApproval(0L, null!)), key);
            if (status == 0) return new(false, "Kasa servisinden cevap alınamadı — kaydedilmemiş olabilir.");
            if (status is >= 200 and < 300) return new(true, ApproverName: "onay sorulmadı — işletme ayarı");
            if (Read(body, "code") is not ("APPROVAL_REQUIRED" or "APPROVAL_INVALID"))
                return new(false, Read(body, "error") ?? $"Kaydedilmedi (HTTP {status}).");
        }

        IReadOnlyList<ApproverOption> approvers;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "/api/local/loyalty/approvers");
            if (!string.IsNullOrWhiteSpace(stationToken)) request.Headers.Add("X-Edge-Auth", stationToken);
            using var response = await http.SendAsync(request);
            var reply = await response.Content.ReadFromJsonAsync<JsonElement>(Json);
            approvers = reply.ValueKind == JsonValueKind.Object && reply.TryGetProperty("approvers", out var list) && list.ValueKind == JsonValueKind.Array
                ? list.EnumerateArray()
                    .Where(a => a.ValueKind == JsonValueKind.Object && a.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number)
                    .Select(a => new ApproverOption(a.GetProperty("id").GetInt64(), Read(a, "name") ?? "—",
                        a.TryGetProperty("isCurrent", out var current) && current.ValueKind == JsonValueKind.True))
                    .Where(a => a.Id > 0)
                    .ToList()
                : [];
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or JsonException)
        {
            showError("Onaylayan listesi alınamadı: " + error.Message);
            return null;
        }
        if (approvers.Count == 0)
        {
            showError("Bu kasada onay verebilecek yönetici tanımlı değil (kasa PIN'i olan yönetici/sahip gerekir).");
            return null;
        }

        ApprovedPostOutcome? outcome = null;
        var dialog = new RemoteApprovalDialog(title, subtitle, approvers, async (approverId, code) =>
        {
            var (status, body) = await PostAsync(http, stationToken, path, buildBody(new ProgramApproval(approverId, code)), key);
            if (status == 0)
                return new ApprovalAttempt(false, "Kasa servisinden cevap alınamadı — Onayla'ya yeniden basın; aynı işlem iki kez uygulanmaz.");
            if (status is >= 200 and < 300)
            {
                outcome = new(true, ApproverName: approvers.FirstOrDefault(a => a.Id == approverId)?.Name ?? "Onaylayan");
                return new ApprovalAttempt(true);
            }
            var error = Read(body, "error");
            // Problems the approver can fix in the same dialog keep it open.
            if (Read(body, "code") is "APPROVAL_INVALID" or "APPROVAL_LOCKED" or "APPROVAL_CODE_NOT_SET"
                or "APPROVAL_REQUIRED" or "offline" or "CLOUD_ERROR")
                return new ApprovalAttempt(false, error ?? "Onay kabul edilmedi.");
            outcome = new(false, error ?? $"Kaydedilmedi (HTTP {status}).");
            return new ApprovalAttempt(true);
        })
        { Owner = owner };
        dialog.ShowDialog();
        return outcome;
    }

    /// <summary>Status 0 when no reply arrived; the body is read for every status (errors carry code and error).</summary>
    private static async Task<(int Status, JsonElement Body)> PostAsync(HttpClient http, string? stationToken, string path, object body, string key)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body, body.GetType(), options: Json) };
            request.Headers.Add("Idempotency-Key", key);
            if (!string.IsNullOrWhiteSpace(stationToken) && !http.DefaultRequestHeaders.Contains("X-Edge-Auth"))
                request.Headers.Add("X-Edge-Auth", stationToken);
            using var response = await http.SendAsync(request);
            JsonElement payload;
            try { payload = await response.Content.ReadFromJsonAsync<JsonElement>(Json); }
            catch (Exception error) when (error is JsonException or NotSupportedException) { payload = default; }
            return ((int)response.StatusCode, payload);
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
        {
            return (0, default);
        }
    }

    private static string? Read(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;
}
