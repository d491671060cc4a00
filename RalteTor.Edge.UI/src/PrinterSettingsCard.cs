/*
 * A WPF card that shows and edits the printer setting of one role through a local HTTP service.
 * LoadAsync reads the config with GET, then fetches the Windows queue list, and Render pushes both
 * into the radio buttons, the queue list and the status line. Test and Save build a request from
 * the current form state and POST or PUT it, each wrapped in RunAsync, so only one request runs at
 * a time and the controls stay locked until it ends. The fields _current, _queues, _canManage and
 * _busy carry state between these steps. Http and Role must be set before LoadAsync, because every
 * URL uses both.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using RalteTor.Edge.Shared;
using Control = System.Windows.Controls.Control;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using UserControl = System.Windows.Controls.UserControl;
using RoutedEventArgs = System.Windows.RoutedEventArgs;
using SizeChangedEventArgs = System.Windows.SizeChangedEventArgs;

namespace RalteTor.Edge.UI;

/// <summary>
/// Ayarlar ekranındaki fiş yazıcısı kartı. Yazıcı adı/porta asla yazılmaz: Windows kuyruğu listeden seçilir, ağ yazıcısında ayrı IP/port kutuları vardır.
/// Kart kendi okur/yazar (GET/PUT /api/local/printer); SettingsWindow yalnız LoadAsync çağırır ve canManage salt okunurken kart donar ve "yönetim yetkisi yok" notu gösterir.
/// </summary>
public partial class PrinterSettingsCard : UserControl
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching, so the service's
    /// JSON binds to the PascalCase records without attributes.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Turkish culture is used for upper- and lower-casing, where 'i' becomes 'İ', and for
    /// formatting the test time.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Bu genişliğin altında başlık ve Test/Kaydet yan yana sığmaz; buton satırı açıklamanın altına geçer.</summary>
    private const double StackedHeaderWidth = 560;

    /// <summary>
    /// This is the last config the service returned, and it is null until a load succeeds.
    /// NothingSaved, RenderStatus, SourceText and the Find fallback name all read it.
    /// </summary>
    private PrinterConfigView? _current;
    /// <summary>
    /// Kept in sync by ShowQueues. RenderStatus looks up the saved queue here, and OnSave
    /// re-renders with it instead of fetching again.
    /// </summary>
    private IReadOnlyList<PrinterQueueView> _queues = Array.Empty<PrinterQueueView>();
    /// <summary>
    /// Set only when a test print is classified as Printed. From then on, SourceText shows the test
    /// time before any other source text.
    /// </summary>
    private DateTime? _lastTestPrintedAt;
    private bool _canManage;
    /// <summary>
    /// Set for the duration of a RunAsync action. ApplyEnabled reads it to lock the controls.
    /// </summary>
    private bool _busy;
    private string _role = "receipt";

    public PrinterSettingsCard()
    {
        InitializeComponent();
        // File mode is the default, so before any Render the file panel's "no printer" explanation
        // is the one selected.
        ModeFile.IsChecked = true;
        ApplyRoleTexts();
    }

    /// <summary>Kartın bağlı olduğu rol: "receipt" (fiş) ya da "kitchen"/"bar" istasyon fişi. Tanınmayan değer fiş rolüne döner.</summary>
    public string Role
    {
        get => _role;
        // Changing the role rewrites the texts but does not reload. The next GET or PUT picks up
        // the new role through PrinterUrl.
        set { _role = PrinterRoles.Normalize(value) ?? "receipt"; ApplyRoleTexts(); }
    }

    /// <summary>Yerel servisi çağıran HTTP istemcisi; SettingsWindow kartı oluştururken verir.</summary>
    public HttpClient? Http { get; set; }

    /// <summary>Kaydedilen ayar (bu kasa için).</summary>
    public event Action<PrinterConfigView>? Saved;

    /// <summary>
    /// GET and PUT share this role-scoped URL. The test POST builds its own URL with the same role.
    /// </summary>
    private string PrinterUrl => $"/api/local/printer?role={_role}";

    /// <summary>
    /// Every role other than "receipt" is treated as a station printer.
    /// </summary>
    private bool IsStation => _role != "receipt";

    /// <summary>GET /printer ile ayarı ve Windows kuyruklarını çekip çizer. <paramref name="canManage"/> yanlışsa kart donar, not gösterir.</summary>
    public async Task LoadAsync(bool canManage)
    {
        // The permission is applied before the Http check, so a card without a client still shows
        // the correct locked or unlocked state.
        _canManage = canManage;
        ApplyEnabled();
        if (Http is null) return;
        try
        {
            // A JSON null body yields null here. Render tolerates that through its ?. accesses and
            // shows the "no printer" status.
            _current = await Http.GetFromJsonAsync<PrinterConfigView>(PrinterUrl, Json);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // On a read failure the method returns before Render. The controls keep whatever they
            // showed before but are locked, so a save cannot overwrite the stored settings with them.
            _canManage = false;
            ApplyEnabled();
            ShowStatus("Yazıcı ayarı okunamadı", "", "StExpired");
            ShowResult("Kasa servisine ulaşılamadı. Birkaç saniye sonra tekrar deneyin.", "StExpired");
            return;
        }

        // Queues are fetched only after the config read succeeds. FetchQueuesAsync handles its own
        // failures and returns an empty list, so a queue error still lets the config render.
        var queues = await FetchQueuesAsync();
        Render(_current, queues, canManage);
    }

    /// <summary>Yerel GET /printer + /printer/queues sonucunu çiz.</summary>
    public void Render(PrinterConfigView config, IReadOnlyList<PrinterQueueView> queues, bool canManage)
    {
        // State is stored first because ShowQueues and RenderStatus read _current and _queues
        // rather than their parameters.
        _current = config;
        _queues = queues;
        _canManage = canManage;

        // Ağ kutuları yalnız yanıt istemci state'ini geçersiz kılarsa gerçek değerle doldur; null gelirse mevcut değer.
        HostBox.Text = config?.Host ?? HostBox.Text;
        // With no config, the port box shows the default network port.
        PortBox.Text = (config?.Port ?? PrinterPaper.DefaultNetworkPort).ToString(CultureInfo.InvariantCulture);
        (config?.Width == PrinterPaper.Wide ? Width80 : Width58).IsChecked = true;
        (config?.Format switch { "escpos" => FormatEscPos, "text" => FormatText, _ => FormatAuto }).IsChecked = true;
        (config?.Mode switch { "windows" => ModeWindows, "network" => ModeNetwork, _ => ModeFile }).IsChecked = true;

        // This runs after the mode and width radios are set, because when nothing is saved
        // ShowQueues may override them with a suggested Windows queue and a guessed width. In the
        // reverse order, the config's defaults would erase that suggestion.
        ShowQueues(queues, config?.Queue);

        // The status runs after ShowQueues so the lookup uses the freshly stored queue list.
        RenderStatus();

        // The panels are shown last so they match a mode that ShowQueues may have just changed to
        // Windows.
        ApplyMode();
        ApplyEnabled();
    }

    /// <summary>Kasada henüz yazıcı seçilmemiş mi: DB'de ad yok, yerel ayar yok, dosya/eski port fişi.</summary>
    private bool NothingSaved => !IsStation && _current is null or { Source: not "db", Configured: false };

    private void ApplyRoleTexts()
    {
        if (TitleText is null) return; // XAML henüz bağlanmamış

        var station = PrinterRoles.StationLabel(_role);
        // The station label is upper-cased with Turkish rules, so a dotted 'i' becomes 'İ' in the
        // title.
        TitleText.Text = IsStation ? station.ToUpper(Tr) + " YAZICISI" : "FİŞ YAZICISI";
        SubtitleText.Text = IsStation
            ? station + " sipariş fişi bu yazıcıya gider — yalnız bu kasada geçerlidir"
            : "Termal fiş yazıcısı, kağıt genişliği ve yazdırma biçimi — yalnız bu kasada geçerlidir";
        NoteLine.Text = IsStation
            ? "“Yazıcı yok” seçilirse " + station.ToLower(Tr) + " sipariş fişi kağıda basılmaz; siparişler yalnızca Mutfak ekranında izlenir."
            : "“Yazıcı yok” seçilirse fişler kağıda basılmaz; metinleri bu bilgisayara yedeklenir ve fiş istendiğinde kasiyer uyarılır.";
        FileTitle.Text = IsStation ? $"{station} için yazıcı tanımlı değil." : "Fiş yazıcısı seçili değil.";
        FileDetail.Text = IsStation
            ? $" {station} siparişleri kağıda basılmaz; siparişler Mutfak/Bar ekranından izlenir. Yazıcı bağlandığında bu karttan “Windows yazıcısı” veya “Ağ yazıcısı” seçilir."
            : " Fişler kağıda basılmaz; metinleri bilgisayara yedeklenir. Fiş istendiğinde kasiyer uyarılır.";
        AutomationProperties.SetName(this, IsStation ? station + " yazıcısı" : "Fiş yazıcısı");
        RenderStatus(); // satırdaki rol sözcüğü de değişir
    }

    /// <summary>
    /// The dot, the state word and the summary are chosen from _current and _queues. An
    /// unconfigured config shows "Yazıcı yok" in warn color. Windows mode is checked against the
    /// queue list, and every other configured mode shows "Ayarlı".
    /// </summary>
    private void RenderStatus()
    {
        if (StatusState is null) return; // XAML henüz bağlanmamış

        var config = _current;
        string state;
        string brush;
        if (config is null || !config.Configured)
        {
            state = "Yazıcı yok";
            brush = "StWarn";
        }
        else if (config.Mode == "windows")
        {
            // Kuyruk durumuna göre hazırlık dürüstçe söylenir: kasiyer kapatılmış/durdurulmuş yazıcıya bastığını sanıp fişi beklemesin.
            var queue = _queues.FirstOrDefault(q => string.Equals(q.Name, config.Queue, StringComparison.OrdinalIgnoreCase));
            // Queue names are matched case-insensitively. If the saved queue is present but not
            // Ready, the queue's own status text is shown in warn color instead of "Hazır".
            if (queue is not null)
            {
                if (!queue.Ready)
                {
                    state = queue.StatusText;
                    brush = "StWarn";
                }
                else
                {
                    state = "Hazır";
                    brush = "StBusy";
                }
            }
            else
            {
                // An empty list may only mean the queues could not be read, so the state stays
                // "Ayarlı". With a non-empty list, a missing name shows "Bulunamadı". For example,
                // saving "POS-80" and finding only two other queues gives "Bulunamadı" in warn
                // color.
                state = _queues.Count == 0 ? "Ayarlı" : "Bulunamadı";
                brush = _queues.Count == 0 ? "StBusy" : "StWarn";
            }
        }
        else
        {
            state = "Ayarlı";
            brush = "StBusy";
        }

        // With no config at all, EmptyConfig gives Summary a placeholder, so Summary is never
        // handed null.
        ShowStatus(state, " — " + PrinterStatusText.Summary(config ?? EmptyConfig()), brush);
        SourceLine.Text = SourceText(config);
    }

    /// <summary>
    /// This placeholder is an unconfigured file-mode config with narrow paper and the default
    /// network port for the current role.
    /// </summary>
    private PrinterConfigView EmptyConfig() => new("file", null, PrinterPaper.DefaultNetworkPort,
        null, PrinterPaper.Narrow, false, "unset", "auto", _role);

    /// <summary>
    /// Texts are checked in priority order: a successful test time first, then a config sourced
    /// from appsettings, then an unconfigured station role, and finally the general storage note.
    /// </summary>
    private string SourceText(PrinterConfigView? config)
    {
        if (_lastTestPrintedAt is { } tested)
            return $"Son deneme baskısı başarılı (bugün {tested.ToString("HH:mm", Tr)}). Ayar bu kasaya özeldir; Kaydet sonrası ilk fişte geçerlidir.";
        if (config?.Source == "appsettings")
            return "Bu kasadan henüz yazıcı kaydedilmedi; kurulum dosyasındaki ayar kullanılıyor.";
        if (IsStation && config?.Configured != true)
            return _role == "bar"
                ? "Rol “Yok” olduğunda bara fiş gönderilmez; mutfak ve kasa fişleri etkilenmez."
                : "Rol “Yok” olduğunda mutfağa fiş gönderilmez; bar ve kasa fişleri etkilenmez.";
        return "Ayar bu bilgisayarda saklanır; buluta gönderilmez. Kaydettikten sonraki ilk fiş bu yazıcıya basılır.";
    }

    private void ShowStatus(string state, string summary, string brushKey)
    {
        StatusState.Text = state;
        StatusSummary.Text = summary;
        // Resource references make the text and the dot follow the brush key, including later
        // resource changes, instead of copying a fixed brush.
        StatusState.SetResourceReference(Run.ForegroundProperty, brushKey);
        StatusDot.SetResourceReference(Shape.FillProperty, brushKey);
    }

    /// <summary>Açıklama + Test/Kaydet tek satırda sığmıyorsa (dar panel, uzun başlık) dar genişlikte buton satırı açıklamanın altına geçer.</summary>
    private void OnHeaderSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // For example, a header 500 wide is below 560, so the buttons move to row 1, span all
        // three columns and align right. At 600 they stay in column 2 of row 0.
        var stacked = e.NewSize.Width < StackedHeaderWidth;
        Grid.SetRow(ActionsPanel, stacked ? 1 : 0);
        Grid.SetColumn(ActionsPanel, stacked ? 0 : 2);
        Grid.SetColumnSpan(ActionsPanel, stacked ? 3 : 1);
        ActionsPanel.HorizontalAlignment = stacked ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        ActionsPanel.Margin = stacked ? new Thickness(0, 10, 0, 0) : new Thickness(12, 0, 0, 0);
    }

    /// <summary>
    /// On success the list is returned and QueueEmpty is left untouched. On an HTTP error or a
    /// network or JSON failure, a reason is written to QueueEmpty, it is made visible, and an empty
    /// list is returned, so callers never see an exception from here.
    /// </summary>
    private async Task<IReadOnlyList<PrinterQueueView>> FetchQueuesAsync()
    {
        if (Http is null) return Array.Empty<PrinterQueueView>();
        try
        {
            using var resp = await Http.GetAsync("/api/local/printer/queues");
            if (resp.IsSuccessStatusCode)
                return await resp.Content.ReadFromJsonAsync<List<PrinterQueueView>>(Json) ?? new List<PrinterQueueView>();
            var problem = await ErrorTextAsync(resp);
            // The service's error text is used when the body holds one. Otherwise a generic
            // message is shown.
            QueueEmpty.Text = problem ?? "Windows yazıcıları okunamadı.";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            QueueEmpty.Text = "Kasa servisine ulaşılamadı; yazıcı listesi alınamadı.";
        }

        // This is reached only on failure. ShowQueues keeps this visible text rather than
        // replacing it with its own "none seen" message.
        QueueEmpty.Visibility = Visibility.Visible;
        return Array.Empty<PrinterQueueView>();
    }

    /// <summary>Kuyruk listesini çiz; kaydedilmiş ad (<paramref name="selectedName"/>) varsa işaretler. Hiçbir ad seçili değilken ve kasada henüz ayar yokken (<see cref="NothingSaved"/>) en uygun fiş yazıcısı kuyruğunu önceden seçer, Windows yöntemini ve tahmin edilen kağıt genişliğini işaretler; bu yalnızca öneridir, Kaydet'e basılana dek kaydedilmez. Önceden seçilen satırı döndürür.</summary>
    private PrinterQueueRow? ShowQueues(IReadOnlyList<PrinterQueueView> queues, string? selectedName)
    {
        // _queues is also stored here because OnFindPrinters reaches this method without going
        // through Render.
        _queues = queues;
        var rows = queues.Select(q => new PrinterQueueRow(q)).ToList();
        QueueList.ItemsSource = rows;
        QueueList.Visibility = rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Only selectable rows can be restored. A saved name that matches only a non-selectable
        // row leaves nothing selected, and the "no longer in the list" note appears.
        QueueList.SelectedItem = rows.FirstOrDefault(r => r.Selectable
            && string.Equals(r.Name, selectedName, StringComparison.OrdinalIgnoreCase));

        PrinterQueueRow? pre = null;
        // A suggestion needs three things: no restored selection, no name passed in, and
        // NothingSaved. NothingSaved is false for station roles, so stations never get a
        // suggestion.
        if (QueueList.SelectedItem is null && selectedName is null && NothingSaved)
        {
            var pick = PrinterHeuristics.PickFirstReceiptPrinter(queues);
            if (pick is not null)
            {
                // pick comes from the same queues list, so First finds its row by reference and
                // cannot throw.
                pre = rows.First(r => r.Queue == pick);
                QueueList.SelectedItem = pre;
                ModeWindows.IsChecked = true;
                (PrinterHeuristics.GuessWidthMm(pick.Name, pick.Driver) == PrinterPaper.Narrow ? Width58 : Width80).IsChecked = true;
            }
        }
        UpdateSelectionHint();

        if (rows.Count == 0)
        {
            // The failure text from FetchQueuesAsync is kept when it is already visible and
            // non-blank. Otherwise the generic empty-list message replaces it.
            if (QueueEmpty.Visibility != Visibility.Visible || string.IsNullOrWhiteSpace(QueueEmpty.Text))
                QueueEmpty.Text = "Kasa servisi hiçbir Windows yazıcısı göremedi.";
            QueueEmpty.Visibility = Visibility.Visible;
        }
        else if (selectedName is not null && QueueList.SelectedItem is null)
        {
            QueueEmpty.Text = $"Kayıtlı yazıcı ({selectedName}) artık listede yok; yazıcı kaldırılmış ya da adı değişmiş olabilir.";
            QueueEmpty.Visibility = Visibility.Visible;
        }
        else
        {
            QueueEmpty.Visibility = Visibility.Collapsed;
        }

        // Only OnFindPrinters uses the returned row, to report the suggestion. Render ignores it.
        return pre;
    }

    /// <summary>Seçili kuyruk uyarı gerektiriyorsa ve metin biçimi seçili değilse uyarı göster. XAML henüz bağlanmadıysa hiçbir şey yapma.</summary>
    private void UpdateSelectionHint()
    {
        if (SelectionHint is null || QueueList is null || FormatText is null) return;

        var row = QueueList.SelectedItem as PrinterQueueRow;
        // Choosing the text format silences the warning, even when the selected queue would
        // otherwise need it.
        var warn = row is not null && PrinterHeuristics.NeedsReceiptWarning(row.Queue) && FormatText.IsChecked != true;
        SelectionHint.Visibility = warn ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnModeChanged(object sender, RoutedEventArgs e) => ApplyMode();
    private void OnFormatChanged(object sender, RoutedEventArgs e) => UpdateSelectionHint();

    /// <summary>Üç yöntem seçimine göre yalnız ilgili panel açık: Windows'ta kuyruk seçici, ağda IP/port kutuları, dosyada açıklama. Paneller henüz bağlı olmayabilir — null kontrolü gerekli.</summary>
    private void ApplyMode()
    {
        // This is called from Render and on every mode radio change. Exactly one panel shows when
        // exactly one radio is checked.
        if (WindowsPanel is null || NetworkPanel is null || FilePanel is null) return;
        WindowsPanel.Visibility = ModeWindows.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        NetworkPanel.Visibility = ModeNetwork.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        FilePanel.Visibility = ModeFile.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Kartın açık/kapalı halini yönetim yetkisine ve süren işleme (<see cref="_busy"/>) göre uygular.</summary>
    private void ApplyEnabled()
    {
        // Yönetim yetkisi yoksa (kasiyer) kontrolün neden kapalı olduğu açıklanır.
        PermissionHint.Visibility = _canManage ? Visibility.Collapsed : Visibility.Visible;

        foreach (var control in new Control[]
        {
            ModeWindows, ModeNetwork, ModeFile, HostBox, PortBox,
            Width58, Width80, FormatAuto, FormatEscPos, FormatText, QueueList, AddWindowsBtn,
        })
        {
            // Editing needs both the manage right and no running request. A cashier stays locked
            // even while idle.
            control.IsEnabled = _canManage && !_busy;
        }

        FindBtn.IsEnabled = !_busy; // Yazıcıları Bul GET — yönetim yetkisi olmasa da kasiyer baktırabilsin
        // Test and Save follow the same rule as the editors, because both send the form to the
        // service.
        TestBtn.IsEnabled = SaveBtn.IsEnabled = _canManage && !_busy;
    }

    private void OnQueueSelected(object sender, SelectionChangedEventArgs e)
    {
        UpdateSelectionHint();
        // No message is shown when the selection is cleared or the row is ready. In that case any
        // earlier result line stays as it was.
        if (QueueList.SelectedItem is not PrinterQueueRow row || row.Ready) return;
        // "Resume the queue" is advised only when pausing is the sole problem. Any offline,
        // paper-out or error flag gives the power and paper hint instead.
        var fix = row.Queue.Paused && !row.Queue.Offline && !row.Queue.PaperOut && !row.Queue.Error
            ? "Windows'ta yazıcı kuyruğunu sürdürün."
            : "Yazıcının açık ve kağıdının takılı olduğundan emin olun.";
        ShowResult($"{row.Name}: {row.StatusText}. {fix}", "StWarn");
    }

    // ── Yön. metodları ──

    private async void OnFindPrinters(object sender, RoutedEventArgs e)
    {
        // Listede seçili ya da kayıtlı bir ad varsa yenilemede o ad seçili kalır; yoksa ShowQueues bir yazıcı önerebilir.
        await RunAsync(async () =>
        {
            QueueEmpty.Visibility = Visibility.Collapsed;
            var queues = await FetchQueuesAsync();
            // The name to keep is the current selection first, then the saved queue. Passing any
            // non-null name turns off the suggestion in ShowQueues.
            var pre = ShowQueues(queues, (QueueList.SelectedItem as PrinterQueueRow)?.Name ?? _current?.Queue);
            RenderStatus();
            // Virtual queues are left out of the count shown to the user, though they still appear
            // in the list.
            var found = queues.Count(q => !q.Virtual);
            // The width reported here is read from the radio that ShowQueues just set from the
            // guess.
            if (pre is not null)
                ShowResult($"{found} yazıcı bulundu. {pre.Name} önceden seçildi ({(Width80.IsChecked == true ? PrinterPaper.Wide : PrinterPaper.Narrow)} mm); Test Yazdır'a basın, kağıt düzgün çıkarsa Kaydet.", "Ink2");
            else
                ShowResult(found == 0
                    ? "Fiş basabilecek yazıcı bulunamadı. Yazıcıyı takıp açın, gerekirse \"Windows'ta Yazıcı Ekle\" ile kurun."
                    : $"{found} yazıcı bulundu{(queues.Any(q => q.Suggested) ? "; fiş yazıcısına benzeyenler üstte \"Önerilen\" ile işaretli." : ".")}", found == 0 ? "StWarn" : "Ink2");
        });
    }

    /// <summary>Windows yazıcı ayarlarını (<c>ms-settings:printers</c>) açar; yazıcı orada eklenir.</summary>
    private void OnAddWindowsPrinter(object sender, RoutedEventArgs e)
    {
        try
        {
            // Opening a URI scheme such as ms-settings needs UseShellExecute; without it,
            // Process.Start would try to run the string as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:printers") { UseShellExecute = true });
            ShowResult("Windows yazıcı ayarları açıldı. Yazıcıyı ekledikten sonra \"Yazıcıları Bul\"a basın.", "Ink2");
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            ShowResult("Windows yazıcı ayarları açılamadı: " + ex.Message, "StExpired");
        }
    }

    private async void OnTestPrint(object sender, RoutedEventArgs e)
    {
        if (Http is null) return;
        // Validation runs before RunAsync, so the "select a printer" message appears without
        // locking the controls.
        var request = BuildRequest();
        if (request is null) return;
        await RunAsync(async () =>
        {
            // The test sends the unsaved form state, so a layout can be tried before Save.
            var resp = await Http.PostAsJsonAsync("/api/local/printer/test?role=" + _role, request, Json);
            try
            {
                // ReadReplyAsync returns null for an unreadable body. Classify then decides from
                // the status code alone.
                var reply = await ReadReplyAsync(resp);
                // 422: istekteki ayar geçersiz.
                if (resp.StatusCode == System.Net.HttpStatusCode.UnprocessableEntity)
                {
                    ShowResult(reply?.Error ?? "Ayar geçersiz.", "StExpired");
                    return;
                }
                var outcome = ReceiptOutcomes.Classify(reply, (int)resp.StatusCode);
                switch (outcome.Kind)
                {
                    case ReceiptOutcomeKind.Printed:
                        // The local time is stored so SourceText can show when the last successful
                        // test ran.
                        _lastTestPrintedAt = DateTime.Now;
                        SourceLine.Text = SourceText(_current);
                        ShowResult("Test fişi yazıcıya gönderildi. Kağıt düzgün çıktıysa Kaydet'e basın.", "StBusy");
                        break;
                    case ReceiptOutcomeKind.NoPrinter:
                        ShowResult("Yazıcı seçilmedi: test fişi kağıda basılmadı, bilgisayara yedeklendi.", "StWarn");
                        break;
                    default:
                        ShowResult(outcome.ProblemText, "StExpired");
                        break;
                }
            }
            finally
            {
                // The response has no using declaration, so this finally disposes it on every
                // path, including the early 422 return.
                resp.Dispose();
            }
        });
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        if (Http is null) return;
        var request = BuildRequest();
        if (request is null) return;
        await RunAsync(async () =>
        {
            // A non-success status shows the service's error text and leaves the form and _current
            // unchanged.
            using var resp = await Http.PutAsJsonAsync(PrinterUrl, request, Json);
            if (!resp.IsSuccessStatusCode)
            {
                var problem = await ErrorTextAsync(resp);
                ShowResult(problem ?? "Yazıcı ayarı kaydedilemedi.", "StExpired");
                return;
            }
            // An empty or null body ends the action silently, with no re-render, message or Saved
            // event.
            var saved = await resp.Content.ReadFromJsonAsync<PrinterConfigView>(Json);
            if (saved is null) return;
            // The card re-renders from what the service actually stored, reusing the cached
            // queues, before listeners are told through Saved.
            Render(saved, _queues, _canManage);
            ShowResult(SavedText(saved), saved.Configured ? "StBusy" : "StWarn");
            Saved?.Invoke(saved);
        });
    }

    private string SavedText(PrinterConfigView saved)
    {
        var station = PrinterRoles.StationLabel(_role);
        return saved.Configured
            ? IsStation
                ? $"Kaydedildi. {station} sipariş fişleri {PrinterStatusText.Target(saved)} yazıcısına basılacak."
                : $"Kaydedildi. Bir sonraki fiş {PrinterStatusText.Target(saved)} ({saved.Width} mm) yazıcısına basılacak."
            : IsStation
                ? $"Kaydedildi. {station} sipariş fişi kağıda basılmayacak."
                : "Kaydedildi. Fişler kağıda basılmayacak, dosyaya kaydedilecek.";
    }

    /// <summary>
    /// This returns null only in Windows mode with no queue selected, after showing a message.
    /// Width is Wide when the 80 radio is checked and Narrow otherwise, and the format falls back
    /// from text to escpos to auto.
    /// </summary>
    private PrinterUpdateRequest? BuildRequest()
    {
        var width = Width80.IsChecked == true ? PrinterPaper.Wide : PrinterPaper.Narrow;
        var format = FormatText.IsChecked == true ? "text" : FormatEscPos.IsChecked == true ? "escpos" : "auto";

        if (ModeWindows.IsChecked == true)
        {
            if (QueueList.SelectedItem is not PrinterQueueRow row)
            {
                ShowResult("Listeden yazıcıyı seçin (yoksa önce \"Yazıcıları Bul\").", "StWarn");
                return null;
            }
            return new PrinterUpdateRequest("windows", null, null, row.Name, width, format, _role);
        }
        if (ModeNetwork.IsChecked == true)
        {
            // The port is not checked here. An empty or non-numeric entry such as "91a0" is sent
            // as 0, and the host is sent trimmed, possibly empty.
            var port = int.TryParse(PortBox.Text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) ? p : 0;
            return new PrinterUpdateRequest("network", HostBox.Text?.Trim(), port, null, width, format, _role);
        }
        // When neither the Windows nor the network radio is checked, the request falls back to
        // file mode.
        return new PrinterUpdateRequest("file", null, null, null, width, format, _role);
    }

    /// <summary>Butonları kilitleyip bir işlem çalıştırır; ağ/JSON hatalarını yakalayıp kullanıcıya bildirir. Bir işlem sürerken yenisini başlatmaz.</summary>
    private async Task RunAsync(Func<Task> action)
    {
        // A second click while a request runs is ignored silently, with no message.
        if (_busy) return;
        _busy = true;
        // Controls are locked before the first await, so the user cannot change the form
        // mid-request.
        ApplyEnabled();
        try { await action(); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            ShowResult("Kasa servisine ulaşılamadı. Birkaç saniye sonra tekrar deneyin.", "StExpired");
        }
        finally
        {
            // The finally block unlocks the card even when the action returns early or throws.
            _busy = false;
            ApplyEnabled();
        }
    }

    private void ShowResult(string text, string brushKey)
    {
        ResultLine.Text = text;
        // The result line stays visible with its last text until the next ShowResult call.
        ResultLine.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        ResultLine.Visibility = Visibility.Visible;
    }

    private static async Task<ReceiptPrintReply?> ReadReplyAsync(HttpResponseMessage resp)
    {
        // A JSON error or an unsupported content type both give null, so callers can fall back to
        // their own messages.
        try { return await resp.Content.ReadFromJsonAsync<ReceiptPrintReply>(Json); }
        catch (Exception ex) when (ex is JsonException or NotSupportedException) { return null; }
    }

    /// <summary>
    /// This returns null when the body is unreadable or has no Error field.
    /// </summary>
    private static async Task<string?> ErrorTextAsync(HttpResponseMessage resp) =>
        (await ReadReplyAsync(resp))?.Error;
}
