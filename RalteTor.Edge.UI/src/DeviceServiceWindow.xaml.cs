/*
 * Shows device service records from a local HTTP API and lets the user search, filter, inspect,
 * create, delete, change status and toggle payment. OnWindowLoaded sets the auth header and fills
 * the combo boxes, then LoadAsync fetches the summary tiles and the filtered list. Selecting a row
 * fetches the full record into the detail pane. Each change is sent as a POST or DELETE, followed
 * by a reload of the list and, where a record stays selected, its detail. The handlers share
 * _selected (the record in the detail pane) and _busy (blocks overlapping changes), and they rely
 * on StatusOptions indices lining up between the filter and the picker.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

public partial class DeviceServiceWindow : FluentWindow
{
    private const string LocalApi = "http://127.0.0.1:9477";

    /// <summary>
    /// One client is shared by every request in the window. A call that exceeds the 8-second
    /// timeout throws, and each caller's catch block shows that as an error message.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(LocalApi),
        Timeout = TimeSpan.FromSeconds(8)
    };

    private readonly DispatcherTimer _searchDebounce;
    /// <summary>
    /// Holds the record shown in the detail pane; null means the empty pane is showing.
    /// LoadDetailAsync replaces it with the full record, so later reads of Id and IsPaid use fresh
    /// data.
    /// </summary>
    private DeviceServiceRowVm? _selected;
    /// <summary>
    /// Set only by the mutating handlers, so a second click while a request is pending returns at
    /// once. Plain list loads do not check it.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Stays false until OnWindowLoaded has filled the combo boxes, so OnFilterChanged ignores
    /// changes made during setup. The single initial load then runs at the end of OnWindowLoaded.
    /// </summary>
    private bool _ready;

    /// <summary>
    /// İstasyon oturum tokeni. Doluysa yerel API isteklerine "X-Edge-Auth"
    /// başlığı olarak eklenir; boşsa başlık eklenmez.
    /// </summary>
    public string? StationToken { get; init; }

    public DeviceServiceWindow()
    {
        InitializeComponent();

        _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // The timer stops itself before loading, so a pause in typing triggers exactly one load
        // rather than one every 250 ms.
        _searchDebounce.Tick += async (_, _) =>
        {
            _searchDebounce.Stop();
            await LoadAsync();
        };

        Loaded += OnWindowLoaded;
    }

    private async void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        // Token varsa yerel API isteklerine oturum başlığı olarak eklenir.
        if (!string.IsNullOrWhiteSpace(StationToken))
        {
            // Removing first keeps the header single-valued if Loaded fires again, since WPF can
            // raise Loaded more than once.
            _http.DefaultRequestHeaders.Remove("X-Edge-Auth");
            _http.DefaultRequestHeaders.Add("X-Edge-Auth", StationToken);
        }

        // The filter holds all seven StatusOptions entries, so filter index i is StatusOptions[i].
        // The picker below holds six, so picker index i is StatusOptions[i + 1].
        StatusFilter.ItemsSource = StatusOptions.Select(o => o.Display).ToList();
        StatusFilter.SelectedIndex = 0;

        // Durum seçici "Tüm durumlar" filtre seçeneğini taşımaz.
        StatusPicker.ItemsSource = StatusOptions.Skip(1).Select(o => o.Display).ToList();

        _ready = true;
        SearchBox.Focus();
        await LoadAsync();
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        // Restarting on every change pushes the load to 250 ms after the last keystroke.
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }

    private async void OnFilterChanged(object sender, RoutedEventArgs e)
    {
        if (_ready) await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // The two loads run one after the other, and each swallows its own errors, so the list
        // still loads when the stats call fails.
        await LoadStatsAsync();
        await LoadListAsync();
    }

    private async Task LoadStatsAsync()
    {
        try
        {
            DeviceServiceStatsVm? stats =
                await _http.GetFromJsonAsync<DeviceServiceStatsVm>("/api/local/device-services/stats", Json);
            // A null stats body shows zeros, while a failed request shows dashes.
            TileOpen.Text = (stats?.Open ?? 0).ToString(System.Globalization.CultureInfo.CurrentCulture);
            TileInService.Text = (stats?.InService ?? 0).ToString(System.Globalization.CultureInfo.CurrentCulture);
            TileReady.Text = (stats?.Ready ?? 0).ToString(System.Globalization.CultureInfo.CurrentCulture);
            TileUnpaid.Text = Money(stats?.UnpaidTotal ?? 0m);
        }
        catch
        {
            TileOpen.Text = TileInService.Text = TileReady.Text = TileUnpaid.Text = "—";
        }
    }

    private async Task LoadListAsync()
    {
        string query = SearchBox.Text?.Trim() ?? "";
        // Clamping turns -1 (no selection) into index 0, whose empty Value means no status filter.
        string selectedStatus = StatusOptions[Math.Max(StatusFilter.SelectedIndex, 0)].Value;
        bool openOnly = OpenOnly.IsChecked == true;

        try
        {
            // openOnly is always sent; status and q only when non-empty. Example: open-only
            // ticked, "ready" chosen and query "a b" produce "openOnly=true&status=ready&q=a%20b".
            var parts = new List<string> { "openOnly=" + (openOnly ? "true" : "false") };
            if (selectedStatus.Length > 0)
                parts.Add("status=" + Uri.EscapeDataString(selectedStatus));
            if (query.Length > 0)
                parts.Add("q=" + Uri.EscapeDataString(query));

            List<DeviceServiceRowVm> rows =
                await _http.GetFromJsonAsync<List<DeviceServiceRowVm>>(
                    "/api/local/device-services?" + string.Join("&", parts), Json)
                ?? new List<DeviceServiceRowVm>();

            // The id is captured before ItemsSource is replaced, because the new rows are new
            // objects and the old selection is lost. Matching is therefore by Id, not by
            // reference.
            long? wasSelected = _selected?.Id;
            ServiceList.ItemsSource = rows;

            CountText.Text = query.Length == 0
                ? $"{rows.Count} kayıt"
                : $"{rows.Count} sonuç · \"{query}\"";
            EmptyText.Text = rows.Count == 0
                ? (query.Length == 0 ? "Servis kaydı yok. \"Yeni Servis Kaydı\" ile ekleyin." : "Eşleşen servis kaydı bulunamadı.")
                : "";

            // Re-selecting the matching row raises SelectionChanged, which reloads its detail. If
            // the record is no longer in the filtered list, the selection is cleared and the empty
            // pane is shown.
            if (wasSelected is long keepId && rows.FirstOrDefault(r => r.Id == keepId) is { } keep) ServiceList.SelectedItem = keep;
            else if (_selected != null)
            {
                _selected = null;
                ShowPane(EmptyPane);
            }
        }
        catch (Exception ex)
        {
            // On failure the previous rows stay bound and only the message changes.
            EmptyText.Text = "Servis listesi alınamadı: " + ex.Message;
        }
    }

    private async void OnServiceSelected(object sender, SelectionChangedEventArgs e)
    {
        // A null selection, as happens when ItemsSource is replaced, is ignored, so _selected
        // keeps the previous record for LoadListAsync to match.
        if (ServiceList.SelectedItem is not DeviceServiceRowVm row) return;
        _selected = row;
        ShowPane(DetailPane);
        await LoadDetailAsync(row.Id);
    }

    /// <summary>Seçilen kaydın tamamını API'den alıp detay panelini doldurur.</summary>
    private async Task LoadDetailAsync(long id)
    {
        DeviceServiceRowVm? full;
        try
        {
            full = await _http.GetFromJsonAsync<DeviceServiceRowVm>($"/api/local/device-services/{id}", Json);
        }
        catch (Exception ex)
        {
            // A failed read leaves the pane's earlier field values in place and reports the error
            // in StatusErr.
            StatusErr.Text = "Servis kaydı okunamadı: " + ex.Message;
            return;
        }
        if (full == null) return;

        _selected = full;
        DetailNo.Text = full.ServiceNo;
        DetailCustomer.Text = full.CustomerName;
        DetailPhone.Text = Dash(full.CustomerPhone);
        DetailDevice.Text = full.DeviceText;
        DetailSerial.Text = Dash(full.SerialNumber);
        DetailProblem.Text = Dash(full.Problem);
        DetailEstimate.Text = full.EstimatedCost is decimal est ? Money(est) : "—";
        DetailFinal.Text = full.FinalCost is decimal fin ? Money(fin) : "—";
        DetailPaid.Text = full.IsPaid ? "Ödendi" : "Ödenmedi";
        DetailReceivedAt.Text = Moment(full.ReceivedAt);
        DetailReadyAt.Text = full.ReadyAt is { } ra ? Moment(ra) : "—";
        DetailDeliveredAt.Text = full.DeliveredAt is { } del ? Moment(del) : "—";
        DetailNotes.Text = Dash(full.Notes);
        DetailToken.Text = full.TrackingToken;
        DetailToken.ToolTip = full.TrackingToken;

        // Durum seçicide "Tüm durumlar" olmadığı için indis bir kaydırılır.
        StatusPicker.SelectedIndex = Math.Max(
            Array.FindIndex(StatusOptions, o => o.Value == full.Status) - 1, 0);
        FinalCostBox.Value = full.FinalCost is decimal f ? (double)f : (double?)null;
        StatusNote.Text = "";
        StatusErr.Text = "";
        PaidBtn.Content = full.IsPaid ? "Ödenmedi yap" : "Ödendi yap";

        // A null Events list is treated as empty, which shows the TimelineEmpty text.
        var events = full.Events ?? new List<DeviceServiceEventVm>();
        TimelineItems.ItemsSource = events;
        TimelineEmpty.Visibility = events.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OnSaveStatus(object sender, RoutedEventArgs e)
    {
        // The +1 below maps the picker index back to StatusOptions, the inverse of the shift in
        // LoadDetailAsync.
        if (_busy || _selected == null || StatusPicker.SelectedIndex < 0) return;
        _busy = true;
        SaveStatusBtn.IsEnabled = false;
        StatusErr.Text = "";
        try
        {
            // A blank note is sent as null, and an empty cost box sends finalCost as null.
            var response = await _http.PostAsJsonAsync($"/api/local/device-services/{_selected.Id}/status", new
            {
                status = StatusOptions[StatusPicker.SelectedIndex + 1].Value,
                note = Blank(StatusNote.Text),
                finalCost = FinalCostBox.Value is double cost ? (decimal?)cost : null
            }, Json);
            // When the server rejects the request, its message is shown and nothing is reloaded.
            if (!response.IsSuccessStatusCode)
            {
                StatusErr.Text = await ReadErrorAsync(response);
                return;
            }
            await LoadAsync();
            // LoadAsync clears _selected when the record drops out of the filtered list, hence the
            // null check before reloading the detail.
            if (_selected != null) await LoadDetailAsync(_selected.Id);
        }
        catch (Exception ex)
        {
            StatusErr.Text = "Durum kaydedilemedi: " + ex.Message;
        }
        finally
        {
            _busy = false;
            SaveStatusBtn.IsEnabled = true;
        }
    }

    private async void OnTogglePaid(object sender, RoutedEventArgs e)
    {
        if (_busy || _selected == null) return;
        _busy = true;
        PaidBtn.IsEnabled = false;
        StatusErr.Text = "";
        try
        {
            // The new value is the inverse of IsPaid from the last loaded detail.
            var response = await _http.PostAsJsonAsync($"/api/local/device-services/{_selected.Id}/paid",
                new { paid = !_selected.IsPaid }, Json);
            if (!response.IsSuccessStatusCode)
            {
                StatusErr.Text = await ReadErrorAsync(response);
                return;
            }
            await LoadAsync();
            await LoadDetailAsync(_selected.Id);
        }
        catch (Exception ex)
        {
            StatusErr.Text = "Ödeme durumu değiştirilemedi: " + ex.Message;
        }
        finally
        {
            _busy = false;
            PaidBtn.IsEnabled = true;
        }
    }

    private async void OnDeleteService(object sender, RoutedEventArgs e)
    {
        if (_busy || _selected == null) return;
        // Confirmation happens before _busy is set, so cancelling the dialog leaves no state
        // behind.
        var answer = System.Windows.MessageBox.Show(
            _selected.ServiceNo + " numaralı servis kaydı silinsin mi?\n\nServis numarası tekrar kullanılmaz.",
            "Servis kaydını sil", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
        if (answer != System.Windows.MessageBoxResult.Yes) return;

        _busy = true;
        try
        {
            var response = await _http.DeleteAsync($"/api/local/device-services/{_selected.Id}");
            if (!response.IsSuccessStatusCode)
            {
                StatusErr.Text = await ReadErrorAsync(response);
                return;
            }
            // The selection is cleared before reloading so LoadListAsync does not try to keep the
            // deleted record.
            _selected = null;
            ShowPane(EmptyPane);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusErr.Text = "Silinemedi: " + ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    // ---------------------------------------------------------------- Yeni kayit

    private void OnNewService(object sender, RoutedEventArgs e)
    {
        // Every field is reset each time the form opens, so values from an earlier entry never
        // carry over.
        NewCustomer.Text = "";
        NewPhone.Text = "";
        NewDeviceType.Text = "";
        NewDeviceName.Text = "";
        NewSerial.Text = "";
        NewProblem.Text = "";
        NewNotes.Text = "";
        NewEstimate.Value = null;
        CreateErr.Text = "";
        ShowPane(CreatePane);
        NewCustomer.Focus();
    }

    private void OnCancelCreate(object sender, RoutedEventArgs e)
    {
        // Cancel returns to the detail pane only when a record is still selected.
        ShowPane(_selected == null ? EmptyPane : DetailPane);
    }

    private async void OnSaveService(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        string customer = NewCustomer.Text?.Trim() ?? "";
        // Customer and device names are required here; on failure the offending field takes focus
        // and no request is sent.
        if (customer.Length == 0) { CreateErr.Text = "Müşteri adı gerekli."; NewCustomer.Focus(); return; }
        string device = NewDeviceName.Text?.Trim() ?? "";
        if (device.Length == 0) { CreateErr.Text = "Cihaz adı gerekli."; NewDeviceName.Focus(); return; }

        _busy = true;
        CreateBtn.IsEnabled = false;
        CreateErr.Text = "";
        try
        {
            var response = await _http.PostAsJsonAsync("/api/local/device-services", new
            {
                customerName = customer,
                deviceName = device,
                customerPhone = Blank(NewPhone.Text),
                deviceType = Blank(NewDeviceType.Text),
                serialNumber = Blank(NewSerial.Text),
                problem = Blank(NewProblem.Text),
                estimatedCost = NewEstimate.Value is double cost ? (decimal?)cost : null,
                notes = Blank(NewNotes.Text)
            }, Json);
            if (!response.IsSuccessStatusCode)
            {
                CreateErr.Text = await ReadErrorAsync(response);
                return;
            }
            // The created record is read back so it can be selected once the list reloads.
            var created = await response.Content.ReadFromJsonAsync<DeviceServiceRowVm>(Json);
            // Clearing the search keeps the new record from being hidden by the query. Status or
            // open-only filters can still exclude it, in which case nothing gets selected.
            SearchBox.Text = "";
            await LoadAsync();
            if (created != null && ServiceList.ItemsSource is List<DeviceServiceRowVm> rows)
                ServiceList.SelectedItem = rows.FirstOrDefault(r => r.Id == created.Id);
        }
        catch (Exception ex)
        {
            CreateErr.Text = "Kaydedilemedi: " + ex.Message;
        }
        finally
        {
            _busy = false;
            CreateBtn.IsEnabled = true;
        }
    }

    // ---------------------------------------------------------------- Yardimcilar

    private void ShowPane(UIElement pane)
    {
        // Exactly one of the three panes is visible after each call.
        EmptyPane.Visibility = pane == EmptyPane ? Visibility.Visible : Visibility.Collapsed;
        DetailPane.Visibility = pane == DetailPane ? Visibility.Visible : Visibility.Collapsed;
        CreatePane.Visibility = pane == CreatePane ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Expects a body of the form {"error": "..."}. Any other shape, or a body that is not JSON,
    /// falls back to the generic text with the numeric status, for example "İşlem başarısız
    /// (404).".
    /// </summary>
    private static async Task<string> ReadErrorAsync(HttpResponseMessage response)
    {
        try
        {
            JsonElement body = await response.Content.ReadFromJsonAsync<JsonElement>(Json);
            if (body.ValueKind == JsonValueKind.Object && body.TryGetProperty("error", out JsonElement err))
                return err.GetString() ?? $"İşlem başarısız ({(int)response.StatusCode}).";
        }
        catch
        {
            // hata gövdesi okunamadi; genel mesaj dondurulur.
        }
        return $"İşlem başarısız ({(int)response.StatusCode}).";
    }

    /// <summary>
    /// Times are converted to the machine's local offset before formatting.
    /// </summary>
    private static string Moment(DateTimeOffset value) =>
        value.ToLocalTime().ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.CurrentCulture);

    private static string Dash(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : value;

    /// <summary>
    /// Whitespace-only input becomes null and other input is trimmed, so the API never receives
    /// empty or padded strings for optional fields.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively, which matches
    /// the camelCase anonymous payloads above.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Servis durumları: Değer = API status kodu, ikincisi ekranda
    /// gösterilen ad. "" değeri "Tüm durumlar" filtre seçeneğidir.</summary>
    private static readonly (string Value, string Display)[] StatusOptions =
    {
        ("", "Tüm durumlar"),
        ("received", "Teslim Alındı"),
        ("in_service", "Serviste"),
        ("external", "Dış Serviste"),
        ("ready", "Teslime Hazır"),
        ("delivered", "Teslim Edildi"),
        ("cancelled", "İptal")
    };

    /// <summary>Tutarı geçerli kültürle iki ondalıklı ve "₺" ekiyle biçimler.</summary>
    internal static string Money(decimal value) => value.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + " ₺";
}
