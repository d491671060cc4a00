using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RalteTor.Edge.Shared;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

public partial class TablesWindow : FluentWindow
{
    private const string LocalApi = "http://127.0.0.1:9477";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A request that runs past 15 seconds is cancelled. The catch blocks treat that
    /// TaskCanceledException as an unreachable service.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(LocalApi),
        Timeout = TimeSpan.FromSeconds(15),
    };

    private readonly ObservableCollection<TableRowVm> _rows = [];
    /// <summary>
    /// Every 5 seconds a tick reloads the list. It is started only by OnWindowLoaded, after the
    /// first load.
    /// </summary>
    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromSeconds(5) };

    // The key "" means the automatic icon chosen from the table's name.
    private static readonly TableIconVm[] Icons =
    [
        new(string.Empty, "Otomatik (addan seç)", null),
        ..TableIconCatalog.All.Select(icon =>
            new TableIconVm(icon.Key, icon.Label, TableIconImages.ForWebIcon(icon.Key))),
    ];

    // Set while LoadTablesAsync refills the table list so the selection handler below does
    // not overwrite the form that the reload fills itself.
    private bool _reloading;

    // Set once OnWindowClosed runs, before _refresh.Stop() and _http.Dispose(). A tick
    // already queued at the dispatcher (or an await resuming after an HTTP call) must not
    // touch disposed objects — LoadTablesAsync checks this flag at its entry and
    // OnWindowLoaded after its loads.
    private bool _closed;

    /// <summary>
    /// The Edge station's local-API token. When set, every request carries it in the
    /// X-Edge-Auth header.
    /// </summary>
    public string StationToken { get; init; }

    /// <summary>
    /// Opens with this table already selected and the name field focused, so the common visit
    /// — "I mistyped the name, let me fix it" — is not an extra click and a hunt for the row.
    /// </summary>
    public long? InitialTableId { get; init; }

    public TablesWindow()
    {
        InitializeComponent();
        // Binding the collection itself means the Clear and Add calls during a reload update the
        // list directly.
        TableList.ItemsSource = _rows;
        IconBox.ItemsSource = Icons;
        IconBox.SelectedIndex = 0;
        ShowTypeChoices(null, null);

        _refresh.Tick += async (_, _) =>
        {
            // A tick already queued after closing stops the timer instead of calling the disposed
            // client.
            if (_closed) { _refresh.Stop(); return; }
            await LoadTablesAsync();
        };
    }

    /// <summary>
    /// This is null when nothing is selected, which every action handler treats as "no table".
    /// </summary>
    private TableRowVm Selected => TableList.SelectedItem as TableRowVm;

    /// The cloud value of the chosen type, "" meaning an ordinary, untyped table.
    private string SelectedTypeValue => (TypeBox.SelectedItem as TableTypeChoice)?.Value ?? string.Empty;

    private async void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(StationToken))
        {
            // Remove comes first so repeated loads never send the header with two values.
            _http.DefaultRequestHeaders.Remove("X-Edge-Auth");
            _http.DefaultRequestHeaders.Add("X-Edge-Auth", StationToken);
        }

        await LoadPickersAsync();
        await LoadTablesAsync();

        // Both loads await HTTP calls, and the window may have closed meanwhile. Without this
        // check, the timer would be restarted on a disposed client.
        if (_closed)
        {
            return;
        }

        SelectInitialTable();

        // Started only after the initial load, otherwise the first tick would race with it.
        _refresh.Start();
    }

    private void SelectInitialTable()
    {
        if (InitialTableId is not { } tableId)
        {
            return;
        }

        // The label printer reopens the editor with the table that needs its QR reprinted;
        // selecting the row fills the form exactly as clicking it would.
        var row = _rows.FirstOrDefault(candidate => candidate.Model.Id == tableId);

        if (row == null)
        {
            return;
        }

        TableList.SelectedItem = row;
        TableList.ScrollIntoView(row);
        NameBox.Focus();
        NameBox.SelectAll();
    }

    private void OnWindowClosed(object sender, EventArgs e)
    {
        _closed = true;
        _refresh.Stop();
        _http.Dispose();
    }

    private async Task LoadPickersAsync()
    {
        try
        {
            var categories = await _http.GetFromJsonAsync<List<TablePickVm>>(
                "/api/local/table-categories", Json) ?? [];
            CategoryBox.ItemsSource = categories;
            // The index is -1 when there are no sections, so no stale or placeholder item looks
            // chosen.
            CategoryBox.SelectedIndex = categories.Count > 0 ? 0 : -1;

            var tariffs = await _http.GetFromJsonAsync<List<TablePickVm>>(
                "/api/local/tariffs", Json) ?? [];
            var tariffChoices = new List<TablePickVm>
            {
                new(null, "Bölümün tarifesi")
            };
            // Only tariffs with a positive Id are offered. The leading null-Id entry means the
            // section's own tariff, and a draft sends it as null.
            tariffChoices.AddRange(tariffs.Where(t => t.Id > 0));
            TariffBox.ItemsSource = tariffChoices;
            TariffBox.SelectedIndex = 0;

            // A freshly paired station has nothing to pick until the sections have synced once.
            if (categories.Count == 0)
            {
                ShowStatus("Masa bölümleri henüz buluttan alınmadı. İnternete bağlıyken bir dakika bekleyin.");
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            ShowStatus("Kasa servisine ulaşılamıyor.");
        }
    }

    private async Task LoadTablesAsync(bool refillForm = false)
    {
        if (_closed)
        {
            return;
        }

        try
        {
            var tables = await _http.GetFromJsonAsync<List<TableManageView>>(
                "/api/local/tables/manage", Json) ?? [];

            var previouslySelected = Selected?.Model;
            var selectedKey = previouslySelected?.PublicId;

            // Same set, nothing changed: the list and the form are left as they are.
            if (tables.Count == _rows.Count
                && tables.Select((view, i) => _rows[i].Model == view).All(same => same)
                && !refillForm)
            {
                return;
            }

            // A reload must not throw away an unsaved edit of the open table: then only its
            // state is refreshed and the form is kept.
            var diverged = previouslySelected is not null && !refillForm
                && FormDiffersFrom(previouslySelected);

            // Clear() fires the selection handler with no selection. Without this flag, that would
            // reset the form in the middle of the reload.
            _reloading = true;
            try
            {
                _rows.Clear();
                foreach (var table in tables)
                {
                    _rows.Add(new TableRowVm(table));
                }

                // The selection handler stays quiet while reloading; the form is filled below.
                // Keyed, not indexed, so the reload keeps the row the cashier has open.
                TableList.SelectedItem = _rows.FirstOrDefault(row => row.Model.PublicId == selectedKey);
            }
            finally
            {
                // This is reset in finally so a failed rebuild cannot leave the selection handler
                // muted for good.
                _reloading = false;
            }

            // The reselected row refills the form unless it holds an unsaved edit; a row
            // that vanished clears it.
            if (Selected is { } row)
            {
                if (diverged)
                {
                    // Only the row's state is applied here. Name, section, tariff, icon and type
                    // keep the unsaved values.
                    ApplyState(row.Model);
                }
                else
                {
                    ShowInForm(row.Model);
                }
            }
            else if (previouslySelected is not null)
            {
                ResetForm();
            }
        }
        catch (ObjectDisposedException) when (_closed)
        {
            // Disposed underneath an await while the window was closing; nothing to repair.
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            ShowStatus("Kasa servisine ulaşılamıyor.");
        }
    }

    /// <summary>Whether the form still holds an unsaved edit of this table. The icon and
    /// type boxes are compared by their keys — the editor seeds them from the same.</summary>
    private bool FormDiffersFrom(TableManageView model)
    {
        return NameBox.Text != model.Name
            || (CategoryBox.SelectedItem as TablePickVm)?.Id != model.CategoryId
            || (TariffBox.SelectedItem as TablePickVm)?.Id != model.OwnDefaultTariffId
            || ((IconBox.SelectedItem as TableIconVm)?.Key ?? string.Empty) != (model.Icon ?? string.Empty)
            || SelectedTypeValue != (TableTypes.CloudValueOf(model.Type) ?? string.Empty);
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_reloading)
        {
            return;
        }

        if (Selected is { } row)
        {
            ShowInForm(row.Model);
        }
        else
        {
            ResetForm();
        }
    }

    private void ShowInForm(TableManageView model)
    {
        FormTitle.Text = model.Name;
        NameBox.Text = model.Name;
        SelectById(CategoryBox, model.CategoryId);
        SelectById(TariffBox, model.OwnDefaultTariffId);
        IconBox.SelectedItem = Icons.FirstOrDefault(icon => icon.Key == model.Icon) ?? Icons[0];
        ShowTypeChoices(model.Type, model.TypeLabel);

        ApplyState(model);
    }

    /// <summary>
    /// Fills the type box with the choices for this table's type and shows the hint for
    /// its panel type, if there is one.
    /// </summary>
    private void ShowTypeChoices(string currentType, string panelTypeLabel)
    {
        var choices = TableTypes.EditorChoices(currentType);
        var current = TableTypes.CloudValueOf(currentType) ?? string.Empty;

        TypeBox.ItemsSource = choices;
        // If the current type is not among the editor's choices, the first choice is selected
        // instead.
        TypeBox.SelectedItem = choices.FirstOrDefault(choice => choice.Value == current)
            ?? choices[0];

        var panelHint = TableTypes.PanelTypeHint(panelTypeLabel);
        PanelTypeHint.Text = panelHint ?? string.Empty;
        PanelTypeHint.Visibility = panelHint is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private static void SelectById(ComboBox box, long? id)
    {
        // A box without items yields an empty sequence, so the selection becomes null.
        var items = box.ItemsSource as IEnumerable<TablePickVm> ?? [];
        // An id that is no longer listed falls back to the first item. For the tariff box, that is
        // the section's tariff.
        box.SelectedItem = items.FirstOrDefault(item => item.Id == id)
            ?? items.FirstOrDefault();
    }

    private void ResetForm()
    {
        FormTitle.Text = "Yeni Masa";
        NameBox.Text = string.Empty;
        IconBox.SelectedIndex = 0;
        ShowTypeChoices(null, null);
        // The section box is deliberately not reset, so consecutive new tables keep the last
        // section.
        TariffBox.SelectedIndex = TariffBox.Items.Count > 0 ? 0 : -1;
        BtnRemove.Visibility = BtnRestore.Visibility = BtnRetry.Visibility = Visibility.Collapsed;
        BtnKeepLocal.Visibility = BtnAcceptRemote.Visibility = BtnPrintQr.Visibility = Visibility.Collapsed;
        BtnSave.IsEnabled = true;
        NoticeBox.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Shows the row's state in the form: which of remove, restore, retry, conflict and QR
    /// actions apply, and a notice for a conflict, a failed send, a pending cloud confirmation or
    /// an open bill.
    /// </summary>
    private void ApplyState(TableManageView model)
    {
        var conflict = model.OpenConflictId != null;
        BtnRemove.Visibility = model.IsActive ? Visibility.Visible : Visibility.Collapsed;
        BtnRemove.IsEnabled = !model.HasOpenBill;
        BtnRestore.Visibility = model.IsActive ? Visibility.Collapsed : Visibility.Visible;
        BtnRetry.Visibility = model.SyncState == "failed" ? Visibility.Visible : Visibility.Collapsed;
        BtnKeepLocal.Visibility = BtnAcceptRemote.Visibility = conflict ? Visibility.Visible : Visibility.Collapsed;
        BtnPrintQr.Visibility = model.IsActive && model.Id > 0 ? Visibility.Visible : Visibility.Collapsed;
        BtnSave.IsEnabled = model.IsActive;

        string? notice = model switch
        {
            { OpenConflictId: not null } => "Bu masa kasada ve bulutta farklı değiştirildi. Hangi hâlin kalacağını seçin.",
            { SyncState: "failed" } => string.IsNullOrWhiteSpace(model.LastError) ? "Buluta gönderilemedi." : "Buluta gönderilemedi: " + model.LastError,
            { LocalOnly: true } => "Bulut onayı bekliyor.",
            { HasOpenBill: true } => "Masada açık hesap var; hesap kapanmadan kaldırılamaz.",
            _ => null,
        };
        NoticeText.Text = notice ?? string.Empty;
        NoticeBox.Visibility = notice == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnNew(object sender, RoutedEventArgs e)
    {
        TableList.SelectedItem = null;
        ResetForm();
        NameBox.Focus();
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        // A section is required. With no sections synced, CategoryBox is at -1, so saving stops
        // here.
        if ((CategoryBox.SelectedItem as TablePickVm) is not { Id: { } categoryId })
        {
            ShowStatus("Masa bölümü seçin.");
            return;
        }

        var draft = new TableDraft(
            NameBox.Text,
            categoryId,
            (TariffBox.SelectedItem as TablePickVm)?.Id,
            (IconBox.SelectedItem as TableIconVm)?.Key,
            // "" selects the untyped kind — sent as null.
            SelectedTypeValue.Length == 0 ? null : SelectedTypeValue);

        var selected = Selected;

        // With no selected row this creates a table (POST). Otherwise it updates the selected
        // table by its Id (PUT).
        var ok = selected is null
            ? await SendAsync(() => _http.PostAsJsonAsync("/api/local/tables", draft, Json), "Masa eklendi. Bulut onayından sonra salonda görünecek.")
            : await SendAsync(() => _http.PutAsJsonAsync($"/api/local/tables/{selected.Model.Id}", draft, Json), "Masa güncellendi.");

        // After an add, the form is cleared for the next new table. After an edit, the reload has
        // already refilled it with the saved row.
        if (ok && selected is null)
        {
            ResetForm();
        }
    }

    private async void OnRemove(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } row)
        {
            return;
        }

        var decision = System.Windows.MessageBox.Show(
            this, row.Name + " kaldırılsın mı? Geçmiş kayıtları silinmez.",
            "Masayı Kaldır", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);

        // Only an explicit Yes sends the removal. Closing the dialog counts as No.
        if (decision == System.Windows.MessageBoxResult.Yes)
        {
            await SendAsync(() => _http.PostAsync($"/api/local/tables/{row.Model.Id}/remove", null), "Masa kaldırıldı.");
        }
    }

    private async void OnRestore(object sender, RoutedEventArgs e)
    {
        if (Selected is { } row)
        {
            await SendAsync(() => _http.PostAsync($"/api/local/tables/{row.Model.Id}/restore", null), "Masa geri alındı.");
        }
    }

    private async void OnRetry(object sender, RoutedEventArgs e)
    {
        if (Selected is { } row)
        {
            await SendAsync(() => _http.PostAsync($"/api/local/tables/{row.Model.Id}/retry-sync", null), "Yeniden gönderiliyor.");
        }
    }

    // These resolve the selected table's open catalog conflict in favour of one side;
    // the other side's change is lost.
    private async void OnKeepLocal(object sender, RoutedEventArgs e)
    {
        if (Selected is { Model.OpenConflictId: { } conflictId })
        {
            await SendAsync(() => _http.PostAsync(
                $"/api/local/catalog-conflicts/{conflictId}/resolve-keep-local", null),
                "Kasadaki hâl buluta gönderiliyor.");
        }
    }

    private async void OnAcceptRemote(object sender, RoutedEventArgs e)
    {
        if (Selected is { Model.OpenConflictId: { } conflictId })
        {
            await SendAsync(() => _http.PostAsync(
                $"/api/local/catalog-conflicts/{conflictId}/resolve-accept-remote", null),
                "Buluttaki hâl alındı.");
        }
    }

    private async Task<bool> SendAsync(Func<Task<HttpResponseMessage>> send, string success)
    {
        try
        {
            var response = await send();

            if (!response.IsSuccessStatusCode)
            {
                ShowStatus(await ReadErrorAsync(response));
                return false;
            }

            ShowStatus(success);
            // refillForm forces the form to show the saved values, even if they match the previous
            // list or the form differed.
            await LoadTablesAsync(refillForm: true);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            ShowStatus("Kasa servisine ulaşılamıyor.");
            return false;
        }
    }

    private static async Task<string> ReadErrorAsync(HttpResponseMessage response)
    {
        try
        {
            var body = await response.Content.ReadFromJsonAsync<JsonElement>();
            // Only a string "error" property is shown. Any other body shape gets the generic
            // message.
            return body.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String
                ? error.GetString() ?? "İşlem yapılamadı."
                : "İşlem yapılamadı.";
        }
        catch (JsonException)
        {
            return "İşlem yapılamadı.";
        }
    }

    private void ShowStatus(string message) => StatusText.Text = message;

    private void OnPrintQr(object sender, RoutedEventArgs e)
    {
        // Only a selected row with a positive Id opens the QR window.
        if (Selected is not { } row || row.Model.Id <= 0)
        {
            return;
        }

        var window = new QrCodeWindow
        {
            Owner = this,
            StationToken = StationToken,
            InitialTableId = row.Model.Id,
        };
        window.ShowDialog();
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
