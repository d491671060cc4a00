/*
 * Lists the PC stations reported by a local HTTP service and sends lock, unlock or message
 * commands to one selected station. Rows are deserialized into PcStationRowVm, which turns raw
 * status and timestamps into display text. The window's own HttpClient gets the station token
 * header on Loaded and is disposed on Closed. A reload remembers the selected station by id and
 * reselects it among the new rows. Commands need the device.manage permission and run one at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>
/// Row bound to the station list; raw values come from JSON and every text property is computed
/// when it is read.
/// </summary>
public sealed class PcStationRowVm
{
    public long StationId { get; init; }
    public string AgentId { get; init; }
    public string Status { get; init; } = string.Empty;
    public DateTimeOffset LastSeen { get; init; }
    public long? SessionId { get; init; }
    public string CustomerName { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }

    public string StationName => $"PC {StationId}";
    public string AgentText => string.IsNullOrWhiteSpace(AgentId) ? "Agent eşleşmemiş" : AgentId;
    /// <summary>
    /// Computed against the current clock on each read, so a station seen 20 seconds ago is online
    /// and one seen 31 seconds ago is offline; shown values do not change until the next reload.
    /// </summary>
    public bool IsOnline => LastSeen >= DateTimeOffset.UtcNow.AddSeconds(-30);
    public string OnlineText => IsOnline ? "ÇEVRİMİÇİ" : "ÇEVRİMDIŞI";
    public string CustomerText => string.IsNullOrWhiteSpace(CustomerName) ? "Müşteri bağlı değil" : CustomerName;
    public string LastSeenText => "Son görülme: " + Ago(LastSeen);
    /// <summary>
    /// Status is trimmed and lowercased first, so " Open " matches open; a null or blank status
    /// gives the unknown text, and an unknown value is shown as received.
    /// </summary>
    public string StatusText => Status?.Trim().ToLowerInvariant() switch
    {
        "idle" or "paired" => "Hazır",
        "loginrequested" => "Giriş bekliyor",
        "open" => "Açık oturum",
        "timed" => "Süreli oturum",
        "expiring" => "Süre bitiyor",
        "member" => "Üye oturumu",
        "admin" => "Yönetici modu",
        "free" => "Serbest kullanım",
        "paused" => "Duraklatıldı",
        "offline" => "Çevrimdışı",
        "connerror" => "Bağlantı hatası",
        _ => string.IsNullOrWhiteSpace(Status) ? "Durum bilinmiyor" : Status
    };

    internal static string Ago(DateTimeOffset value)
    {
        // A negative delta means a timestamp in the future, which is shown as a full date.
        // Otherwise 45.9 minutes truncates to 45 minutes, 5 hours shows as hours, and a day or
        // more shows the date.
        var delta = DateTimeOffset.Now - value.ToLocalTime();
        if (delta < TimeSpan.Zero)
            return value.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.CurrentCulture);
        if (delta < TimeSpan.FromMinutes(1)) return "az önce";
        if (delta < TimeSpan.FromHours(1)) return $"{(int)delta.TotalMinutes} dk önce";
        if (delta < TimeSpan.FromDays(1)) return $"{(int)delta.TotalHours} sa önce";
        return value.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.CurrentCulture);
    }
}

/// <summary>Permission-gated remote PC station status and command window.</summary>
public partial class PcStationsWindow : Wpf.Ui.Controls.FluentWindow
{
    private const string LocalApi = "http://127.0.0.1:9477";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Owned by this window and disposed in OnWindowClosed.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(LocalApi),
        Timeout = TimeSpan.FromSeconds(10)
    };
    private PcStationRowVm? _selected;
    private bool _busy;

    public string StationToken { get; init; }
    public StationPermissions Permissions { get; init; }

    public PcStationsWindow()
    {
        InitializeComponent();
        Loaded += OnWindowLoaded;
        Closed += OnWindowClosed;
    }

    /// <summary>
    /// Missing permissions count as no permission.
    /// </summary>
    private bool CanManage => Permissions?.Can("device.manage") ?? false;

    private void OnWindowClosed(object sender, EventArgs e)
    {
        _http.Dispose();
    }

    private async void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(StationToken))
        {
            // Removing the header first keeps it from being added twice.
            _http.DefaultRequestHeaders.Remove("X-Edge-Auth");
            _http.DefaultRequestHeaders.Add("X-Edge-Auth", StationToken);
        }
        // Hiding the buttons is only visual; SendCommandAsync checks CanManage again.
        ApplyPermissionVisibility();
        await LoadStationsAsync();
    }

    private void ApplyPermissionVisibility()
    {
        ManageActions.Visibility = CanManage ? Visibility.Visible : Visibility.Collapsed;
        PermissionHint.Visibility = CanManage ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void OnRefresh(object sender, RoutedEventArgs e)
    {
        await LoadStationsAsync();
    }

    private async System.Threading.Tasks.Task LoadStationsAsync()
    {
        // New row objects replace the old ones, so the selection is carried over by StationId.
        var selectedId = _selected?.StationId;
        LoadingPane.Visibility = Visibility.Visible;
        EmptyPane.Visibility = Visibility.Collapsed;
        SummaryText.Text = "İstasyonlar yükleniyor…";
        try
        {
            // A null JSON body becomes an empty list. Web serializer defaults match camelCase
            // property names without regard to case.
            var rows = await _http.GetFromJsonAsync<List<PcStationRowVm>>("/api/local/terminals", Json)
                       ?? new List<PcStationRowVm>();
            StationList.ItemsSource = rows;
            EmptyPane.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            int online = rows.Count(row => row.IsOnline);
            // With 5 rows of which 3 are online, this reads 5, 3 and 2.
            SummaryText.Text = $"{rows.Count} istasyon · {online} çevrimiçi · {rows.Count - online} çevrimdışı";

            var selected = selectedId is null ? null : rows.FirstOrDefault(row => row.StationId == selectedId);
            // When a match is found, the selection change runs OnStationSelected, which updates
            // _selected and the details pane; when none is found, both are cleared here.
            StationList.SelectedItem = selected;
            if (selected is null)
            {
                _selected = null;
                ShowSelection(null);
            }
        }
        catch (Exception ex)
        {
            // Any failure, such as a network error, a timeout or bad JSON, empties the list and
            // the selection and shows the exception message.
            StationList.ItemsSource = null;
            EmptyPane.Visibility = Visibility.Visible;
            SummaryText.Text = "İstasyonlar alınamadı: " + ex.Message;
            _selected = null;
            ShowSelection(null);
        }
        finally
        {
            LoadingPane.Visibility = Visibility.Collapsed;
        }
    }

    private void OnStationSelected(object sender, SelectionChangedEventArgs e)
    {
        _selected = StationList.SelectedItem as PcStationRowVm;
        ShowSelection(_selected);
    }

    private void ShowSelection(PcStationRowVm? station)
    {
        NoSelectionPane.Visibility = station is null ? Visibility.Visible : Visibility.Collapsed;
        SelectedPane.Visibility = station is null ? Visibility.Collapsed : Visibility.Visible;
        if (station is null) return;

        SelectedStationName.Text = station.StationName;
        SelectedAgent.Text = station.AgentText;
        SelectedStatus.Text = station.OnlineText + " · " + station.StatusText;
        // The session number is appended only when the station reports one.
        SelectedCustomer.Text = station.SessionId is null
            ? station.CustomerText
            : $"{station.CustomerText} · Oturum #{station.SessionId}";
        SelectedLastSeen.Text = station.LastSeenText;
        // Clears the previous command result so it is not shown against another station.
        ActionStatusText.Text = string.Empty;
    }

    private async void OnLock(object sender, RoutedEventArgs e)
    {
        // A click with nothing selected does nothing.
        if (_selected is { } station)
            await SendCommandAsync(station, "lock");
    }

    private async void OnUnlock(object sender, RoutedEventArgs e)
    {
        if (_selected is { } station)
            await SendCommandAsync(station, "unlock");
    }

    private async void OnSendMessage(object sender, RoutedEventArgs e)
    {
        if (_selected is not { } station) return;
        // The text is trimmed, so a message of only spaces is rejected.
        var message = MessageBox.Text?.Trim();
        if (string.IsNullOrEmpty(message))
        {
            ActionStatusText.Text = "Gönderilecek mesajı yazın.";
            MessageBox.Focus();
            return;
        }
        await SendCommandAsync(station, "message", message);
    }

    private async System.Threading.Tasks.Task SendCommandAsync(PcStationRowVm station, string kind, string message = null)
    {
        // Overlapping commands, or a user without permission, return silently. The buttons stay
        // disabled during the request and are re-enabled in finally, even after a failure.
        if (_busy || !CanManage) return;
        _busy = true;
        SetActionButtons(false);
        ActionStatusText.Text = "Komut kuyruğa ekleniyor…";
        try
        {
            // Sends kind and message as JSON; message is null for lock and unlock.
            using var response = await _http.PostAsJsonAsync(
                $"/api/local/terminals/{station.StationId}/commands",
                new { kind, message }, Json);
            if (!response.IsSuccessStatusCode)
            {
                ActionStatusText.Text = await ReadErrorAsync(response);
                return;
            }
            ActionStatusText.Text = kind switch
            {
                "lock" => "Kilitleme komutu kuyruğa eklendi.",
                "unlock" => "Kilit açma komutu kuyruğa eklendi.",
                _ => "Mesaj kuyruğa eklendi."
            };
            // Only a successful message send clears the text box, so a failed message stays there
            // to resend.
            if (kind == "message") MessageBox.Text = string.Empty;
        }
        catch (Exception ex)
        {
            ActionStatusText.Text = "Komut gönderilemedi: " + ex.Message;
        }
        finally
        {
            _busy = false;
            SetActionButtons(true);
        }
    }

    private void SetActionButtons(bool enabled)
    {
        BtnLock.IsEnabled = enabled;
        BtnUnlock.IsEnabled = enabled;
        BtnSendMessage.IsEnabled = enabled;
    }

    /// <summary>
    /// Uses the error string from a JSON object body. A non-JSON or non-object body, a missing or
    /// null error, or an error that is not a string falls back to the status code, so a 403 gives
    /// the failure text with 403.
    /// </summary>
    private static async System.Threading.Tasks.Task<string> ReadErrorAsync(HttpResponseMessage response)
    {
        try
        {
            var body = await response.Content.ReadFromJsonAsync<JsonElement>(Json);
            if (body.ValueKind == JsonValueKind.Object && body.TryGetProperty("error", out var err))
                return err.GetString() ?? $"İşlem başarısız ({(int)response.StatusCode}).";
        }
        catch { /* fall through to HTTP status */ }
        return $"İşlem başarısız ({(int)response.StatusCode}).";
    }
}
