/*
 * Shows a window that lists game consoles reported by a local Core HTTP API, with a detail pane
 * for the chosen console. On load, it sets the station auth header, hides write tools the session
 * may not use, and loads table names before the console list so that rows can show those names.
 * Each write action (scan, address probe, automation save, wake, key import or delete) takes the
 * shared _busy flag, calls the API, and after a successful response reloads the list or the
 * command history. The selection lives in _selected and is restored by Id after every list reload.
 * Failed probes of a selected console are kept in _unreachableSince and folded into each row's
 * power state.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalteTor.Edge.Shared;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

public partial class ConsolesWindow : FluentWindow
{
    /// <summary>
    /// Every request path below is relative to this loopback base address, so the window only talks
    /// to a Core process on the same machine.
    /// </summary>
    private const string LocalApi = "http://127.0.0.1:9477";
    /// <summary>
    /// Web defaults make property names camelCase when writing and case-insensitive when reading,
    /// so the anonymous request bodies go out as tableId, enabled, key and so on.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A single client is used for every call, so the auth header added on load applies to all
    /// later requests.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Maps table Id to display name for row text; tables with a blank name are never added, so
    /// rows bound to them fall back to "#" plus the Id.
    /// </summary>
    private readonly Dictionary<long, string> _tableNames;
    /// <summary>
    /// Combo box source; index 0 is always the "not bound" entry with a null Id, because the
    /// constructor and each reload insert it first, and RenderDetail relies on that entry as its
    /// fallback.
    /// </summary>
    private readonly List<ConsoleTableChoice> _tableChoices;
    // Adresi doğrudan sorgulanıp yanıt vermeyen konsolların gözlem zamanı;
    // kaydın LastSeenAt'inden yeniyse konsol "Çevrimdışı" gösterilir (bkz. Power).
    private readonly Dictionary<long, DateTimeOffset> _unreachableSince;
    /// <summary>
    /// Row currently shown in the detail pane; every detail action returns early while it is null.
    /// </summary>
    private ConsoleRowVm? _selected;
    /// <summary>
    /// Shared single-operation guard: scan, probe, automation save, wake and key import or delete
    /// each return without doing anything while another of them is still running.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set from the last list response; a missing body counts as disabled.
    /// </summary>
    private bool _moduleEnabled;

    public string? StationToken { get; init; }
    public StationPermissions? Permissions { get; init; }

    public ConsolesWindow()
    {
        // A 15 second timeout makes a stalled Core call throw, and each handler's catch turns that
        // into its "is Core running?" message.
        _http = new HttpClient { BaseAddress = new Uri(LocalApi), Timeout = TimeSpan.FromSeconds(15) };
        _tableNames = new();
        _tableChoices = new() { new ConsoleTableChoice(null, "Masa bağlı değil") };
        _unreachableSince = new();
        InitializeComponent();
        Loaded += OnWindowLoaded;
    }

    /// <summary>
    /// Ulaşılamama gözlemi her şeyin önüne geçer; bayat kayıt hiçbir zaman
    /// "açık" sayılmaz; yalnız taze kayıtta raporlanan güç durumu gösterilir.
    /// </summary>
    internal static (string Key, string Label) Power(ConsolePowerState state, bool isStale, bool unreachable)
    {
        // A failed direct probe wins even over a fresh record that reports On, because it was
        // observed after the record's LastSeenAt.
        if (unreachable)
        {
            return ("offline", "Çevrimdışı");
        }

        if (isStale)
        {
            return ("stale", "Bayat");
        }

        // Reached only for a fresh, reachable record; any state other than On or Standby shows as
        // unknown.
        return state switch
        {
            ConsolePowerState.On => ("on", "Açık"),
            ConsolePowerState.Standby => ("standby", "Beklemede"),
            _ => ("unknown", "Bilinmiyor")
        };
    }

    /// <summary>
    /// Converts to local time before formatting, so every timestamp in the window is shown in the
    /// machine's time zone.
    /// </summary>
    internal static string Moment(DateTimeOffset value) =>
        value.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.CurrentCulture);

    /// <summary>
    /// Göreli süreyi verir; bir günden eski zamanlarda gün ve saat, gelecekteki
    /// zamanlarda tam zaman damgası döner.
    /// </summary>
    internal static string Ago(DateTimeOffset value)
    {
        // Both sides are local times. A value in the future gives a negative delta and is shown as
        // a full timestamp instead of a relative age.
        var delta = DateTimeOffset.Now - value.ToLocalTime();
        if (delta < TimeSpan.Zero)
        {
            return Moment(value);
        }

        // Whole units are truncated: 59 seconds gives "az önce", 90 minutes gives "1 sa önce", and
        // 30 hours falls through to the day-and-time format.
        return delta switch
        {
            var d when d < TimeSpan.FromMinutes(1) => "az önce",
            var d when d < TimeSpan.FromHours(1) => $"{(int)d.TotalMinutes} dk önce",
            var d when d < TimeSpan.FromDays(1) => $"{(int)d.TotalHours} sa önce",
            _ => value.ToLocalTime().ToString("dd.MM HH:mm", CultureInfo.CurrentCulture)
        };
    }

    /// <summary>
    /// PS4 ve PS5 dışındaki aileler "Bilinmiyor" olarak etiketlenir.
    /// </summary>
    internal static string FamilyLabel(ConsoleFamily family) => family switch
    {
        ConsoleFamily.Ps4 => "PS4",
        ConsoleFamily.Ps5 => "PS5",
        _ => "Bilinmiyor"
    };

    /// <summary>
    /// Sunucunun verdiği izni okur (console.manage/console.command); yalnızca
    /// arayüzdeki araçların görünürlüğünü ve kullanılabilirliğini belirler.
    /// </summary>
    private bool Can(string permission) => Permissions?.Can(permission) ?? false;

    /// <summary>
    /// async void because it is an event handler; the awaited loads catch their own exceptions, so
    /// none of them escape to the dispatcher.
    /// </summary>
    private async void OnWindowLoaded(object? sender, RoutedEventArgs e)
    {
        // Without a token, no auth header is sent at all.
        if (!string.IsNullOrWhiteSpace(StationToken))
        {
            // Remove before Add because DefaultRequestHeaders.Add appends values, and Loaded can
            // fire more than once in WPF, which would otherwise send the token twice.
            _http.DefaultRequestHeaders.Remove("X-Edge-Auth");
            _http.DefaultRequestHeaders.Add("X-Edge-Auth", StationToken);
        }

        ApplyPermissionVisibility();
        // Table names must be loaded before the list, because ToRow resolves table text from
        // _tableNames at row-build time.
        await LoadTableNamesAsync();
        await LoadListAsync();
    }

    /// <summary>
    /// İlgili izin (manage/command) olmadığında yazma araçlarını gösterme.
    /// </summary>
    private void ApplyPermissionVisibility()
    {
        // With no Permissions object, Can returns false, so all write tools start hidden.
        var manage = Can("console.manage");
        var toolVisibility = manage ? Visibility.Visible : Visibility.Collapsed;
        BtnScan.Visibility = toolVisibility;
        BtnProbe.Visibility = toolVisibility;
        ProbeAddress.Visibility = toolVisibility;
        BtnProbeSelected.Visibility = toolVisibility;
        AutomationEditGroup.Visibility = toolVisibility;
        KeyGroup.Visibility = toolVisibility;

        var command = Can("console.command");
        // The wake button and its permission hint are mutually exclusive: exactly one of them is
        // visible.
        BtnWakeTest.Visibility = command ? Visibility.Visible : Visibility.Collapsed;
        WakePermissionHint.Visibility = command ? Visibility.Collapsed : Visibility.Visible;

        if (!manage)
        {
            ToolHint.Text = "Bu oturumda konsol yönetimi yetkisi (console.manage) yok: tarama, adres sorgulama ve kayıt anahtarı işlemleri kapalı.";
        }
    }

    private async Task LoadTableNamesAsync()
    {
        try
        {
            // A null body becomes an empty list. The maps are rebuilt only after the request
            // succeeds, so a failed call keeps the previous names and choices.
            var tables = await _http.GetFromJsonAsync<List<ConsoleTableWire>>("/api/local/tables", Json) ?? [];
            _tableNames.Clear();
            _tableChoices.Clear();
            _tableChoices.Add(new(null, "Masa bağlı değil"));
            // Tables with a blank name are skipped both as names and as combo choices.
            foreach (var table in tables.Where(t => !string.IsNullOrWhiteSpace(t.Name)))
            {
                _tableNames[table.Id] = table.Name;
                _tableChoices.Add(new(table.Id, table.Name));
            }

            // ItemsSource is cleared and set again after the list is rebuilt in place. The combo box
            // holds the same List instance, which does not raise change notifications.
            AutoTableCombo.ItemsSource = null;
            // Re-assigning the same List after clearing ItemsSource to null forces the combo box
            // to re-read the rebuilt list.
            AutoTableCombo.ItemsSource = _tableChoices;
        }
        catch (Exception ex)
        {
            UiLog.Error("ConsolesWindow.LoadTables", ex);
        }
    }

    private async Task LoadListAsync()
    {
        ConsoleListWire? wire;
        try
        {
            // The status is inspected by hand rather than through GetFromJsonAsync, so that a 403
            // can show its own permission message instead of a generic error.
            var response = await _http.GetAsync("/api/local/consoles");
            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                // On a 403, the list, the count and the empty text are all replaced with the
                // permission message.
                ConsoleList.ItemsSource = null;
                CountText.Text = "";
                EmptyText.Text = "Konsol listesini görme yetkisi (console.view) bu oturumda yok.";
                return;
            }

            if (!response.IsSuccessStatusCode)
            {
                ConsoleList.ItemsSource = null;
                EmptyText.Text = await ReadErrorAsync(response);
                return;
            }

            // A successful response with a JSON null body leaves wire null, which is handled below
            // as a disabled module with no consoles.
            wire = await response.Content.ReadFromJsonAsync<ConsoleListWire>(Json);
        }
        catch (Exception ex)
        {
            UiLog.Error("ConsolesWindow.LoadList", ex);
            ConsoleList.ItemsSource = null;
            EmptyText.Text = "Konsol listesi okunamadı — Core çalışıyor mu?";
            return;
        }

        _moduleEnabled = wire?.Enabled == true;
        DisabledBanner.Visibility = _moduleEnabled ? Visibility.Collapsed : Visibility.Visible;

        // Each row is rebuilt from scratch, so table names, power state and unreachable marks are
        // re-evaluated on every reload.
        var rows = (wire?.Consoles ?? [])
            .Select(ToRow)
            .ToList();

        // The Id is captured before ItemsSource is replaced, because the new rows are new objects
        // and the old selection cannot be matched by reference.
        var selectedId = _selected?.Id;
        ConsoleList.ItemsSource = rows;
        // Example: three rows, one with PowerKey "on" and two paired, give "3 konsol · 1 açık · 2
        // anahtarlı". Offline or stale rows are never counted as on.
        CountText.Text = $"{rows.Count} konsol · {rows.Count(r => r.PowerKey == "on")} açık · {rows.Count(r => r.Paired)} anahtarlı";
        EmptyText.Text = rows.Count > 0
            ? ""
            : _moduleEnabled
                ? "Henüz konsol bulunmadı. \"Tara\" ile yayın sorgusu koşun; konsol başka bir alt ağdaysa IP ile doğrudan sorgulayın."
                : "Modül kapalı olduğu için konsol listesi sunulmuyor.";

        // The previous selection is matched by Id among the new rows. RenderDetail then points
        // _selected at the fresh row so that later actions use current data.
        var keep = selectedId is null ? null : rows.FirstOrDefault(r => r.Id == selectedId.Value);
        if (keep is not null)
        {
            ConsoleList.SelectedItem = keep;
            RenderDetail(keep);
        }
        else if (_selected is not null)
        {
            _selected = null;
            ShowPane(EmptyPane);
        }
    }

    private ConsoleRowVm ToRow(ConsoleWire wire)
    {
        // The console counts as unreachable only if the failed probe is newer than the record's
        // last sighting. Example: a probe fails at 10:05 and LastSeenAt is 10:00, so the row shows
        // offline; once LastSeenAt is later than 10:05, the mark no longer applies.
        var unreachable = _unreachableSince.TryGetValue(wire.Id, out var since)
                          && since > wire.LastSeenAt;
        var (key, label) = Power(wire.PowerState, wire.IsStale, unreachable);
        return new ConsoleRowVm
        {
            Id = wire.Id,
            HostId = wire.HostId,
            DisplayName = string.IsNullOrWhiteSpace(wire.HostName) ? wire.HostId : wire.HostName,
            FamilyLabel = FamilyLabel(wire.Family),
            LastAddress = wire.LastAddress,
            HostType = wire.HostType,
            SystemVersion = wire.SystemVersion,
            RunningAppName = wire.RunningAppName,
            RunningAppTitleId = wire.RunningAppTitleId,
            FirstSeenAt = wire.FirstSeenAt,
            LastSeenAt = wire.LastSeenAt,
            IsStale = wire.IsStale,
            Paired = wire.Paired,
            AutomationEnabled = wire.AutomationEnabled,
            WakeOnSessionStart = wire.WakeOnSessionStart,
            TableId = wire.TableId,
            TableText = TableText(wire.TableId),
            PowerKey = key,
            PowerLabel = label,
            PowerTooltip = PowerTooltip(key)
        };
    }

    private string TableText(long? tableId)
    {
        // Example: TableId 7 with no name in _tableNames gives "#7"; a null TableId gives
        // "Eşleşmemiş".
        return tableId is { } id ? _tableNames.GetValueOrDefault(id, "#" + id.ToString(CultureInfo.CurrentCulture)) : "Eşleşmemiş";
    }

    /// <summary>
    /// Her güç durumu için açıklayıcı ipucu metni.
    /// </summary>
    private static string PowerTooltip(string key) => key switch
    {
        "on" => "Konsol açık ve sorguya yanıt veriyor.",
        "standby" => "Konsol bekleme (rest) modunda; ağ arayüzü hâlâ yanıt veriyor.",
        "stale" => "Kayıt tazelik penceresinin dışında. Son bilinen durum GEÇERSİZ sayılır, konsolun şu anki hâli bilinmiyor.",
        "offline" => "Adres doğrudan sorgulandı ve yanıt gelmedi.",
        _ => "Konsoldan tanınabilir bir durum yanıtı alınmadı."
    };

    /// <summary>
    /// Reloads table names first so that renamed or new tables show up in the rebuilt rows.
    /// </summary>
    private async void OnRefresh(object? sender, RoutedEventArgs e)
    {
        await LoadTableNamesAsync();
        await LoadListAsync();
    }

    private async void OnScan(object? sender, RoutedEventArgs e)
    {
        // The button is disabled only while the scan itself runs; another busy operation makes
        // this return silently.
        if (_busy)
        {
            return;
        }

        _busy = true;
        BtnScan.IsEnabled = false;
        ToolHint.Text = "Tarama sürüyor...";
        try
        {
            var response = await _http.PostAsync("/api/local/consoles/scan", null);
            if (!response.IsSuccessStatusCode)
            {
                ToolHint.Text = await ReadErrorAsync(response);
                return;
            }

            // DescribeRound turns the scan counters into the hint text, and the list reload then
            // shows any newly added consoles.
            ToolHint.Text = DescribeRound(await response.Content.ReadFromJsonAsync<ConsoleRoundWire>(Json), "Tarama");
            await LoadListAsync();
        }
        catch (Exception ex)
        {
            UiLog.Error("ConsolesWindow.Scan", ex);
            ToolHint.Text = "Tarama başlatılamadı — Core çalışıyor mu?";
        }
        finally
        {
            // The finally block clears the flag and re-enables the button on every path, including
            // early returns and exceptions.
            _busy = false;
            BtnScan.IsEnabled = true;
        }
    }

    private async void OnProbeKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Probes from the text box pass no console Id, so they never change the unreachable
            // marks.
            await ProbeAsync(ProbeAddress.Text?.Trim() ?? "", ToolHint);
        }
    }

    private async void OnProbe(object? sender, RoutedEventArgs e)
    {
        await ProbeAsync(ProbeAddress.Text?.Trim() ?? "", ToolHint);
    }

    private async void OnProbeSelected(object? sender, RoutedEventArgs e)
    {
        if (_selected is not null)
        {
            // Passing the selected Id lets the probe result set or clear that console's
            // unreachable mark, and the output goes to the connection section instead of the tool
            // hint.
            await ProbeAsync(_selected.LastAddress, ConnProbeResult, _selected.Id);
        }
    }

    /// <summary>
    /// Verilen IP adresini Core üzerinden doğrudan sorgular. Bir konsol için
    /// sorgulandığında yanıtsızlık zamanı kaydedilir ya da yanıt gelince silinir.
    /// </summary>
    private async Task ProbeAsync(string? address, System.Windows.Controls.TextBlock output, long? consoleId = null)
    {
        // The busy check comes before validation, so input is not even checked while another
        // operation runs.
        if (_busy)
        {
            return;
        }

        // TryParse returns false for null, so an empty box gets the same message as malformed
        // text. IPv6 literals also pass.
        if (!System.Net.IPAddress.TryParse(address, out _))
        {
            output.Text = "Geçerli bir IP adresi girin (ör. 192.168.1.40).";
            return;
        }

        _busy = true;
        BtnProbe.IsEnabled = false;
        // Both probe buttons are disabled, because both routes call this method.
        BtnProbeSelected.IsEnabled = false;
        output.Text = address + " sorgulanıyor...";
        try
        {
            // The address is sent as a JSON body of the form {"address": ...}.
            var response = await _http.PostAsJsonAsync("/api/local/consoles/probe", new { address }, Json);
            if (!response.IsSuccessStatusCode)
            {
                output.Text = await ReadErrorAsync(response);
                return;
            }

            var probe = await response.Content.ReadFromJsonAsync<ConsoleRoundWire>(Json);
            // Only an explicit zero reply count marks the console. A null body falls to the else
            // branch, which clears the mark and reports the bare "completed" text.
            if (probe is not null && probe.RepliesReceived == 0)
            {
                if (consoleId is { } unreachableId)
                {
                    // Stored as a local time; DateTimeOffset comparison in ToRow works on the
                    // absolute instant, so this compares correctly with the server's LastSeenAt.
                    _unreachableSince[unreachableId] = DateTimeOffset.Now;
                }

                output.Text = address + ": yanıt yok — çevrimdışı ya da erişilemiyor.";
            }
            else
            {
                if (consoleId is { } reachableId)
                {
                    _unreachableSince.Remove(reachableId);
                }

                output.Text = DescribeRound(probe, "Sorgu");
            }

            // Reloaded while still busy, so ToRow picks up the changed mark at once and the row
            // switches to or from offline.
            await LoadListAsync();
        }
        catch (Exception ex)
        {
            UiLog.Error("ConsolesWindow.Probe", ex);
            output.Text = "Sorgu yapılamadı — Core çalışıyor mu?";
        }
        finally
        {
            _busy = false;
            BtnProbe.IsEnabled = true;
            BtnProbeSelected.IsEnabled = true;
        }
    }

    /// <summary>
    /// Example: 3 replies, 2 devices, 1 new, with two failures, gives the counters sentence
    /// followed by " Hata: " and both failures joined by " | ".
    /// </summary>
    private static string DescribeRound(ConsoleRoundWire? round, string prefix)
    {
        if (round is null)
        {
            return prefix + " tamamlandı.";
        }

        var text = $"{prefix} tamamlandı: {round.RepliesReceived} yanıt, {round.DevicesSeen} cihaz, {round.DevicesAdded} yeni.";
        if (round.Failures.Count > 0)
        {
            text += " Hata: " + string.Join(" | ", round.Failures);
        }

        return text;
    }

    private async void OnConsoleSelected(object? sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection, which also happens when ItemsSource is replaced, arrives here
        // with no row and changes nothing.
        if (ConsoleList.SelectedItem is not ConsoleRowVm row)
        {
            return;
        }

        _selected = row;
        // The key box is cleared on every selection change, so a typed key cannot be sent to a
        // different console.
        RegistKeyBox.Password = string.Empty;
        KeyResult.Text = "";
        DetailErr.Text = "";
        ShowPane(DetailPane);
        RenderDetail(row);
        // History is loaded after the pane is shown; LoadCommandHistoryAsync drops the response if
        // the selection changed during the request.
        await LoadCommandHistoryAsync(row.Id);
    }

    private void RenderDetail(ConsoleRowVm row)
    {
        // Set here as well as in OnConsoleSelected, because LoadListAsync calls this method with a
        // fresh row object after each reload.
        _selected = row;

        // Üst şerit
        DetailName.Text = row.DisplayName;
        DetailSub.Text = row.FamilyLabel + " · " + row.LastAddress;

        // Genel
        GenName.Text = row.DisplayName;
        GenFamily.Text = row.FamilyLabel;
        GenHostType.Text = Dash(row.HostType);
        GenSystem.Text = Dash(row.SystemVersion);
        // Example: name "Game" with title Id "X1" gives "Game (X1)"; a blank name gives "—" even
        // if a title Id exists.
        GenRunning.Text = string.IsNullOrWhiteSpace(row.RunningAppName)
            ? "—"
            : string.IsNullOrWhiteSpace(row.RunningAppTitleId)
                ? row.RunningAppName
                : row.RunningAppName + " (" + row.RunningAppTitleId + ")";
        GenFirstSeen.Text = Moment(row.FirstSeenAt);
        GenLastSeen.Text = Moment(row.LastSeenAt) + " · " + Ago(row.LastSeenAt);

        // Bağlantı ve güç
        ConnAddress.Text = row.LastAddress;
        ConnHostId.Text = row.HostId;
        ConnPower.Text = row.PowerLabel;
        ConnPower.ToolTip = row.PowerTooltip;
        ConnFreshness.Text = row.IsStale
            ? "Bayat — kayıt tazelik penceresinin dışında"
            : "Güncel — tazelik penceresi içinde";
        // ConnPower also gets the whole row as its data context, so any bindings in the markup can
        // read the row's other fields.
        ConnPower.DataContext = row;

        // Otomasyon ve kimlik (salt okunur özet)
        AutoState.Text = row.AutomationEnabled ? "Açık" : "Kapalı";
        AutoTable.Text = row.TableText;
        AutoWakeState.Text = row.WakeOnSessionStart ? "Açık" : "Kapalı";
        AutoCredential.Text = row.Paired ? "Tanımlı" : "Tanımsız";
        AutoEnabledCheck.IsChecked = row.AutomationEnabled;
        WakeOnStartCheck.IsChecked = row.WakeOnSessionStart;
        // Selects the choice with the same Id. A null TableId matches the index 0 entry, and an Id
        // missing from the choices (for example a blank-named table) also falls back to it.
        AutoTableCombo.SelectedItem = _tableChoices.FirstOrDefault(choice => choice.Id == row.TableId) ?? _tableChoices[0];
        // Called last, because it reads the automation checkbox value that was just set above.
        UpdateWakeOnStartAvailability();
    }

    private void OnAutomationChanged(object? sender, RoutedEventArgs e)
    {
        UpdateWakeOnStartAvailability();
    }

    private void UpdateWakeOnStartAvailability()
    {
        // Wake-on-start can be edited only when the session may manage consoles and automation is
        // ticked. Its checked value is kept and still sent on save.
        WakeOnStartCheck.IsEnabled = Can("console.manage") && AutoEnabledCheck.IsChecked == true;
    }

    private async void OnSaveAutomation(object? sender, RoutedEventArgs e)
    {
        // Repeats the permission check even though the edit group is hidden without manage rights.
        if (_busy || _selected is null || !Can("console.manage"))
        {
            return;
        }

        // A non-choice item or the "not bound" entry both give a null tableId.
        var tableId = (AutoTableCombo.SelectedItem as ConsoleTableChoice)?.Id;
        var enabled = AutoEnabledCheck.IsChecked == true;
        // Turning automation on without a table is refused here before any request. Turning it off
        // with no table is allowed.
        if (enabled && tableId is null)
        {
            AutoSaveResult.Text = "Otomasyonu açmak için önce bir masa seçin.";
            return;
        }

        _busy = true;
        BtnSaveAutomation.IsEnabled = false;
        AutoSaveResult.Text = "Kaydediliyor...";
        try
        {
            // A single PUT sends the table binding and both automation flags together.
            var response = await _http.PutAsJsonAsync(
                $"/api/local/consoles/{_selected.Id}/automation",
                new { tableId, enabled, wakeOnSessionStart = WakeOnStartCheck.IsChecked == true },
                Json);
            if (!response.IsSuccessStatusCode)
            {
                AutoSaveResult.Text = await ReadErrorAsync(response);
                return;
            }

            AutoSaveResult.Text = "Masa eşleştirmesi ve otomasyon ayarları kaydedildi.";
            // The list is reloaded so the row, and through RenderDetail the read-only summary,
            // show the saved values.
            await LoadListAsync();
        }
        catch (Exception ex)
        {
            UiLog.Error("ConsolesWindow.SaveAutomation", ex);
            AutoSaveResult.Text = "Otomasyon ayarları kaydedilemedi — Core çalışıyor mu?";
        }
        finally
        {
            _busy = false;
            BtnSaveAutomation.IsEnabled = true;
        }
    }

    private async void OnWake(object? sender, RoutedEventArgs e)
    {
        if (_busy || _selected is null || !Can("console.command"))
        {
            return;
        }

        _busy = true;
        BtnWakeTest.IsEnabled = false;
        WakeResult.Text = "Uyandırma komutu sıraya alınıyor...";
        try
        {
            // The Id is captured before awaiting, so the history reload targets the console that
            // was woken even if the selection changes meanwhile.
            var consoleId = _selected.Id;
            var response = await _http.PostAsync($"/api/local/consoles/{consoleId}/wake", null);
            if (!response.IsSuccessStatusCode)
            {
                WakeResult.Text = await ReadErrorAsync(response);
                return;
            }

            // A success status alone does not mean a command was queued. When "created" is missing,
            // not a boolean, or false, the message says a wake was already queued within the last
            // 10 seconds. A non-boolean value makes GetBoolean throw, which lands in the catch.
            var root = await response.Content.ReadFromJsonAsync<JsonElement>(Json);
            var queued = root.ValueKind == JsonValueKind.Object &&
                         root.TryGetProperty("created", out var queuedValue) &&
                         queuedValue.GetBoolean();
            WakeResult.Text = queued
                ? "Uyandırma komutu sıraya alındı. Sonucu komut geçmişinden yenileyebilirsiniz."
                : "Bu konsol için son 10 saniyede zaten bir uyandırma komutu sıraya alındı.";
            // History is refreshed in both the queued and the not-queued case, so the existing or
            // new command shows up.
            await LoadCommandHistoryAsync(consoleId);
        }
        catch (Exception ex)
        {
            UiLog.Error("ConsolesWindow.Wake", ex);
            WakeResult.Text = "Uyandırma komutu gönderilemedi — Core çalışıyor mu?";
        }
        finally
        {
            _busy = false;
            BtnWakeTest.IsEnabled = true;
        }
    }

    private async void OnRefreshCommands(object? sender, RoutedEventArgs e)
    {
        if (_selected is not null)
        {
            await LoadCommandHistoryAsync(_selected.Id);
        }
    }

    private async Task LoadCommandHistoryAsync(long consoleId)
    {
        // The old list is cleared first, so another console's history is never shown while the
        // request is pending.
        CommandHistoryList.ItemsSource = null;
        CommandHistoryEmpty.Text = "Komut geçmişi yükleniyor...";
        try
        {
            var response = await _http.GetAsync($"/api/local/consoles/{consoleId}/commands");
            // Guards against a slow response arriving after the user picked another console;
            // without this check, the wrong history would replace the current one.
            if (_selected?.Id != consoleId)
            {
                return;
            }
            if (!response.IsSuccessStatusCode)
            {
                CommandHistoryEmpty.Text = await ReadErrorAsync(response);
                return;
            }

            // A null body is treated as an empty history.
            var commands = (await response.Content.ReadFromJsonAsync<List<ConsoleCommandWire>>(Json) ?? [])
                .Select(ToCommandRow)
                .ToList();
            CommandHistoryList.ItemsSource = commands;
            CommandHistoryEmpty.Text = commands.Count == 0 ? "Bu konsol için henüz komut kaydı yok." : string.Empty;
        }
        catch (Exception ex)
        {
            UiLog.Error("ConsolesWindow.LoadCommands", ex);
            CommandHistoryEmpty.Text = "Komut geçmişi okunamadı — Core çalışıyor mu?";
        }
    }

    private static ConsoleCommandRowVm ToCommandRow(ConsoleCommandWire command)
    {
        // Sources other than Automation and Panel are labelled as manual.
        var source = command.Source switch
        {
            ConsoleCommandSource.Automation => "Otomatik",
            ConsoleCommandSource.Panel => "Panelden",
            _ => "Elle"
        };
        var actor = string.IsNullOrWhiteSpace(command.CreatedBy) ? string.Empty : " · " + command.CreatedBy;
        var session = command.SessionId is { } sessionId ? $" · Oturum #{sessionId}" : string.Empty;
        // The detail text prefers the result message, then the result code; with neither, it shows
        // the attempt counter, for example "Deneme 2/5".
        var detail = !string.IsNullOrWhiteSpace(command.ResultMessage)
            ? command.ResultMessage
            : !string.IsNullOrWhiteSpace(command.ResultCode)
                ? command.ResultCode
                : $"Deneme {command.Attempts}/{command.MaxAttempts}";
        return new ConsoleCommandRowVm
        {
            Title = "Uyandır · " + source + actor + session,
            StateLabel = CommandStateLabel(command.State),
            Detail = detail!,
            CreatedText = Moment(command.CreatedAt) + " · " + Ago(command.CreatedAt)
        };
    }

    /// <summary>
    /// States not listed fall back to the enum name, so a new state still shows something.
    /// </summary>
    internal static string CommandStateLabel(ConsoleCommandState state) => state switch
    {
        ConsoleCommandState.Queued => "Bekliyor",
        ConsoleCommandState.Sending => "Gönderiliyor",
        ConsoleCommandState.Succeeded => "Başarılı",
        ConsoleCommandState.Failed => "Başarısız",
        ConsoleCommandState.Cancelled => "İptal edildi",
        ConsoleCommandState.Expired => "Süresi doldu",
        ConsoleCommandState.OfflineInStandby => "Cihaz çevrimdışı",
        ConsoleCommandState.ResultUnknown => "Sonuç belirsiz",
        ConsoleCommandState.Verifying => "Açılış doğrulanıyor",
        ConsoleCommandState.VerificationFailed => "Açılış doğrulanamadı",
        _ => state.ToString()
    };

    private async void OnImportKey(object? sender, RoutedEventArgs e)
    {
        if (_busy || _selected is null)
        {
            return;
        }

        // Read from a password box; the value is never written to any label and is cleared after a
        // successful import.
        var key = RegistKeyBox.Password;
        if (string.IsNullOrWhiteSpace(key))
        {
            KeyResult.Text = "Kayıt anahtarı boş.";
            return;
        }

        _busy = true;
        BtnImportKey.IsEnabled = false;
        KeyResult.Text = "";
        try
        {
            var response = await _http.PutAsJsonAsync(
                $"/api/local/consoles/{_selected.Id}/wake-credential",
                new { key },
                Json);
            if (!response.IsSuccessStatusCode)
            {
                // Known error codes get fixed messages; an unknown code is shown as it is, and an
                // unreadable body shows the status number.
                KeyResult.Text = CredentialError(await ReadCodeAsync(response), response);
                return;
            }

            RegistKeyBox.Password = string.Empty;
            KeyResult.Text = "Kayıt anahtarı içe aktarıldı. Anahtar şifreli saklanır ve hiçbir ekranda gösterilmez.";
            await LoadListAsync();
        }
        catch (Exception ex)
        {
            UiLog.Error("ConsolesWindow.ImportKey", ex);
            KeyResult.Text = "Kayıt anahtarı gönderilemedi — Core çalışıyor mu?";
        }
        finally
        {
            _busy = false;
            BtnImportKey.IsEnabled = true;
        }
    }

    private async void OnClearKey(object? sender, RoutedEventArgs e)
    {
        if (_busy || _selected is null)
        {
            return;
        }

        // Deleting needs explicit confirmation; any answer other than Yes, including closing the
        // dialog, cancels.
        var confirm = System.Windows.MessageBox.Show(
            $"{_selected.DisplayName} konsolunun kayıt anahtarı silinsin mi?\n\nAnahtar geri alınamaz; yeniden içe aktarılması gerekir.",
            "Kayıt anahtarını sil", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
        if (confirm != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        _busy = true;
        BtnClearKey.IsEnabled = false;
        try
        {
            var response = await _http.DeleteAsync($"/api/local/consoles/{_selected.Id}/wake-credential");
            if (!response.IsSuccessStatusCode)
            {
                KeyResult.Text = CredentialError(await ReadCodeAsync(response), response);
                return;
            }

            // The key box is cleared after a delete too, so a previously typed key is not left in
            // the field.
            RegistKeyBox.Password = string.Empty;
            KeyResult.Text = "Kayıt anahtarı silindi.";
            await LoadListAsync();
        }
        catch (Exception ex)
        {
            UiLog.Error("ConsolesWindow.ClearKey", ex);
            KeyResult.Text = "Kayıt anahtarı silinemedi — Core çalışıyor mu?";
        }
        finally
        {
            _busy = false;
            BtnClearKey.IsEnabled = true;
        }
    }

    /// <summary>
    /// Example: a 400 response with no readable "error" field gives "İşlem başarısız (400)."
    /// </summary>
    private static string CredentialError(string? code, HttpResponseMessage response) => code switch
    {
        "console_not_found" => "Konsol kaydı bulunamadı — listeyi yenileyip tekrar deneyin.",
        "invalid_format" => "Kayıt anahtarı biçimi geçersiz: 16 onaltılık karakter olmalı.",
        null => $"İşlem başarısız ({(int)response.StatusCode}).",
        _ => code
    };

    /// <summary>
    /// Yanıt gövdesindeki "error" kodunu okur; gövde okunamazsa null döner.
    /// </summary>
    private static async Task<string?> ReadCodeAsync(HttpResponseMessage response)
    {
        try
        {
            // Reads the error body as generic JSON, so no error model is needed.
            var root = await response.Content.ReadFromJsonAsync<JsonElement>(Json);
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out var error))
            {
                // A JSON null gives null, and a non-string value throws inside the try; either way
                // the caller falls back to the status code.
                return error.GetString();
            }
        }
        catch (Exception ex)
        {
            UiLog.Error("ConsolesWindow.ReadCode", ex);
        }

        return null;
    }

    /// <summary>
    /// Example: a 500 response with body {"error":"busy"} shows "busy"; with an empty body it shows
    /// "İşlem başarısız (500)."
    /// </summary>
    private static async Task<string> ReadErrorAsync(HttpResponseMessage response) =>
        await ReadCodeAsync(response) ?? $"İşlem başarısız ({(int)response.StatusCode}).";

    /// <summary>
    /// Null, empty or whitespace values are all shown as an em dash.
    /// </summary>
    private static string Dash(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : value;

    /// <summary>
    /// Sağdaki panelde EmptyPane ve DetailPane'den yalnızca biri görünür.
    /// </summary>
    private void ShowPane(UIElement pane)
    {
        // Any element other than the two known panes hides both.
        EmptyPane.Visibility = pane == EmptyPane ? Visibility.Visible : Visibility.Collapsed;
        DetailPane.Visibility = pane == DetailPane ? Visibility.Visible : Visibility.Collapsed;
    }
}
