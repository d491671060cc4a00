/*
 * Runs the shift and Z-report tab of the reports window, along with the reopen, quick-sale detail
 * and CSV export actions behind the date-range list. Shifts load through GetAsync into _shifts.
 * Selecting a shift fetches its detail and its in-shift and out-of-shift movements into
 * _selectedShift, _selectedMovements and _selectedOutOfShift, and the Z export reads these same
 * fields, so it always reflects the last selection. OnShiftReport copies a shift's open and close
 * times into the range controls and reloads that tab. GetAsync turns every HTTP outcome, including
 * exceptions, into a Fetch carrying either a value or an error text. Save writes CSV through a
 * save dialog and shows failures in whichever TextBlock the caller passes.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using Wpf.Ui.Controls;
using GridLength = System.Windows.GridLength;
using Grid = System.Windows.Controls.Grid;
using TextBox = System.Windows.Controls.TextBox;
using TextBlock = System.Windows.Controls.TextBlock;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>
/// Raporlar — çocuk/denetmen akışı: önce Özet (bugün, tek ekran), ayrıntı
/// yalnız bakan ister. Dört sekme: Özet · Bugün · Tarih Aralığı · Arşiv.
///
/// "Bugün" ve "Tarih Aralığı" paneli oturum listesini aynı sözleşmeden beslerir:
/// tarih aralığı seçiciden (belirsizse işletmenin gün üst sınırına, --:00 ile
/// Ayarlar → Genel) hesaplanır ve
/// GET /api/local/sessions?from=&to= ile okunur. Filtreler (dönem,
/// personel, masa) istemcide — sunucu turu zaten kendi başına gösterir; sunucu ne
/// getirirse o filtrelenir. Satırda da sunucunun taşıdığı kolonlar korunur: TÜR,
/// PROMOSYON, BEDELSİZ, brüt/ödenen ayrımı ve personel. Satıra tıklayınca GET
/// /api/local/sessions/{id} — aynı sözleşme, "detay paneli yok, uydurma yok".
/// </summary>
public partial class ReportsWindow : FluentWindow
{
    private void OpenQuickSaleDetail(long orderId)
    {
        // Only sales already in the loaded range list can be opened; if the id is not there, the
        // click does nothing.
        var sale = _rangeQuickSales.FirstOrDefault(r => r.Id == orderId);
        if (sale == null) return;

        var culture = CultureInfo.GetCultureInfo("tr-TR");
        // Customer and refund facts are appended below only when present, so a plain sale shows
        // four facts.
        var facts = new List<SessionDetailFact>
        {
            new("Zaman", ToBusinessTime(sale.CreatedAt).ToString("dd.MM.yy HH:mm", culture)),
            new("Ödeme", string.IsNullOrWhiteSpace(sale.PaymentMethod) ? "—" : MethodLabel(sale.PaymentMethod)),
            new("İskonto", sale.Discount > 0 ? Money(sale.Discount) : "—"),
            new("Tutar", Money(NetOfQuickSale(sale)))
        };
        if (!string.IsNullOrWhiteSpace(sale.CustomerName)) facts.Add(new("Müşteri", sale.CustomerName!));
        if (sale.RefundedAt != null) facts.Add(new("Durum", "İade"));

        // A quick sale is shown as a single line carrying its summary and net amount, with the two
        // middle columns left empty.
        var lines = new List<SessionDetailLine>
        {
            new(sale.Summary, "", "", Money(NetOfQuickSale(sale)))
        };

        // Owner = this makes the modal dialog belong to this window, and ShowDialog blocks until
        // it closes.
        var dlg = new SessionDetailDialog(_http, 0, sale.Summary, facts, null, lines) { Owner = this };
        dlg.ShowDialog();
    }

    private async void OnReopenSession(object sender, RoutedEventArgs e)
    {
        // The button's Tag must hold the session id as a boxed long; any other Tag makes the click
        // a no-op.
        if ((sender as FrameworkElement)?.Tag is not long sessionId) return;
        var row = _rangeSessions.FirstOrDefault(r => r.Id == sessionId);
        if (row == null) return;

        RangeError.Text = "";
        // The approval policy is loaded fresh on every click. When Permissions is null,
        // StationPermissions.Legacy(null) is what gets passed to the PIN rule.
        var approvalPolicy = await ApprovalPolicyClient.LoadAsync(_http);
        var pinRequired = ApprovalPinRule.NeedsReopenApproverPin(
            approvalPolicy,
            Permissions ?? StationPermissions.Legacy(null));
        // The final argument is the negation of pinRequired, so the dialog gets the opposite flag
        // whenever a PIN is needed.
        var dlg = new SessionVoidDialog(
            "Hesabı Geri Al",
            $"{row.TableName} · {row.EndedAt.ToLocalTime():dd.MM.yy HH:mm} kapanışı · {Money(row.Total)}",
            "Hesap YENİDEN AÇILIR: masa dolu görünür, adisyonlar açık hâline döner ve tahsil edilen tutar " +
            "kasadan düşülür. İskonto, puan ve kupon geri alınır; stok DEĞİŞMEZ. " +
            (pinRequired
                ? "Yetki ve yönetici PIN'i BİRLİKTE gerekir."
                : "İşletme ayarı gereği yönetici PIN'i sorulmuyor; yetkiniz yeter."),
            "Hesabı Yeniden Aç", !pinRequired) { Owner = this };
        // Cancelling the dialog sends nothing to the server.
        if (dlg.ShowDialog() != true) return;

        try
        {
            // Reason and PIN are posted together; the PIN value is whatever the dialog returns,
            // even when no PIN was asked for.
            var resp = await _http.PostAsJsonAsync(
                $"/api/local/sessions/{sessionId}/reopen",
                new { reason = dlg.Reason, pin = dlg.Pin });
            if (!resp.IsSuccessStatusCode)
            {
                // The failure text comes from RefundErrorAsync, so a 403 that asks for a password
                // gets the "enter manager PIN" hint appended.
                RangeError.Text = await RefundErrorAsync(resp);
                return;
            }
            // The row was captured before the reload, so its table name is still usable in the
            // message that follows.
            await ReloadSessionsAsync();
            RangeError.Text = $"{row.TableName}: hesap geri alındı — masa yeniden açık.";
        }
        catch (Exception ex)
        {
            // Covers transport failures and exceptions thrown by the reload.
            RangeError.Text = "Hesap geri alınamadı: " + ex.Message;
        }
    }

    /// 403'te passwordRequired taşıyan gövde PIN gerektiği için geldiyse bunu
    /// kullanıcıya söyle; yoksa sunucunun kendi cümlesi.
    private static async Task<string> RefundErrorAsync(HttpResponseMessage resp)
    {
        try
        {
            // Any body that is not valid JSON throws and falls through to the fixed message in the
            // catch.
            var body = await resp.Content.ReadFromJsonAsync<JsonElement>(Json);
            var error = body.TryGetProperty("error", out var e) ? e.GetString() : null;
            // needsPin holds only for status 403 with passwordRequired set to the JSON literal
            // true; a string "true" or the number 1 does not count.
            var needsPin = resp.StatusCode == HttpStatusCode.Forbidden
                && body.TryGetProperty("passwordRequired", out var p) && p.ValueKind == JsonValueKind.True;
            // Example: a 403 with body {"passwordRequired":true} and no error yields "Sunucu
            // reddetti. — yönetici PIN'i girerek tekrar deneyin.".
            error = string.IsNullOrWhiteSpace(error) ? "Sunucu reddetti." : error;
            return needsPin ? error + " — yönetici PIN'i girerek tekrar deneyin." : error;
        }
        catch
        {
            return "İade yapılamadı (sunucu yanıtı okunamadı).";
        }
    }

    private void OnExportSessions(object sender, RoutedEventArgs e)
    {
        // UTF-8 BOM: Excel Türkçe karakterleri bozmadan okusun.
        var sb = new StringBuilder();
        // The BOM goes into the string itself; Save writes with UTF8Encoding(false), so this
        // character becomes the only BOM in the file.
        sb.Append('\uFEFF');
        // Rows are exported after the screen's filtering and sorting, so the file matches what is
        // visible.
        var rows = SortRangeSessions(GetVisibleRangeSessions());
        // Thirteen header columns must stay in step with the thirteen fields per row below. "Net"
        // takes RevenueOf(s) and "Brut" takes s.Total.
        sb.AppendLine("Bolum,Birim,Acilis,Kapanis,Tarife,Sure (dk),Siparis,Net,Iskonto,Brut,Tahsil Edilen,Ucretsiz,Odeme");
        foreach (var s in rows)
        {
            // Text fields pass through Csv and amounts through Amount. Times use a fixed invariant
            // pattern so the file does not depend on the UI culture.
            sb.AppendLine(string.Join(',',
                Csv(ResolveRowZone(s)),
                Csv(s.TableName),
                Csv(ToBusinessTime(s.StartedAt).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)),
                Csv(ToBusinessTime(s.EndedAt).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)),
                Csv(s.TariffName),
                s.Minutes.ToString(CultureInfo.InvariantCulture),
                Amount(s.OrderTotal), Amount(RevenueOf(s)), Amount(s.Discount), Amount(s.Total), Amount(s.Paid),
                s.IsFree ? "Evet" : "Hayir",
                Csv(s.IsFree ? "Ucretsiz" : s.PaymentMethods)));
        }

        // The quick-sale block follows a blank line and is written only when the revenue focus
        // shows quick sales. It takes _rangeQuickSales as loaded, without the session filters.
        if (RevenueFocusRules.ShowsQuickSales(SelectedRevenueFocus) && _rangeQuickSales.Count > 0)
        {
            sb.AppendLine();
            // Seven columns match the seven fields below. A refunded sale exports a total of 0 and
            // its refund time in the last column instead of "Hayır".
            sb.AppendLine("Hızlı Satış Zamanı,Ürünler,Ödeme,İndirim,Toplam,Müşteri,Geri Alındı");
            foreach (var q in _rangeQuickSales)
            {
                sb.AppendLine(string.Join(',',
                    Csv(ToBusinessTime(q.CreatedAt).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)),
                    Csv(q.Summary),
                    Csv(q.PaymentMethod),
                    Amount(q.Discount),
                    Amount(q.RefundedAt is null ? NetOfQuickSale(q) : 0m),
                    Csv(q.CustomerName ?? ""),
                    q.RefundedAt is null ? "Hayır" : Csv(ToBusinessTime(q.RefundedAt.Value).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))));
            }
        }
        // An open-ended range puts "simdi" in the file name in place of an end date.
        var suggested = _rangeEndIsOpen
            ? $"oturumlar-{_rangeStart:yyyyMMdd}-simdi.csv"
            : $"oturumlar-{_rangeStart:yyyyMMdd}-{_rangeEnd:yyyyMMdd}.csv";
        Save(sb.ToString(), suggested, RangeError);
    }

    // ---- vardiya & Z raporu ----

    private async void OnRefreshShifts(object sender, RoutedEventArgs e) => await LoadShiftsAsync();

    private async Task LoadShiftsAsync()
    {
        // The error is cleared first so a stale message never sits beside freshly loaded data.
        ShiftError.Text = "";
        var f = await GetAsync<List<ShiftDto>>("/api/local/shifts", "Vardiya raporlarını görüntüleme yetkiniz yok.");
        // A null Value means the fetch failed. The list, count and selection state are reset so no
        // earlier shift stays visible.
        if (f.Value is not { } list)
        {
            _shifts = new();
            ShiftList.ItemsSource = null;
            ShiftCountText.Text = "";
            ShiftError.Text = f.Error;
            ShowZPane(false);
            return;
        }
        _shifts = list;
        ShiftList.ItemsSource = list.Select(s => new ShiftRowVm(s)).ToList();
        ShiftCountText.Text = $"{list.Count} vardiya";
        ShiftError.Text = list.Count == 0
            ? "Henüz vardiya kaydı yok."
            : "";
        // The Z pane is hidden after every reload because the list's items were just replaced.
        ShowZPane(false);
    }

    /// Seçilen vardiyanın penceresi (açılıştan kapanışa) Tarih Aralığı sekmesine
    /// seçilir, veri oradaki filtrelerle çizilir. Süren vardiyanın kapanışı yoktur;
    /// onun için aralığın sonu boş bırakılır.
    private async void OnShiftReport(object sender, RoutedEventArgs e)
    {
        // The shift id travels in the button's Tag as a long, and the shift must be in the loaded
        // _shifts list.
        if ((sender as FrameworkElement)?.Tag is not long id) return;
        var s = _shifts.FirstOrDefault(s => s.Id == id);
        if (s == null) return;

        // Start date and time are taken from the opening converted to business time; the close,
        // when present, is converted the same way.
        var open = ToBusinessTime(s.OpenedAt);
        RangeStart.SelectedDate = open.Date;
        RangeStartTime.Text = open.ToString("HH:mm", CultureInfo.InvariantCulture);
        if (s.ClosedAt is { } close)
        {
            var end = ToBusinessTime(close);
            RangeEnd.SelectedDate = end.Date;
            RangeEndTime.Text = end.ToString("HH:mm", CultureInfo.InvariantCulture);
        }
        else
        {
            // SelectedDate and Text are both cleared so no typed date survives; an empty end
            // leaves the range open.
            RangeEnd.SelectedDate = null;
            RangeEnd.Text = "";
            RangeEndTime.Text = "";
        }
        // Zone, table and the four combo filters are reset to their first entry so earlier choices
        // do not narrow the shift's window.
        ClearRangeZoneSelection();
        RebuildTableFilterOptions();
        if (RangeProductFilter.Items.Count > 0)
            RangeProductFilter.SelectedIndex = 0;
        if (RangeStaffFilter.Items.Count > 0)
            RangeStaffFilter.SelectedIndex = 0;
        if (RangeKindFilter.Items.Count > 0)
            RangeKindFilter.SelectedIndex = 0;
        if (RangeRevenueFilter.Items.Count > 0)
            RangeRevenueFilter.SelectedIndex = 0;
        // The flag is raised only while the tab index changes and is lowered before the explicit
        // LoadRangeAsync below.
        _suppressTabReload = true;
        // Switches to the tab at index 3.
        Tabs.SelectedIndex = 3;
        _suppressTabReload = false;
        await LoadRangeAsync();
    }

    private async void OnShiftSelected(object sender, SelectionChangedEventArgs e)
    {
        // A null selection, for example after ItemsSource is reset, is ignored.
        var row = ShiftList.SelectedItem as ShiftRowVm;
        if (row == null) return;

        // The detail is fetched again by id rather than reusing the list entry.
        var detail = await GetAsync<ShiftDto>($"/api/local/shifts/{row.Id}", "Vardiya raporlarını görüntüleme yetkiniz yok.");
        if (detail.Value is not { } z)
        {
            ShiftError.Text = detail.Error;
            return;
        }
        // _selectedShift is set before the movements arrive, so an export during the awaits below
        // uses the previous movement lists.
        _selectedShift = z;
        ShiftError.Text = "";
        ZSubtitle.Text = $"{z.OpenedBy} · {z.OpenedAt.ToLocalTime():dd.MM.yyyy HH:mm} — " +
                         (z.ClosedAt is { } c ? c.ToLocalTime().ToString("dd.MM.yyyy HH:mm") : "açık");

        // Both movement requests run one after the other. A failure in either leaves its list
        // empty without setting ShiftError.
        var movements = await GetAsync<List<MovementDto>>($"/api/local/shifts/{row.Id}/movements", "Vardiya raporlarını görüntüleme yetkiniz yok.");
        var outOfShift = await GetAsync<List<MovementDto>>($"/api/local/shifts/{row.Id}/out-of-shift", "Bu raporu görüntüleme yetkiniz yok.");
        _selectedMovements = movements.Value ?? new List<MovementDto>();
        _selectedOutOfShift = outOfShift.Value ?? new List<MovementDto>();
        // In-shift movements come first, then out-of-shift ones, each flagged through
        // ToMovementRow.
        ZMovements.ItemsSource = _selectedMovements.Select(m => ToMovementRow(m, false))
            .Concat(_selectedOutOfShift.Select(m => ToMovementRow(m, true)))
            .ToList();
        ZMovementsEmpty.Visibility = _selectedMovements.Count + _selectedOutOfShift.Count == 0
            ? Visibility.Visible : Visibility.Collapsed;

        // Only in-shift movements feed the report lines, so out-of-shift notes never count as
        // expenses.
        ZLines.ItemsSource = ZReportLines(z, _selectedMovements);
        ShowZPane(true);
    }

    /// <summary>
    /// The sign comes from Inflow(movement.Type), not from the amount. For example, an "out"
    /// movement of 50 shows "-" followed by Money(50) whatever the stored sign.
    /// </summary>
    private static MovementRowVm ToMovementRow(MovementDto movement, bool outOfShift) => new()
    {
        TimeText = movement.CreatedAt.ToLocalTime().ToString("dd.MM HH:mm", CultureInfo.CurrentCulture),
        // Vardiya dışındaki hareketi işaretle: kasaya girmediği halde tutarı
        // vardiya hareketleriyle aynı biçimde görünür.
        LabelText = outOfShift ? "Vardiya dışı · " + MovementLabel(movement) : MovementLabel(movement),
        AmountText = (Inflow(movement.Type) ? "+" : "-") + Money(Math.Abs(movement.Amount)),
        IsInflow = Inflow(movement.Type)
    };

    private void OnExportShift(object sender, RoutedEventArgs e)
    {
        // Without a selected shift, nothing is exported.
        if (_selectedShift is not { } z) return;
        var sb = new StringBuilder();
        sb.Append('\uFEFF');
        sb.AppendLine("Bolum,Alan,Deger");
        // The same ZReportLines output as the screen is written, one "Ozet" row per line.
        foreach (var line in ZReportLines(z, _selectedMovements))
            sb.AppendLine($"Ozet,{Csv(line.Left)},{Csv(line.Right)}");
        sb.AppendLine();
        // Six columns match the six fields MovementCsv produces.
        sb.AppendLine("Bolum,Zaman,Tip,Yontem,Not,Tutar");
        foreach (var m in _selectedMovements)
            sb.AppendLine(MovementCsv("Hareket", m));
        foreach (var m in _selectedOutOfShift)
            sb.AppendLine(MovementCsv("Vardiya Disi", m));
        Save(sb.ToString(), $"z-raporu-{z.Id}-{z.OpenedAt.ToLocalTime():yyyyMMdd}.csv", ShiftError);
    }

    /// <summary>
    /// Unlike the screen rows, the amount is written as stored, with its own sign and no Abs.
    /// </summary>
    private static string MovementCsv(string section, MovementDto m) => string.Join(',',
        Csv(section),
        Csv(m.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)),
        Csv(m.Type),
        Csv(m.PaymentMethod ?? ""),
        Csv(m.Note ?? ""),
        Amount(m.Amount));

    /// Ekranda ve CSV'de aynı satırlar — raporda görünen ile dışarı verilen
    /// iki rakam olamaz. Müşteri cüzdanı / havale / veresiye / turnuva yalnız sıfır
    /// değilse çıkar: bir seçenek hiç kullanılmadıysa boş bir satır olarak durması
    /// "rapor eksik" sanısı doğururdu.
    /// Gider, "Kasadan çıkan" satırından ayrılıp kendi satırında gösterilir; kasa
    /// hesabı satırının sonucu sunucunun beklenen kasa rakamıyla birebir aynıdır.
    private static List<ReportLineVm> ZReportLines(ShiftDto z, IReadOnlyList<MovementDto> movements)
    {
        // The expense total is computed once and passed to both the base lines and the cash-count
        // line, so they split the outflow the same way.
        var expenseOut = ExpenseOutflow(z, movements);
        var lines = BaseZReportLines(z, expenseOut);
        // The out-of-shift block appears only when its count is positive. Inside it, the in and
        // out lines appear only when positive, while the count line always does.
        if (z.OutOfShiftCount > 0)
        {
            // Vardiya dışı hareketler beklenen kasaya girmez; kasa sayımı bunu
            // görmeden tutmazdı.
            if (z.OutOfShiftIn > 0)
                lines.Add(new ReportLineVm { Left = "Vardiya Dışı Satış/Giriş", Right = Money(z.OutOfShiftIn) + " (beklenen kasaya girmez)" });
            if (z.OutOfShiftOut > 0)
                lines.Add(new ReportLineVm { Left = "Vardiya Dışı İade/Çıkış", Right = Money(z.OutOfShiftOut) + " (beklenen kasaya girmez)" });
            lines.Add(new ReportLineVm { Left = "Vardiya Dışı Hareket", Right = $"{z.OutOfShiftCount} hareket" });
        }
        if (z.LegacyTournamentEntries > 0)
            lines.Add(new ReportLineVm { Left = "Turnuva Girişleri (eski kayıt)", Right = Money(z.LegacyTournamentEntries) + " (beklenen kasaya girmez)" });
        // The cash-count line is always last.
        lines.Add(CashCountLine(z, expenseOut));
        return lines;
    }

    private static List<ReportLineVm> BaseZReportLines(ShiftDto z, decimal expenseOut)
    {
        var lines = new List<ReportLineVm>
        {
            new() { Left = "Personel", Right = z.OpenedBy },
            new() { Left = "Açılış", Right = z.OpenedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.CurrentCulture) },
            new() { Left = "Kapanış", Right = z.ClosedAt is { } c ? c.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.CurrentCulture) : "Açık" },
            new() { Left = "Gün başı kasa", Right = Money(z.OpeningFloat) },
            new() { Left = "Nakit satış", Right = Money(z.CashSales) },
            new() { Left = "Kart satış (kasaya girmez)", Right = Money(z.CardSales) }
        };
        AddWhenUsed(lines, "Müşteri cüzdanından (kasaya girmez)", z.BalanceSales);
        AddWhenUsed(lines, "Havale / EFT (kasaya girmez)", z.TransferSales);
        AddWhenUsed(lines, "Veresiye — açık hesap (tahsil edilmedi)", z.CreditSales);
        AddWhenUsed(lines, "Diğer / eski kayıt (kasaya girmez)", z.OtherSales);
        lines.Add(new() { Left = "Toplam satış", Right = Money(z.TotalSales) });
        lines.Add(new() { Left = "İşlem sayısı", Right = z.SessionCount.ToString(CultureInfo.CurrentCulture) });
        lines.Add(new() { Left = "Kasaya giren (borç ödemesi, tahsilat)", Right = Money(z.CashIn) });
        // Example: CashOut 300 with expenseOut 120 gives "Kasadan çıkan (gider hariç)" at 180,
        // then "Gider / alınan malzeme" at 120. With no expense, the label stays plain and shows
        // the full CashOut.
        lines.Add(new() { Left = expenseOut == 0 ? "Kasadan çıkan" : "Kasadan çıkan (gider hariç)", Right = Money(z.CashOut - expenseOut) });
        AddWhenUsed(lines, "Gider / alınan malzeme", expenseOut);
        lines.Add(new() { Left = "Kasada olması gereken", Right = Money(z.ExpectedCash) });
        // A shift that has not been counted shows "—".
        lines.Add(new() { Left = "Sayılan para", Right = z.CountedCash is { } cc ? Money(cc) : "—" });
        lines.Add(new() { Left = "Fark", Right = VarianceWithDirection(z.Variance) });
        return lines;
    }

    private static void AddWhenUsed(List<ReportLineVm> lines, string label, decimal amount)
    {
        // The test is != 0, so negative amounts are listed too.
        if (amount != 0)
            lines.Add(new() { Left = label, Right = Money(amount) });
    }

    /// Fark 0,00 TL gibi boş görünüyordu. Sıfır ayrı, fazlalık/eksiklik ayrı anlatılmalı.
    private static string VarianceWithDirection(decimal? variance)
    {
        // Null shows "—". Zero shows "(kasa tam)". Otherwise Signed(v) is followed by "(fazla)"
        // when v > 0 or "(eksik)" when v < 0, for example Signed(15) + " (fazla)".
        if (variance is null) return "—";
        var v = variance.Value;
        if (v == 0) return Money(v) + " (kasa tam)";
        return Signed(v) + (v > 0 ? " (fazla)" : " (eksik)");
    }

    /// Ekranda ve CSV'de aynı satır — formül tek kez, iki çıktı aynı string'den
    /// beslenir. Gider, kasadan çıkan tutardan ayrı bir terim olarak düşülür.
    private static ReportLineVm CashCountLine(ShiftDto z, decimal expenseOut)
    {
        // cashOut excludes expenses, matching the "Kasadan çıkan" row above.
        var cashOut = z.CashOut - expenseOut;
        // Opening float and cash sales always appear, even when zero. CashIn, cashOut and expense
        // are added only when non-zero, and the minus sign is U+2212.
        var parts = new List<string> { Plain(z.OpeningFloat), "+ " + Plain(z.CashSales) };
        if (z.CashIn != 0) parts.Add("+ " + Plain(z.CashIn));
        if (cashOut != 0) parts.Add("− " + Plain(cashOut));
        if (expenseOut != 0) parts.Add("− " + Plain(expenseOut));
        // The right side is the server's ExpectedCash; the terms on the left are only displayed,
        // never summed here.
        return new ReportLineVm
        {
            Left = "Kasa hesabı: " + string.Join(' ', parts) + " =",
            Right = Money(z.ExpectedCash)
        };
    }

    /// Kasadan çıkan hareketlerin içinde yalnız nakit (ya da yöntemi boş) ve gider
    /// notuyla başlayanları sayar; toplam sıfır ile kasadan çıkan arasında sınırlanır.
    private static decimal ExpenseOutflow(ShiftDto z, IReadOnlyList<MovementDto> movements) =>
        Math.Clamp(
            movements.Where(m => m.Type == "out" && m.PaymentMethod is null or "cash")
                .Where(m => m.Note is { } n && n.StartsWith(ExpenseNotePrefix, StringComparison.Ordinal))
                .Sum(m => m.Amount),
            0m, z.CashOut);

    private void ShowZPane(bool show)
    {
        // The two panes are always set opposite to each other.
        ZPane.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        ZEmptyPane.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
    }

    // ---- export (UTF-8 BOM: Türkçe karakter Excel'de bozulmasın) ----

    private static void Save(string csv, string suggestedName, TextBlock errorTarget)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog { FileName = suggestedName, DefaultExt = ".csv", Filter = "CSV dosyası (*.csv)|*.csv" };
        // Cancelling returns without touching errorTarget.
        if (dlg.ShowDialog() != true) return;
        try
        {
            // No BOM from the encoder; the U+FEFF character already at the start of csv is encoded
            // as the file's BOM.
            File.WriteAllText(dlg.FileName, csv, new UTF8Encoding(false));
            errorTarget.Text = "";
        }
        catch (Exception ex)
        {
            errorTarget.Text = "Dosya kaydedilemedi: " + ex.Message;
        }
    }

    private async Task<Fetch<T>> GetAsync<T>(string url, string forbiddenMessage = "Bu raporu görüntüleme yetkiniz yok.")
    {
        try
        {
            // The response is disposed when the method returns.
            using var response = await _http.GetAsync(url);
            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                // A refusal text from ScopeRefusalAsync takes precedence; otherwise the caller's
                // forbiddenMessage is used.
                var refusal = await ScopeRefusalAsync(response);
                return new Fetch<T>(default, refusal ?? forbiddenMessage);
            }
            if (!response.IsSuccessStatusCode)
            {
                try
                {
                    var body = await response.Content.ReadFromJsonAsync<JsonElement>(Json);
                    // Only a non-empty string "error" property replaces the generic status-code
                    // message.
                    if (body.TryGetProperty("error", out var error) && error.GetString() is { Length: > 0 } message)
                        return new Fetch<T>(default, message);
                }
                catch
                {
                    // Gövde okunamazsa durum koduyla yetinilir.
                }
                // Example: a 500 without a readable error gives "Rapor alınamadı (500).".
                return new Fetch<T>(default, $"Rapor alınamadı ({(int)response.StatusCode}).");
            }
            // A success body of JSON null yields a Fetch with neither value nor error, which
            // callers treat as failure with no message.
            return new Fetch<T>(await response.Content.ReadFromJsonAsync<T>(Json), null);
        }
        catch (Exception ex)
        {
            // Transport, timeout and deserialization exceptions all end up here as message text.
            return new Fetch<T>(default, "Rapor alınamadı: " + ex.Message);
        }
    }
}
