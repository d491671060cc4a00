/*
 * Event handlers on the main window for the counter quick sale, the table move and merge modes,
 * the waiting list, device rentals, unpaid rentals, reservations, kitchen items and stock buttons.
 * Most handlers follow one path: read the clicked button's Tag, call the local HTTP API through
 * Http, show the server's error text on a failed response, and on success clear the matching list
 * signature and reload that list. Any other exception is caught and reported through
 * SetConn(false). The move and merge modes share _moveFromSessionId and _transferFromSessionId,
 * which are never set at the same time, and the labels of BtnMasaTasi, BtnHesapAktar and
 * BtnSelMore follow those two fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RalteTor.Edge.Shared;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

public partial class MainWindow
{
    // ─────────── quick sale ───────────
    private async void OnQuickSale(object sender, RoutedEventArgs e)
    {
        // Leaves any pending move or merge mode, since CancelMoveMode clears both, so a table tap
        // after the sale is not read as a move or merge target.
        CancelMoveMode();
        try
        {
            var snap = await FetchSnapshotAsync();
            // Kategori adı eşlemesi; kategorisi olmayan ürünün kategori adı boş kalır.
            var catMap = (snap?.ProductCategories ?? new()).ToDictionary(c => c.Id, c => c.Name);
            // Only active, non-ingredient products are offered. Each option carries its category
            // name, or null when the product has no category or its category Id is not in the
            // snapshot.
            var prods = (snap?.Products ?? new())
                .Where(p => p.IsActive && !p.IsIngredient)
                .Select(p => new ProductOption(p.Id, p.Name, p.Price, p.CategoryId, p.Barcode,
                    p.CategoryId is { } x && catMap.TryGetValue(x, out var cn) ? cn : null,
                    p.IsIngredient, p.SoldOut));
            var cats = (snap?.ProductCategories ?? new()).Select(c => new CategoryOption(c.Id, c.Name, c.SortOrder));

            // Tezgah satışı da açık vardiya ister.
            if (!await EnsureShiftOpenAsync()) return;

            // The dialog is built only after the shift check, so no sale can start without an open
            // shift.
            var dlg = new OrderDialog(
                "Hızlı Satış · Tezgah", prods, cats,
                UiPreferences.SalesGridColumns, UiPreferences.ProductNameSize)
            { Owner = this };
            dlg.UseQuickSaleActions();
            // A cancelled dialog or an empty basket ends the sale before anything is sent to the
            // server.
            if (dlg.ShowDialog() != true || dlg.Items.Count == 0) return;

            // Lines without a unit price count as zero. For example, 2 × 15.50 plus 1 × null gives
            // a total of 31.00.
            var total = dlg.Items.Sum(i => i.Quantity * (i.UnitPrice ?? 0m));
            var paymentMethod = "cash";
            // When the dialog's CollectCash flag is set, the method stays "cash" and no payment
            // dialog is shown. Otherwise a cancelled dialog or a null method ends the sale before
            // the order is created.
            if (!dlg.CollectCash)
            {
                var pay = new PayMethodDialog("Hızlı satış · ödeme", $"{total:N2} ₺") { Owner = this };
                if (pay.ShowDialog() != true || pay.PaymentMethod is null) return;
                paymentMethod = pay.PaymentMethod;
            }
            // Veresiye/bakiye ödemesi bir müşteriye yazılır; müşteri seçilmezse satış yapılmaz.
            long? saleCustomerId = null;
            if (paymentMethod is "credit" or "balance")
            {
                var pick = CreateCustomerPicker();
                if (pick.ShowDialog() != true || pick.SelectedCustomerId is not { } cid)
                {
                    StatusError($"{PayLabel(paymentMethod)} ödemesi için müşteri seçilmedi — satış yapılmadı.");
                    return;
                }
                saleCustomerId = cid;
            }
            // Anonymous objects with camelCase property names form the JSON body of the order
            // request.
            var items = dlg.Items.Select(i => new
                { productId = i.ProductId, name = i.Name, quantity = i.Quantity, unitPrice = i.UnitPrice }).ToList();
            // The order is created with table 0 and no customer. The customer picked for credit or
            // balance goes only into the pay request below.
            var orderResp = await Http.PostAsJsonAsync("/api/local/orders",
                new { tableId = 0L, customerId = (long?)null, items });
            if (!orderResp.IsSuccessStatusCode)
            {
                var err = await orderResp.Content.ReadFromJsonAsync<ErrorDto>(Json);
                StatusError("Hızlı satış başarısız: " + (err?.Error ?? "sipariş oluşturulamadı"));
                return;
            }
            // A successful status alone is not enough: the body must parse and carry a positive
            // Id, because that Id forms the pay and receipt URLs.
            var created = await orderResp.Content.ReadFromJsonAsync<QuickSaleOrderDto>(Json);
            if (created is null || created.Id <= 0)
            {
                StatusError("Hızlı satış başarısız: sipariş yanıtı okunamadı.");
                return;
            }
            // Payment is a second request. If it fails, the order already exists unpaid, so the
            // message points to where it can still be collected.
            var pr = await Http.PostAsJsonAsync($"/api/local/orders/{created.Id}/pay",
                new { method = paymentMethod, customerId = saleCustomerId });
            if (!pr.IsSuccessStatusCode)
            {
                StatusError($"Hızlı satış: sipariş #{created.Id} oluştu ama tahsilat başarısız — Adisyonlar'dan tahsil edin.");
                return;
            }
            // The receipt is requested only after payment succeeds. Its StatusNote is appended to
            // the final status line.
            var printed = await PostReceiptAsync($"/api/local/orders/{created.Id}/receipt");
            NotifyAutomaticPrint(printed, "Hızlı satış fişi");
            var printNote = printed.StatusNote;
            // Özet sunucunun döndürdüğü satırlardan; yanıtta satır yoksa
            // diyalogdaki satırlardan çıkarılır.
            var fromCreated = created.Items is { Count: > 0 } full
                ? OrderLineSummary.Describe(full.Select(i => new OrderLineSummaryItem(i.Name, i.Quantity)), "boş adisyon")
                : OrderLineSummary.Describe(dlg.Items.Select(i => new OrderLineSummaryItem(i.Name, i.Quantity)), "boş adisyon");
            // The same total and payment label go to both the status bar and the activity feed.
            Status($"Hızlı satış tamam: {fromCreated} · {total:N2} ₺ ({PayLabel(paymentMethod)}){printNote}.");
            Feed($"Hızlı satış: {fromCreated} [ Toplam: ₺{total:N2} · {PayLabel(paymentMethod)} ]", "money", "sale.quick");
        }
        catch { SetConn(false); }
    }

    /// <summary>Ödeme yöntemi kodu — özellikle "mixed" için kullanıcı okunur etiket.</summary>
    private static string PayLabel(string method) => method switch
    {
        "cash" => "Nakit",
        "card" => "Kart",
        "balance" => "Bakiye",
        "transfer" => "Havale/EFT",
        "credit" => "Veresiye",
        "other" => "Diğer",
        "mixed" => "Karma (nakit+kart)",
        _ => method
    };

    // ─────────── masa aktarım ───────────

    private void OnSelMoreActions(object sender, RoutedEventArgs e)
    {
        // Birleştirme hedef seçimi bekliyorsa aynı buton vazgeçer.
        if (_transferFromSessionId != null)
        {
            CancelTransferMode();
            Status("");
            return;
        }
        SelMorePopup.IsOpen = !SelMorePopup.IsOpen;
    }

    /// <summary>Bir popup öğesi seçilince menü kendini kapatır.</summary>
    private void OnSelMoreActionChosen(object sender, RoutedEventArgs e) => SelMorePopup.IsOpen = false;

    /// <summary>
    /// A tap on this button toggles move mode. It does nothing without the session.transfer
    /// permission, and a second tap cancels the mode.
    /// </summary>
    private void OnMoveTable(object sender, RoutedEventArgs e)
    {
        if (!Can("session.transfer")) return;
        // Kaynak modunu kapat (Vazgeç).
        if (_moveFromSessionId != null)
        {
            CancelMoveMode();
            Status("");
            return;
        }
        // Birleştirme moduyla aynı anda açık kalmaz.
        CancelTransferMode();
        // With no table selected, or a selected table that has no session, the mode is not
        // entered.
        if (CurrentSession() is not { } from) return;
        _moveFromSessionId = from;
        BtnMasaTasi.Content = "Vazgeç";
        Status("Taşımak için boş bir masaya dokunun.");
    }

    /// <summary>
    /// Mirrors OnMoveTable for merge mode. It also relabels BtnSelMore, so that button can cancel
    /// the mode too (see OnSelMoreActions).
    /// </summary>
    private void OnTransferInto(object sender, RoutedEventArgs e)
    {
        if (!Can("session.transfer")) return;
        // Kaynak modunu kapat (Vazgeç).
        if (_transferFromSessionId != null)
        {
            CancelTransferMode();
            Status("");
            return;
        }
        // Taşıma moduyla aynı anda açık kalmaz.
        CancelMoveMode();
        if (CurrentSession() is not { } from) return;
        _transferFromSessionId = from;
        BtnHesapAktar.Content = "Vazgeç";
        BtnSelMore.Content = "Vazgeç";
        Status("Birleştirmek veya yer değiştirmek için DOLU bir masaya dokunun.");
    }

    /// <summary>
    /// Clears both modes. A move-mode cancel always falls through to the merge cancel, so one call
    /// resets every pending table action.
    /// </summary>
    private void CancelMoveMode()
    {
        if (_moveFromSessionId != null)
        {
            _moveFromSessionId = null;
            BtnMasaTasi.Content = "Hesabı Aktar";
        }
        CancelTransferMode();
    }

    private void CancelTransferMode()
    {
        // The early return keeps the button labels unchanged when merge mode is not active.
        if (_transferFromSessionId == null) return;
        _transferFromSessionId = null;
        BtnHesapAktar.Content = "Masa Değiştir";
        BtnSelMore.Content = "Diğer";
    }

    /// <summary>
    /// Looks up the selected table by Id in the current _tables list. It returns null when nothing
    /// is selected, the table is missing from the list, or the table has no session.
    /// </summary>
    private long? CurrentSession()
    {
        if (_selectedTableId is not long tableId) return null;
        var item = _tables.FirstOrDefault(x => x.Id == tableId);
        return item?.SessionId;
    }

    /// <summary>
    /// After reloading the tables, the selection is matched again by Id rather than by the old
    /// object. If the table is gone from the list, SelectAsync is not called.
    /// </summary>
    private async Task RefreshSelectionAsync()
    {
        await LoadTablesAsync();
        if (_selectedTableId is { } keepId)
        {
            var item = _tables.FirstOrDefault(x => x.Id == keepId);
            if (item is not null) await SelectAsync(item);
        }
    }

    // ─────────── bekleyen müşteri ───────────

    private async void OnAddWaiting(object sender, RoutedEventArgs e)
    {
        var name = WaitName.Text?.Trim();
        // A blank or whitespace-only name is rejected before any request is sent.
        if (string.IsNullOrWhiteSpace(name)) { StatusError("Bekleyen müşteri için ad gerekli."); return; }
        try
        {
            // A blank phone is sent as null. The party size falls back to 2 when the field has no
            // value and is cast to int.
            var resp = await Http.PostAsJsonAsync("/api/local/waiting", new
            {
                customerName = name,
                phone = string.IsNullOrWhiteSpace(WaitPhone.Text) ? null : WaitPhone.Text.Trim(),
                partySize = (int)(WaitParty.Value ?? 2),
                note = (string?)null,
            });
            if (!resp.IsSuccessStatusCode)
            {
                StatusError("Sıraya eklenemedi: " + await ServerErrorAsync(resp, "işlem reddedildi"));
                return;
            }
            WaitName.Text = ""; WaitPhone.Text = "";
            // Clearing the signature makes the next load rebuild the waiting list instead of
            // treating it as unchanged. The same applies to _devicesSig, _reservationsSig and _kitchenSig below.
            _waitSig = "";
            Status("Sıraya eklendi: " + name);
            await LoadReservationsAsync();
        }
        catch (ModuleSwitchedOffException) { await OnModuleSwitchedOffAsync(); }
        catch { SetConn(false); }
    }

    /// <summary>
    /// These three handlers differ only in the path verb and the status text. For example, no-show
    /// sends PUT /api/local/waiting/{id}/no-show with no body.
    /// </summary>
    private async void OnWaitingSeat(object sender, RoutedEventArgs e) => await WaitingTransitionAsync(sender, "seat", "oturtuldu");
    private async void OnWaitingCancel(object sender, RoutedEventArgs e) => await WaitingTransitionAsync(sender, "cancel", "iptal edildi");
    private async void OnWaitingNoShow(object sender, RoutedEventArgs e) => await WaitingTransitionAsync(sender, "no-show", "gelmedi olarak işaretlendi");

    private async Task WaitingTransitionAsync(object sender, string verb, string label)
    {
        // The button's Tag must be a boxed long holding the waiting entry's Id; any other Tag
        // makes the click a no-op.
        if (sender is not Wpf.Ui.Controls.Button b || b.Tag is not long id) return;
        try
        {
            var resp = await Http.PutAsync($"/api/local/waiting/{id}/{verb}", null);
            if (!resp.IsSuccessStatusCode)
            {
                StatusError("Bekleyen müşteri güncellenemedi: " + await ServerErrorAsync(resp, "işlem reddedildi"));
                return;
            }
            _waitSig = "";
            Status("Bekleyen müşteri " + label + ".");
            await LoadReservationsAsync();
        }
        catch (ModuleSwitchedOffException) { await OnModuleSwitchedOffAsync(); }
        catch { SetConn(false); }
    }

    // ─────────── cihaz ───────────

    private async void OnDeviceAction(object sender, RoutedEventArgs e)
    {
        // The Tag holds the DeviceItem itself, so its state is the one captured when the list was
        // last drawn.
        if (sender is not Wpf.Ui.Controls.Button b || b.Tag is not DeviceItem d) return;
        try
        {
            // The return path runs only when the device is occupied and has a rental Id. Every
            // other case opens the rental dialog.
            if (d.Occupied && d.RentalId is long rid)
            {
                // Teslim alma: ücret düş + Boş'a al
                var rd = new ReturnDialog(d.Name) { Owner = this };
                if (rd.ShowDialog() != true || rd.Result is not { } rr) return;
                var r = await Http.PostAsJsonAsync($"/api/local/rentals/{rid}/return",
                    new { extraFee = rr.ExtraFee, condition = rr.ReturnCondition });
                if (!r.IsSuccessStatusCode)
                {
                    var m = await ServerErrorAsync(r, "cihaz uygun değil");
                    StatusError("Teslim alınamadı: " + m);
                    return;
                }
            }
            else
            {
                // Kiraya ver — müşteri adı/tutarı girilir (sonraki borç takibi için)
                var rd = new RentalDialog(d.Name) { Owner = this };
                if (rd.ShowDialog() != true || rd.Result is not { } rr) return;
                var r = await Http.PostAsJsonAsync("/api/local/rentals", new
                {
                    deviceId = d.Id,
                    customerName = rr.CustomerName,
                    amount = rr.Amount,
                    dueMinutes = rr.DueMinutes,
                    phone = rr.Phone,
                    idNumber = rr.IdNumber,
                });
                if (!r.IsSuccessStatusCode)
                {
                    var m = await ServerErrorAsync(r, "cihaz uygun değil");
                    StatusError("Kiralanamadı: " + m);
                    return;
                }
            }
            // Both branches end here. The devices signature is cleared before the reload so the
            // changed device row is rebuilt.
            _devicesSig = "";
            await LoadDevicesAsync();
            await LoadUnpaidAsync();   // az önce oluşan/kapanan kira satırı borç listesine yansısın
        }
        catch (ModuleSwitchedOffException) { await OnModuleSwitchedOffAsync(); }
        catch { SetConn(false); }
    }

    // ─────────── ödenmemiş (günlük borç takibi) ───────────

    private async void OnRentalMarkPaid(object sender, RoutedEventArgs e)
    {
        if (sender is not Wpf.Ui.Controls.Button b || b.Tag is not RentalItem r) return;
        try
        {
            // Tahsil edilen para açık vardiyanın kasasına düşer.
            if (!await EnsureShiftOpenAsync()) return;
            var d = new PayMethodDialog(r.Title + " · ödeme", r.AmountText) { Owner = this };
            // A cancelled dialog or a null method stops here, so no request is sent without a
            // chosen method.
            if (d.ShowDialog() != true || d.PaymentMethod is not { } method) return;
            var resp = await Http.PostAsJsonAsync(
                $"/api/local/rentals/{r.Id}/pay", new { method });
            if (!resp.IsSuccessStatusCode)
            {
                StatusError("Ödeme işaretlenemedi: " + await ServerErrorAsync(resp, "zaten ödenmiş olabilir"));
                return;
            }
            Status(r.Title + ": ödendi olarak işaretlendi.");
            await LoadUnpaidAsync();
        }
        catch (ModuleSwitchedOffException) { await OnModuleSwitchedOffAsync(); }
        catch { SetConn(false); }
    }

    // ─────────── rezervasyon ───────────

    private async void OnReservationCancel(object sender, RoutedEventArgs e)
    {
        if (sender is not Wpf.Ui.Controls.Button b || b.Tag is not ReservationItem r) return;
        // The cancel request is sent only after an explicit Yes; any other answer returns with no
        // change.
        if (System.Windows.MessageBox.Show(
                $"{r.Title} rezervasyonunu iptal etmek istediğinize emin misiniz?",
                "Rezervasyonu İptal Et",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
            return;
        try
        {
            // An empty JSON object is sent as the body; the reservation Id in the path is all that
            // identifies the action.
            var resp = await Http.PostAsJsonAsync($"/api/local/reservations/{r.Id}/cancel", new { });
            if (!resp.IsSuccessStatusCode)
            {
                StatusError("Rezervasyon iptal edilemedi: " + await ServerErrorAsync(resp, "işlem reddedildi"));
                return;
            }
            _reservationsSig = "";
            await LoadReservationsAsync();
            Status(r.Title + ": rezervasyon iptal edildi.");
        }
        catch { SetConn(false); }
    }

    private async void OnNewReservation(object sender, RoutedEventArgs e)
    {
        // _reservationBusy blocks a second dialog while the first is open or its request is in
        // flight. The finally block resets it on every exit, including a cancelled dialog.
        if (_reservationBusy) return;
        // One key is created per click and sent as mutationId. A single submission therefore
        // carries a single key.
        var idempotencyKey = Guid.NewGuid().ToString("N");
        _reservationBusy = true;
        try
        {
            // A null tables response becomes an empty list, so the dialog still opens with no
            // table choices.
            var tables = (await Http.GetFromJsonAsync<List<TableRow>>("/api/local/tables", Json) ?? [])
                .Select(d => new TableRef(d.Id, d.Name)).ToList();
            var dlg = new ReservationDialog(tables) { Owner = this };
            if (dlg.ShowDialog() != true || dlg.Result is not { } r) return;
            var resp = await Http.PostAsJsonAsync("/api/local/reservations",
                new { tableId = r.TableId, customerName = r.CustomerName,
                      phone = r.Phone, reservedAt = r.ReservedAt,
                      partySize = r.PartySize, note = r.Note,
                      durationMinutes = r.DurationMinutes,
                      mutationId = idempotencyKey });
            if (!resp.IsSuccessStatusCode)
            {
                StatusError("Rezervasyon eklenemedi: " + await ServerErrorAsync(resp, "çakışma veya geçersiz zaman"));
                return;
            }
            _reservationsSig = "";
            await LoadReservationsAsync();
            Status($"Rezervasyon eklendi: {r.CustomerName} ({r.DurationMinutes} dk)");
        }
        catch { SetConn(false); }
        finally { _reservationBusy = false; }
    }

    private async void OnReservationEdit(object sender, RoutedEventArgs e)
    {
        if (sender is not Wpf.Ui.Controls.Button b || b.Tag is not ReservationItem r) return;
        try
        {
            var tables = await Http.GetFromJsonAsync<List<TableRow>>("/api/local/tables", Json) ?? [];
            // The draft is filled from the list item, with Title used as the customer name, so the
            // dialog opens on the current values.
            var current = new ReservationDraft(
                r.TableId, r.Title, r.Phone, r.PartySize,
                r.ReservedAt, r.DurationMinutes, r.Note);
            var dlg = new ReservationDialog(tables.Select(row => new TableRef(row.Id, row.Name)).ToList(),
                current)
            { Owner = this };
            if (dlg.ShowDialog() != true || dlg.Result is not { } v) return;
            var resp = await Http.PutAsJsonAsync($"/api/local/reservations/{r.Id}", new
            {
                tableId = v.TableId,
                customerName = v.CustomerName,
                phone = v.Phone,
                reservedAt = v.ReservedAt,
                partySize = v.PartySize,
                note = v.Note,
                durationMinutes = v.DurationMinutes,
            });
            if (!resp.IsSuccessStatusCode)
            {
                StatusError("Rezervasyon güncellenemedi: " + await ServerErrorAsync(resp, "çakışma veya geçersiz bilgi"));
                return;
            }
            _reservationsSig = "";
            await LoadReservationsAsync();
            Status("Rezervasyon güncellendi: " + v.CustomerName);
        }
        catch (Exception ex) { SetConn(false); StatusError("Rezervasyon güncellenemedi: " + ex.Message); }
    }

    private async void OnReservationSeat(object sender, RoutedEventArgs e)
    {
        if (sender is not Wpf.Ui.Controls.Button b || b.Tag is not ReservationItem r) return;
        try
        {
            // Sunulabilir tarifeler, güncel etkin ücret ve asgari ücretleriyle.
            var snap = await FetchSnapshotAsync();
            var tariffs = new List<TariffOption>();
            // A tariff is offered only if OfferableFor accepts the category of the reservation's
            // table. The category is null when that table is not in _tables.
            foreach (var t in (snap?.Tariffs ?? new()).Where(t => t.OfferableFor(_tables.FirstOrDefault(x => x.Id == r.TableId)?.CategoryId)))
            {
                // Rates are fetched one tariff at a time, so the dialog waits for one request per
                // offered tariff.
                var rate = await FetchTariffRateAsync(t.Id);
                tariffs.Add(new TariffOption(
                    t.Id, t.Name, t.HourlyRate, rate?.EffectiveRate, rate?.EffectiveMinCharge));
            }
            // The opening-quote callback ignores its second argument and always quotes against
            // this reservation's table.
            var tdlg = new TariffDialog(r.Title, tariffs) { Owner = this, StationToken = _stationToken,
                OpeningQuote = new OpeningQuoteProvider(
                    (tariff, _, minutes, amount) => QuoteOpeningTimeAsync(r.TableId, tariff, minutes, amount)) };
            if (tdlg.ShowDialog() != true || tdlg.Result is not { } tr) return;
            var resp = await Http.PostAsJsonAsync($"/api/local/reservations/{r.Id}/seat", new
            {
                tariffId = tr.TariffId,
                plannedMinutes = tr.PlannedMinutes,
                prepaidAmount = tr.PrepaidAmount,
                prepaidMethod = tr.PrepaidMethod,
                timeBudgetAmount = tr.TimeBudgetAmount,
                customerId = tr.CustomerId,
            });
            if (!resp.IsSuccessStatusCode)
            {
                // The server's error text is shown on the regular status line.
                Status("Müşteri oturtulamadı: " + await ServerErrorAsync(resp, "masa uygun olmayabilir"));
                return;
            }
            _reservationsSig = "";
            await LoadReservationsAsync();
            Status(r.Title + ": masaya oturtuldu.");
        }
        catch { SetConn(false); }
    }

    // ─────────── mutfak istasyonu ───────────

    private async void OnKitchenAction(object sender, RoutedEventArgs e)
    {
        // Once the kitchen gate refuses requests, every kitchen button is a no-op.
        if (!_kitchenGate.CanRequest) return;
        if (sender is not Wpf.Ui.Controls.Button b || b.Tag is not KitchenItem item) return;
        // Gelen kutusundan düşen sipariş satırı ayrı yoldan tamamlanır.
        if (item.InboxItemId is { } inboxId)
        {
            // Inbox rows are completed by CompleteInboxOrderFromKitchenAsync and never reach the
            // status endpoint.
            await CompleteInboxOrderFromKitchenAsync(inboxId);
            return;
        }
        // A pending item moves to preparing; any other status moves to ready. So two taps on a
        // pending item walk it through both steps.
        var next = item.Status == "pending" ? "preparing" : "ready";
        try
        {
            using var resp = await Http.PostAsJsonAsync($"/api/local/kitchen/items/{item.Id}/status", new { status = next });
            // 403: mutfak çağrıları kilitlenir.
            if (resp.StatusCode == HttpStatusCode.Forbidden)
            {
                // A 403 latches the kitchen calls and returns without a reload.
                LatchKitchenForbidden($"POST /api/local/kitchen/items/{item.Id}/status");
                return;
            }
            // Any response other than 403 marks the kitchen signature stale and reloads, whether
            // or not the request succeeded.
            _kitchenSig = KitchenSignatureStale;
            await LoadKitchenAsync();
        }
        catch { SetConn(false); }
    }

    /// <summary>
    /// Each click changes the stock by exactly one unit, up or down.
    /// </summary>
    private async void OnStockPlus(object sender, RoutedEventArgs e) => await AdjustStock(sender, 1);
    private async void OnStockMinus(object sender, RoutedEventArgs e) => await AdjustStock(sender, -1);
}
