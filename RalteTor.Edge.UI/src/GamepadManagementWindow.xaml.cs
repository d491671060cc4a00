/*
 * Code-behind for a window that manages gamepad inventory through a local HTTP API. It has three
 * tabs: an inventory list with an add/edit form, service records, and a shift count. Every read
 * and write goes through one HttpClient that gets the station token header before the first
 * request. The server does the real work; this class only builds DTOs, posts them, and then
 * reloads stats, gamepads and service records so all three views show the server's current state.
 * A few fields carry context between an open form and its confirm button: the row being edited,
 * the gamepad going to service, the record being returned, and the last stats.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using RalteTor.Edge.Shared;
using Wpf.Ui.Controls;
using Color = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace RalteTor.Edge.UI;

public partial class GamepadManagementWindow : FluentWindow
{
    /// <summary>
    /// Base address of the local service. Every request below uses a relative path under it.
    /// </summary>
    private const string LocalApi = "http://127.0.0.1:9477";
    /// <summary>
    /// Web defaults use camelCase property names and case-insensitive matching, so the wire DTOs
    /// bind to the server's JSON. The same options are used for both reads and writes.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Owned by this window and disposed when it closes. The 8 second timeout makes a stalled local
    /// service fail into the catch blocks instead of hanging a handler.
    /// </summary>
    private readonly HttpClient _http = new() { BaseAddress = new Uri(LocalApi), Timeout = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// When set, this is sent as the X-Edge-Auth header on every request. It is applied in
    /// OnLoaded, so it must be set at construction.
    /// </summary>
    public string? StationToken { get; init; }
    /// <summary>
    /// Bound directly as the ItemsSource of the gamepad list. Reloads clear and refill it in place,
    /// so the binding never changes.
    /// </summary>
    private readonly ObservableCollection<GamepadRowVm> _gamepads = [];
    private readonly ObservableCollection<GamepadServiceRowVm> _serviceRecords = [];
    /// <summary>
    /// Table choices in server order after natural sorting. Index 0 is always a placeholder with Id
    /// 0, which stands for "no table" everywhere a table id is read back.
    /// </summary>
    private readonly List<TableItemVm> _tables = [];
    /// <summary>
    /// Restarted on each keystroke in the search box, so a gamepad reload happens only after typing
    /// pauses.
    /// </summary>
    private readonly DispatcherTimer _searchDebounce;
    /// <summary>
    /// Non-null while an existing gamepad is loaded into the form. Save then sends a PUT to that id
    /// instead of POSTing a new asset.
    /// </summary>
    private long? _editingGamepadId;
    /// <summary>
    /// The row chosen for the send-to-service panel. It is kept after success so the confirmation
    /// message can still show its code.
    /// </summary>
    private GamepadRowVm? _serviceTargetGamepad;
    /// <summary>
    /// The service record the return panel acts on. When null, the confirm handler does nothing.
    /// </summary>
    private GamepadServiceRowVm? _returnTargetRecord;
    /// <summary>
    /// The last stats received. The count tab compares the typed count against its TotalCount, and
    /// does nothing until the first stats load succeeds.
    /// </summary>
    private GamepadStatsDto? _currentStats;
    /// <summary>
    /// Prevents overlapping gamepad loads. A load requested while one is running is dropped, not
    /// queued.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// A table to preselect in both the filter combo and the form combo. Null or 0 means no
    /// preselection.
    /// </summary>
    public long? InitialTableId { get; init; }

    public GamepadManagementWindow()
    {
        InitializeComponent();
        // Stop in the Tick handler makes each start fire only once. If five characters are typed
        // with less than 250 ms between them, there is a single load 250 ms after the last one.
        _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _searchDebounce.Tick += async (_, _) =>
        {
            _searchDebounce.Stop();
            await LoadGamepadsAsync();
        };
        GamepadListView.ItemsSource = _gamepads;
        ServiceRecordListView.ItemsSource = _serviceRecords;

        Loaded += OnLoaded;
        // Disposes the client when the window closes, so any request still awaited after this
        // point fails.
        Closed += (_, _) => _http.Dispose();
    }

    /// <summary>
    /// Order matters here. The header is set before any call, and tables load before the refresh so
    /// the filter combo has a selection for LoadGamepadsAsync to read. The form is reset last to
    /// its defaults.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(StationToken))
        {
            // Remove before Add keeps the header from being doubled if this runs again. Add would
            // otherwise append a second value.
            _http.DefaultRequestHeaders.Remove("X-Edge-Auth");
            _http.DefaultRequestHeaders.Add("X-Edge-Auth", StationToken);
        }
        await LoadTablesAsync();
        await RefreshAllAsync();

        ResetGamepadForm();
    }

    /// <summary>
    /// Stats load first so _currentStats is current before the lists. Each loader swallows its own
    /// errors, so one failing call does not stop the next.
    /// </summary>
    private async Task RefreshAllAsync()
    {
        await LoadStatsAsync();
        await LoadGamepadsAsync();
        await LoadServiceRecordsAsync();
    }

    private async void OnRefreshClicked(object sender, RoutedEventArgs e)
    {
        await RefreshAllAsync();
    }

    /// <summary>
    /// Fills the table lists for the three combos. Any failure, including a bad response, leaves
    /// the combos as they were, because of the empty catch.
    /// </summary>
    private async Task LoadTablesAsync()
    {
        try
        {
            var consoles = await _http.GetFromJsonAsync<List<ConsoleTableWire>>("/api/local/tables", Json) ?? [];
            _tables.Clear();
            // The Id 0 placeholder goes first so SelectedValue 0L selects it in the form and
            // return combos.
            _tables.Add(new TableItemVm { Id = 0, Name = "(Masa Seçilmedi / Yedek)" });
            // Natural ordering sorts numbered names by number rather than by character. A missing
            // name falls back to a label with the id.
            foreach (var c in consoles.OrderBy(x => x.Name, RalteTor.Edge.Shared.NaturalNameOrder.Instance))
                _tables.Add(new TableItemVm { Id = c.Id, Name = c.Name ?? $"Masa {c.Id}" });

            // The filter combo gets its own "all tables" entry with Id 0, followed only by real
            // tables. The form's placeholder is left out.
            var filterTables = new List<TableItemVm> { new TableItemVm { Id = 0, Name = "Tüm Masalar" } };
            filterTables.AddRange(_tables.Where(t => t.Id > 0));
            TableFilterCombo.ItemsSource = filterTables;

            // Preselects the requested table if it exists. An id the server did not return falls
            // back to the "all tables" entry.
            if (InitialTableId is > 0)
            {
                var tableId = InitialTableId.Value;
                var match = filterTables.FirstOrDefault(x => x.Id == tableId);
                if (match != null)
                    TableFilterCombo.SelectedItem = match;
                else
                    TableFilterCombo.SelectedIndex = 0;
            }
            else
                TableFilterCombo.SelectedIndex = 0;

            // ToList gives each combo its own list, so later changes to _tables do not show up in
            // a combo's ItemsSource.
            FormTableCombo.ItemsSource = _tables.ToList();

            if (InitialTableId is > 0)
            {
                var tableId = InitialTableId.Value;
                var formMatch = _tables.FirstOrDefault(x => x.Id == tableId);
                if (formMatch != null)
                    FormTableCombo.SelectedItem = formMatch;
                else
                    FormTableCombo.SelectedIndex = 0;
            }
            else
                FormTableCombo.SelectedIndex = 0;

            ReturnTableCombo.ItemsSource = _tables.ToList();
            ReturnTableCombo.SelectedIndex = 0;
        }
        catch { }
    }

    /// <summary>
    /// Returns early on a null body and keeps the previous numbers, so the count tab keeps
    /// comparing against the last good stats.
    /// </summary>
    private async Task LoadStatsAsync()
    {
        try
        {
            var stats = await _http.GetFromJsonAsync<GamepadStatsDto>("/api/local/gamepads/stats", Json);
            if (stats == null) return;

            _currentStats = stats;
            StatTotal.Text = stats.TotalCount.ToString();
            StatInUse.Text = stats.InUseCount.ToString();
            StatSpare.Text = stats.SpareCount.ToString();
            StatInService.Text = stats.InServiceCount.ToString();
            StatBroken.Text = stats.BrokenCount.ToString();

            // Update Shift Count Expected Text
            CountExpectedTotal.Text = $"{stats.TotalCount} Kol";
            CountExpectedDetails.Text = $"Masalarda: {stats.InUseCount} · Yedekte: {stats.SpareCount}";
            CountExpectedService.Text = $"{stats.InServiceCount} Kol";
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Returns when a load is already running or the filter combos are not yet assigned. The
    /// finally block always clears the flag, so one failed request does not block later loads.
    /// </summary>
    private async Task LoadGamepadsAsync()
    {
        if (_loading || TableFilterCombo == null || StatusFilterCombo == null)
            return;

        _loading = true;
        try
        {
            var q = SearchBox.Text?.Trim();
            // The selected value is read as a long table id. A value of 0, or anything that is not
            // a long, means no table filter.
            var tid = TableFilterCombo.SelectedValue is long t && t > 0 ? t : (long?)null;
            var statusTag = (StatusFilterCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString();

            // Only the parameters that are present are appended. For table 3, status spare and
            // search "KOL 1", the query becomes tableId=3&status=spare&q=KOL%201. With no filters
            // it is the bare path ending in "?", and without a search it ends in "&".
            var url = "/api/local/gamepads?";
            if (tid.HasValue) url += $"tableId={tid.Value}&";
            if (!string.IsNullOrWhiteSpace(statusTag)) url += $"status={Uri.EscapeDataString(statusTag)}&";
            if (!string.IsNullOrWhiteSpace(q)) url += $"q={Uri.EscapeDataString(q)}";

            // The rows are cleared only after the request succeeds. If the call throws, the
            // earlier rows stay on screen.
            var list = await _http.GetFromJsonAsync<List<GamepadAssetViewDto>>(url, Json) ?? [];
            _gamepads.Clear();
            foreach (var g in list)
            {
                _gamepads.Add(new GamepadRowVm
                {
                    Id = g.Id, AssetCode = g.AssetCode, Model = g.Model,
                    AssignedTableId = g.AssignedTableId, AssignedTableName = g.AssignedTableName,
                    Status = g.Status, Condition = g.Condition, Notes = g.Notes,
                    LastCountedAt = g.LastCountedAt, OpenServiceCount = g.OpenServiceCount
                });
            }
            // Shows the empty-state panel when the server returned no rows for the current
            // filters.
            EmptyGamepadsPanel.Visibility = _gamepads.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception) { }
        finally { _loading = false; }
    }

    /// <summary>
    /// Works like the gamepad load but with one optional status filter and no reentry guard. A
    /// status tag that is empty or null lists all records.
    /// </summary>
    private async Task LoadServiceRecordsAsync()
    {
        try
        {
            var statusTag = (ServiceRecordStatusCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            string url = "/api/local/gamepads/service-records";
            if (!string.IsNullOrWhiteSpace(statusTag))
                url += $"?status={Uri.EscapeDataString(statusTag)}";

            var list = await _http.GetFromJsonAsync<List<GamepadServiceRecordViewDto>>(url, Json) ?? [];
            _serviceRecords.Clear();
            foreach (var r in list)
            {
                _serviceRecords.Add(new GamepadServiceRowVm
                {
                    Id = r.Id, GamepadAssetId = r.GamepadAssetId, GamepadCode = r.GamepadCode, GamepadModel = r.GamepadModel,
                    IssueDescription = r.IssueDescription, RepairVendor = r.RepairVendor,
                    SentDate = r.SentDate, ReturnDate = r.ReturnDate,
                    Cost = r.Cost, Status = r.Status, Notes = r.Notes
                });
            }
        }
        catch (Exception) { }
    }

    private void OnTabChanged(object sender, RoutedEventArgs e)
    {
        // Checked events can fire while the XAML is still being built, before the later tab panels
        // exist. This guard skips those early calls.
        if (TabViewInventory == null || TabViewService == null || TabViewCount == null) return;
        TabViewInventory.Visibility = TabInventoryRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        TabViewService.Visibility = TabServiceRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        TabViewCount.Visibility = TabCountRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }

    private async void OnFilterChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes raised while the window is being built are ignored. Loading waits for
        // OnLoaded.
        if (!IsLoaded) return;
        await LoadGamepadsAsync();
    }

    private async void OnServiceFilterChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded) return;
        await LoadServiceRecordsAsync();
    }

    // ==========================================
    // INVENTORY: GAMEPAD ADD/EDIT
    // ==========================================

    private void OnAddNewGamepad(object sender, RoutedEventArgs e)
    {
        // The form is reset after it is shown, so any edit in progress is dropped and Save returns
        // to creating a new gamepad.
        ShowGamepadForm();
        ResetGamepadForm();
        FormAssetCode.Focus();
    }

    private void OnGamepadSelected(object sender, SelectionChangedEventArgs e)
    {
        // Also fires when the selection is cleared by ResetGamepadForm. The pattern match then
        // fails and the handler returns without touching the form.
        if (GamepadListView.SelectedItem is not GamepadRowVm g) return;
        ShowGamepadForm();

        _editingGamepadId = g.Id;
        GamepadFormTitle.Text = "Kol Düzenle: " + g.AssetCode;
        FormAssetCode.Text = g.AssetCode;
        FormModel.Text = g.Model;
        // A gamepad with no table selects the Id 0 placeholder.
        FormTableCombo.SelectedValue = g.AssignedTableId ?? 0L;
        SelectGamepadStatus(g.Status);
        FormCondition.Text = g.Condition ?? "";
        FormNotes.Text = g.Notes ?? "";
        SaveGamepadBtn.Content = "Güncelle";
    }

    private void OnQuickEdit(object sender, RoutedEventArgs e)
    {
        // Setting the list selection makes OnGamepadSelected fill the form, so both paths share
        // one loading routine.
        if (sender is FrameworkElement fe && fe.Tag is GamepadRowVm g)
            GamepadListView.SelectedItem = g;
    }

    // ==========================================
    // YETKİ (403 Forbidden)
    // ==========================================
    private static void ShowForbidden()
        => MessageBox.Show("Bu işlem için yetkiniz yok.", "Yetki hatası", MessageBoxButton.OK, MessageBoxImage.Warning);

    /// <summary>
    /// Asks for confirmation first. A 403 shows the permission message. Success refreshes
    /// everything and resets the form, so a deleted gamepad cannot stay loaded for editing.
    /// </summary>
    private async void OnDeleteGamepad(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not GamepadRowVm g) return;
        if (MessageBox.Show($"'{g.AssetCode} ({g.Model})' kolunu silmek istediğinize emin misiniz?", "Kolu Sil", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        try
        {
            var res = await _http.DeleteAsync($"/api/local/gamepads/{g.Id}");
            if (res.StatusCode == HttpStatusCode.Forbidden) { ShowForbidden(); return; }
            if (res.IsSuccessStatusCode)
            {
                await RefreshAllAsync();
                ResetGamepadForm();
            }
            else MessageBox.Show("Kol silinemedi.", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (Exception ex) { MessageBox.Show("Hata: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Code and model are required, while condition and notes may be null. The choice between PUT
    /// and POST depends only on whether _editingGamepadId is set.
    /// </summary>
    private async void OnSaveGamepad(object sender, RoutedEventArgs e)
    {
        var code = FormAssetCode.Text?.Trim() ?? "";
        var model = FormModel.Text?.Trim() ?? "";
        var cond = FormCondition.Text?.Trim();
        var notes = FormNotes.Text?.Trim();

        if (string.IsNullOrWhiteSpace(code))
        {
            MessageBox.Show("Lütfen kol numarasını / kodunu girin (örn: KOL-01).", "Eksik Alan", MessageBoxButton.OK, MessageBoxImage.Warning);
            FormAssetCode.Focus();
            return;
        }
        if (string.IsNullOrWhiteSpace(model))
        {
            MessageBox.Show("Lütfen kol modelini ve rengini girin.", "Eksik Alan", MessageBoxButton.OK, MessageBoxImage.Warning);
            FormModel.Focus();
            return;
        }

        // Selecting the placeholder table (0) sends a null table id.
        long? tableId = FormTableCombo.SelectedValue is long t && t > 0 ? t : null;
        // Falls back to "spare" when no status item is selected.
        var status = (FormStatusCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "spare";

        try
        {
            HttpResponseMessage res;
            string failMessage;
            if (_editingGamepadId is { } editId)
            {
                var update = new GamepadAssetUpdateDto(code, model, tableId, status, cond, notes);
                res = await _http.PutAsJsonAsync($"/api/local/gamepads/{editId}", update, Json);
                failMessage = "Kol güncellenemedi.";
            }
            else
            {
                var create = new GamepadAssetCreateDto(code, model, tableId, status, cond, notes);
                res = await _http.PostAsJsonAsync("/api/local/gamepads", create, Json);
                failMessage = "Kol eklenemedi.";
            }

            // A 403 is checked before the general success test so it gets the permission message
            // instead of the generic failure text.
            if (res.StatusCode == HttpStatusCode.Forbidden) { ShowForbidden(); return; }
            if (res.IsSuccessStatusCode)
            {
                await RefreshAllAsync();
                ResetGamepadForm();
            }
            else MessageBox.Show(failMessage, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (Exception ex) { MessageBox.Show("Kaydetme hatası: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void OnCancelGamepadEdit(object sender, RoutedEventArgs e)
    {
        ResetGamepadForm();
    }

    /// <summary>
    /// Returns the form to create mode with prefilled defaults. Clearing the list selection lets
    /// the same row be selected again later to edit it.
    /// </summary>
    private void ResetGamepadForm()
    {
        _editingGamepadId = null;
        GamepadFormTitle.Text = "Yeni Kol Ekle";
        FormAssetCode.Text = "";
        FormModel.Text = "DualSense PS5 - Beyaz";
        FormTableCombo.SelectedValue = 0L;
        SelectGamepadStatus("in_use");
        FormCondition.Text = "Sorunsuz / Temiz";
        FormNotes.Text = "";
        SaveGamepadBtn.Content = "Kaydet";
        GamepadListView.SelectedItem = null;
    }

    /// <summary>
    /// Matches by the item's Tag, not its text. An unknown status selects the first item.
    /// </summary>
    private void SelectGamepadStatus(string status)
    {
        foreach (var item in FormStatusCombo.Items)
        {
            if (item is ComboBoxItem ci && ci.Tag?.ToString() == status)
            {
                FormStatusCombo.SelectedItem = item;
                return;
            }
        }
        FormStatusCombo.SelectedIndex = 0;
    }

    // ==========================================
    // INVENTORY: SERVICE SEND
    // ==========================================

    private void ShowGamepadForm()
    {
        GamepadFormPanel.Visibility = Visibility.Visible;
        SendServicePanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Records which gamepad is being sent and switches the shared area to the service panel with
    /// empty inputs. Nothing is sent until the confirm button is pressed.
    /// </summary>
    private void OnQuickSendToService(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not GamepadRowVm g) return;

        _serviceTargetGamepad = g;
        GamepadFormPanel.Visibility = Visibility.Collapsed;
        SendServicePanel.Visibility = Visibility.Visible;
        ServiceTargetGamepadText.Text = $"{g.AssetCode} · {g.Model} ({g.LocationText})";

        ServiceIssueBox.Text = "";
        ServiceVendorBox.Text = "";
        ServiceEstimatedCostBox.Text = "0.00";
        ServiceNotesBox.Text = "";
        ServiceIssueBox.Focus();
    }

    private void OnCancelServiceModal(object sender, RoutedEventArgs e)
    {
        ShowGamepadForm();
    }

    private async void OnConfirmSendToService(object sender, RoutedEventArgs e)
    {
        if (_serviceTargetGamepad == null) return;

        var issue = ServiceIssueBox.Text?.Trim() ?? "";
        var vendor = ServiceVendorBox.Text?.Trim() ?? "";
        // An unparsable cost leaves 0. Parsing uses the current culture, so the decimal separator
        // follows system settings.
        decimal.TryParse(ServiceEstimatedCostBox.Text?.Trim(), out var cost);
        var notes = ServiceNotesBox.Text?.Trim();

        if (string.IsNullOrWhiteSpace(issue))
        {
            MessageBox.Show("Lütfen arıza / tamir şikayetini yazın.", "Eksik Alan", MessageBoxButton.OK, MessageBoxImage.Warning);
            ServiceIssueBox.Focus();
            return;
        }
        if (string.IsNullOrWhiteSpace(vendor))
        {
            MessageBox.Show("Lütfen tamirci / servis firmasını yazın.", "Eksik Alan", MessageBoxButton.OK, MessageBoxImage.Warning);
            ServiceVendorBox.Focus();
            return;
        }

        try
        {
            var dto = new GamepadSendToServiceDto(issue, vendor, cost, notes);
            // The gamepad id goes in the path and the details go in the body. The server creates
            // the record.
            var res = await _http.PostAsJsonAsync($"/api/local/gamepads/{_serviceTargetGamepad.Id}/service", dto, Json);

            if (res.StatusCode == HttpStatusCode.Forbidden) { ShowForbidden(); return; }
            if (res.IsSuccessStatusCode)
            {
                // The inventory form is shown again before the refresh. The target field is kept,
                // so the message below can still use it.
                ShowGamepadForm();
                await RefreshAllAsync();
                MessageBox.Show($"'{_serviceTargetGamepad.AssetCode}' başarıyla servise gönderildi olarak kaydedildi.", "Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else MessageBox.Show("Servis kaydı oluşturulamadı.", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (Exception ex) { MessageBox.Show("Servis gönderim hatası: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    // ==========================================
    // SERVICE RECORDS: RETURN FROM SERVICE
    // ==========================================

    private void OnOpenReturnModal(object sender, RoutedEventArgs e)
    {
        // Enables the return inputs for the chosen record. The panel stays disabled until a record
        // is picked.
        if (sender is not FrameworkElement fe || fe.Tag is not GamepadServiceRowVm r) return;

        _returnTargetRecord = r;
        ReturnInputsPanel.IsEnabled = true;
        ConfirmReturnBtn.IsEnabled = true;

        ReturnTargetRecordText.Text = $"{r.GamepadCode} ({r.RepairVendor}) - Şikayet: {r.IssueDescription}";
        // Prefills the cost with two decimals when the record already has a positive cost.
        ReturnCostBox.Text = r.Cost > 0 ? r.Cost.ToString("F2") : "0.00";
        ReturnConditionBox.Text = "Tamir edildi, test edildi";
        ReturnStatusCombo.SelectedIndex = 0;
        // The placeholder table, so a returned gamepad has no table unless one is chosen.
        ReturnTableCombo.SelectedValue = 0L;
        ReturnNotesBox.Text = "";
    }

    /// <summary>
    /// Clears the target and disables the inputs. It is also called after a successful return to
    /// close the panel.
    /// </summary>
    private void OnCancelReturnForm(object sender, RoutedEventArgs e)
    {
        _returnTargetRecord = null;
        ReturnInputsPanel.IsEnabled = false;
        ConfirmReturnBtn.IsEnabled = false;
        ReturnTargetRecordText.Text = "Kolu teslim almak için sol listeden 'Teslim Al'a tıklayın.";
    }

    private async void OnConfirmReturnFromService(object sender, RoutedEventArgs e)
    {
        if (_returnTargetRecord == null) return;

        decimal.TryParse(ReturnCostBox.Text?.Trim(), out var cost);
        // The default condition text applies only when the box's Text is null. An empty box sends
        // an empty string.
        var condition = ReturnConditionBox.Text?.Trim() ?? "Tamir edildi";
        var status = (ReturnStatusCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "in_use";
        // A table value of 0 sends a null table id, in the same way as the gamepad form.
        long? tableId = ReturnTableCombo.SelectedValue is long t && t > 0 ? t : null;
        var notes = ReturnNotesBox.Text?.Trim();

        try
        {
            var dto = new GamepadReturnFromServiceDto(cost, condition, status, tableId, notes);
            var res = await _http.PostAsJsonAsync($"/api/local/gamepads/service-records/{_returnTargetRecord.Id}/return", dto, Json);

            if (res.StatusCode == HttpStatusCode.Forbidden) { ShowForbidden(); return; }
            if (res.IsSuccessStatusCode)
            {
                OnCancelReturnForm(sender, e);
                await RefreshAllAsync();
                MessageBox.Show("Kol servisten teslim alındı ve durumu güncellendi.", "Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else MessageBox.Show("Teslim alma işlemi başarısız oldu.", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (Exception ex) { MessageBox.Show("Teslim alma hatası: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    // ==========================================
    // COUNT: BATCH GENERATE & SHIFT COUNT
    // ==========================================

    private async void OnExecuteBatchCreate(object sender, RoutedEventArgs e)
    {
        // The default prefix applies only to a null Text, so a cleared box gives an empty prefix.
        var prefix = BatchPrefixBox.Text?.Trim() ?? "KOL-";
        // A start number that cannot be parsed, or is below 1, becomes 1.
        int.TryParse(BatchStartNoBox.Text?.Trim(), out var startNo);
        if (startNo < 1) startNo = 1;

        // The count must parse and fall in 1..100. Otherwise nothing is sent.
        if (!int.TryParse(BatchCountBox.Text?.Trim(), out var count) || count < 1 || count > 100)
        {
            MessageBox.Show("Lütfen 1 ile 100 arasında bir adet girin.", "Geçersiz Adet", MessageBoxButton.OK, MessageBoxImage.Warning);
            BatchCountBox.Focus();
            return;
        }

        var model = BatchModelBox.Text?.Trim() ?? "DualSense PS5";
        var status = (BatchStatusCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "in_use";

        // Only a preview; the server generates the codes. With prefix KOL-, start 5 and count 12,
        // it shows KOL-05 to KOL-16. D2 pads to two digits, so numbers of 100 and above show in
        // full.
        if (MessageBox.Show($"{prefix}{startNo:D2} ile {prefix}{(startNo + count - 1):D2} arasında toplam {count} adet kol otomatik oluşturulacak. Onaylıyor musunuz?", "Toplu Kol Oluştur", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        try
        {
            // The last argument is null, so the batch is created with no table.
            var dto = new GamepadBatchCreateDto(prefix, startNo, count, model, status, null);
            var res = await _http.PostAsJsonAsync("/api/local/gamepads/batch", dto, Json);

            if (res.StatusCode == HttpStatusCode.Forbidden) { ShowForbidden(); return; }
            if (res.IsSuccessStatusCode)
            {
                await RefreshAllAsync();
                MessageBox.Show($"{count} adet kol başarıyla sisteme eklendi!", "Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);
                // Checking the inventory radio moves the view back to the list, which the refresh
                // above has already reloaded.
                TabInventoryRadio.IsChecked = true; // go back to inventory tab
            }
            else MessageBox.Show("Toplu kol oluşturulamadı.", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (Exception ex) { MessageBox.Show("Hata: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Compares the typed count with TotalCount from the last stats. If expected is 20, typing 18
    /// gives diff -2 and a missing warning for 2, and typing 23 gives diff 3 and a +3 surplus note.
    /// </summary>
    private void OnActualCountChanged(object sender, TextChangedEventArgs e)
    {
        if (_currentStats == null) return;

        if (int.TryParse(CountActualBox.Text?.Trim(), out var actual))
        {
            int expected = _currentStats.TotalCount;
            int diff = actual - expected;

            if (diff == 0)
            {
                // Each branch uses one color: a translucent background at alpha 32, with the same
                // color solid for the border, icon and text.
                CountDifferenceCard.Background = new SolidColorBrush(Color.FromArgb(32, 22, 163, 74));
                CountDifferenceCard.BorderBrush = new SolidColorBrush(Color.FromRgb(22, 163, 74));
                CountDifferenceIcon.Symbol = SymbolRegular.CheckmarkCircle24;
                CountDifferenceIcon.Foreground = new SolidColorBrush(Color.FromRgb(22, 163, 74));
                CountDifferenceText.Text = $"Tam Sayım: Sayılan {actual} adet ile sistemdeki {expected} kol tam eşleşiyor ✓";
                CountDifferenceText.Foreground = new SolidColorBrush(Color.FromRgb(22, 163, 74));
            }
            else if (diff < 0)
            {
                CountDifferenceCard.Background = new SolidColorBrush(Color.FromArgb(32, 220, 38, 38));
                CountDifferenceCard.BorderBrush = new SolidColorBrush(Color.FromRgb(220, 38, 38));
                CountDifferenceIcon.Symbol = SymbolRegular.ErrorCircle24;
                CountDifferenceIcon.Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38));
                CountDifferenceText.Text = $"DİKKAT: {Math.Abs(diff)} ADET KOL EKSİK! (Beklenen: {expected}, Sayılan: {actual})";
                CountDifferenceText.Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38));
            }
            else
            {
                CountDifferenceCard.Background = new SolidColorBrush(Color.FromArgb(32, 8, 145, 178));
                CountDifferenceCard.BorderBrush = new SolidColorBrush(Color.FromRgb(8, 145, 178));
                CountDifferenceIcon.Symbol = SymbolRegular.Info24;
                CountDifferenceIcon.Foreground = new SolidColorBrush(Color.FromRgb(8, 145, 178));
                CountDifferenceText.Text = $"Fazla Kol: Sistemde {expected} kayıtlı, siz {actual} saydınız (+{diff} fazla kol).";
                CountDifferenceText.Foreground = new SolidColorBrush(Color.FromRgb(8, 145, 178));
            }
        }
        else
        {
            // Text that is not a number returns the card to theme brushes. FindResource throws if
            // these keys are not in the resources.
            CountDifferenceCard.Background = (System.Windows.Media.Brush)FindResource("PrimaryTint");
            CountDifferenceCard.BorderBrush = (System.Windows.Media.Brush)FindResource("PrimaryLine");
            CountDifferenceIcon.Symbol = SymbolRegular.Info24;
            CountDifferenceIcon.Foreground = (System.Windows.Media.Brush)FindResource("Primary");
            CountDifferenceText.Text = "Sayılan kol adedini girdiğinizde eksik/tam durumu hesaplanır.";
            CountDifferenceText.Foreground = (System.Windows.Media.Brush)FindResource("Ink");
        }
    }

    /// <summary>
    /// Only a parsable count is sent. The expected count is not part of this check, so a mismatch
    /// can still be saved.
    /// </summary>
    private async void OnSaveShiftCount(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(CountActualBox.Text?.Trim(), out var actual))
        {
            MessageBox.Show("Lütfen sayılan geçerli bir kol adedi girin.", "Geçersiz Sayım", MessageBoxButton.OK, MessageBoxImage.Warning);
            CountActualBox.Focus();
            return;
        }

        var notes = CountNoteBox.Text?.Trim();

        try
        {
            // The typed count and notes go in the DTO, with 0 as its first value.
            var dto = new ShiftGamepadCountDto(0, actual, notes);
            var res = await _http.PostAsJsonAsync("/api/local/gamepads/confirm-count", dto, Json);

            if (res.IsSuccessStatusCode)
            {
                // The inputs are cleared only on success, so a failed save keeps what was typed
                // for a retry.
                await RefreshAllAsync();
                MessageBox.Show("Vardiya kol sayımı başarıyla kaydedildi ve tüm kolların son sayım tarihi güncellendi.", "Başarılı", MessageBoxButton.OK, MessageBoxImage.Information);
                CountActualBox.Text = "";
                CountNoteBox.Text = "";
            }
            else MessageBox.Show("Sayım kaydedilemedi.", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (Exception ex) { MessageBox.Show("Sayım kaydetme hatası: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
}
