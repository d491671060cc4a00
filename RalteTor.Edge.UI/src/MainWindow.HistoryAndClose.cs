/*
 * Drives the main window's closed-session history list, its order-line edit buttons and its
 * session-closing actions against the local API over the shared `Http` client. History loads in
 * pages. A cursor, a hidden-voided counter and a busy flag are kept in fields between calls, and
 * the load-more and show-voided handlers both go through `LoadHistoryAsync`. Removing a line and
 * decreasing one share a single approval step whose result is an empty string, a PIN or null.
 * Local closes post to the session close endpoint, print the receipt, reload the tables and
 * reselect the same table. Remote closes go through an approver dialog whose callback posts the
 * close and repeats the post while the cloud is unreachable and the cashier asks to retry.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using RalteTor.Edge.Shared;
using Button = Wpf.Ui.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using TextBox = Wpf.Ui.Controls.TextBox;

namespace RalteTor.Edge.UI;

public partial class MainWindow : FluentWindow
{
    /// <summary>
    /// Fills `_history` for one table. With `append` false it resets the list and cursor and
    /// fetches the newest page. With `append` true it passes the stored cursor as `before` and adds
    /// the next page under the rows already shown.
    /// </summary>
    private async Task LoadHistoryAsync(TableItem it, bool append)
    {
        // A call made while a load is still awaiting is dropped, not queued, so a double click on
        // "more" can't fetch the same page twice.
        if (_historyBusy)
        {
            return;
        }

        // The flag is set and the button disabled before the first await, so a re-entrant click on
        // the UI thread already sees them.
        _historyBusy = true;
        BtnHistoryMore.IsEnabled = false;
        try
        {
            if (!append)
            {
                _history.Clear();
                _historyCursor = null;
                BtnHistoryMore.Visibility = Visibility.Collapsed;
                HistoryEmpty.Text = "Yükleniyor…";
                HistoryEmpty.Visibility = Visibility.Visible;
            }

            // The cursor is opaque text from the server, so it is escaped before going into the
            // query string.
            var url = $"/api/local/tables/{it.Id}/history?limit={HistoryPageSize}";
            if (append && !string.IsNullOrEmpty(_historyCursor))
            {
                url += $"&before={Uri.EscapeDataString(_historyCursor)}";
            }

            var r = await Http.GetAsync(url);
            if (!r.IsSuccessStatusCode)
            {
                // A failing response leaves any rows from earlier pages in place. The flag
                // returned by `DescribeEndpointFailureAsync` picks between an "endpoint not
                // available" text and the server's message.
                var (missing, message) = await DescribeEndpointFailureAsync(r, "bilinmeyen hata");
                HistoryEmpty.Text = missing ? "Geçmiş hesaplar bu sürümde henüz yok." : "Geçmiş okunamadı: " + message;
                HistoryEmpty.Visibility = Visibility.Visible;
                return;
            }

            // A null page body is treated as a page with no items and no cursor.
            var page = await r.Content.ReadFromJsonAsync<TableHistoryPageDto>(Json);
            var showVoided = HistoryShowVoided.IsChecked == true;
            var hidden = 0;
            // Voided rows are counted instead of added when the checkbox is off. Toggling the
            // checkbox triggers a full reload, so the list never mixes the two modes.
            foreach (var dto in page?.Items ?? [])
            {
                var row = TableHistoryVm.From(dto);
                if (row.IsVoided && !showVoided)
                {
                    hidden++;
                    continue;
                }

                _history.Add(row);
            }

            // The hidden count accumulates over appended pages and restarts on a fresh load. For
            // example, 2 hidden on page one and 3 on page two give a note of 5.
            _historyHiddenVoided = append ? _historyHiddenVoided + hidden : hidden;

            HistoryVoidedNote.Text = _historyHiddenVoided > 0
                ? $"{_historyHiddenVoided} iade/iptal kaydı gizli — göstermek için yukarıdaki kutuyu işaretleyin."
                : string.Empty;
            HistoryVoidedNote.Visibility = _historyHiddenVoided > 0 ? Visibility.Visible : Visibility.Collapsed;

            _historyLoadedFor = it.Id;
            // Paging stops when the server sends no cursor or repeats the previous one, so a
            // cursor that doesn't advance can't keep the "more" button alive forever. For example,
            // previous "x" and next "x" hide the button.
            var previousCursor = _historyCursor;
            _historyCursor = page?.NextBefore;
            var hasMore = !string.IsNullOrEmpty(_historyCursor) && _historyCursor != previousCursor;
            BtnHistoryMore.Visibility = hasMore ? Visibility.Visible : Visibility.Collapsed;

            // This text only shows when no rows were kept at all, counting rows from earlier
            // appended pages too.
            HistoryEmpty.Text = "Bu masada kapanmış hesap yok.";
            HistoryEmpty.Visibility = _history.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch
        {
            // Any exception from the request or from JSON parsing lands here, and rows already
            // added stay in the list.
            HistoryEmpty.Text = "Geçmiş okunamadı (bağlantı).";
            HistoryEmpty.Visibility = Visibility.Visible;
        }
        finally
        {
            // The button is re-enabled even when it was just collapsed. Visibility, not
            // `IsEnabled`, is what hides it when there are no more pages.
            _historyBusy = false;
            BtnHistoryMore.IsEnabled = true;
        }
    }

    /// <summary>
    /// The row view model travels in the button's `Tag`, and any other sender is ignored. The
    /// inspect dialog is modal and owned by this window.
    /// </summary>
    private void OnTimelineInspect(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: TimelineVm row })
        {
            return;
        }

        var dialog = new TimelineInspectDialog(
            row.ActionLabel, row.Description, row.At, row.Amount, row.UserName, row.Via, row.PayloadJson)
        {
            Owner = this
        };
        dialog.ShowDialog();
    }

    // "Daha fazla" — bir önceki sayfanın imleciyle sonraki sayfayı getirir.
    private async void OnHistoryLoadMore(object sender, RoutedEventArgs e)
    {
        // Load-more needs a selected table that is still in `_tables`, and it continues from
        // whatever cursor the last load left.
        if (_selectedTableId is not long id)
        {
            return;
        }

        var it = _tables.FirstOrDefault(t => t.Id == id);
        if (it is not null)
        {
            await LoadHistoryAsync(it, true);
        }
    }

    // "Göster" (iptal/iade satırları) — tercih değişince geçmiş baştan yeniden yüklenir.
    private async void OnHistoryShowVoidedChanged(object sender, RoutedEventArgs e)
    {
        // `IsLoaded` keeps the checkbox's initial state change during window start-up from sending
        // a history request.
        if (!IsLoaded || _selectedTableId is not long id)
        {
            return;
        }

        var it = _tables.FirstOrDefault(t => t.Id == id);
        if (it is not null)
        {
            await LoadHistoryAsync(it, false);
        }
    }

    private void OnHistoryRowOpen(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border { Tag: TableHistoryVm row })
        {
            return;
        }

        // The detail dialog gets the shared HTTP client and the session id so it can fetch more on
        // its own. Two arguments are passed as null.
        var dialog = new SessionDetailDialog(Http, row.SessionId, row.Title, null, row.DetailText, null) { Owner = this };
        dialog.ShowDialog();
    }

    private async void OnHistoryReprint(object sender, RoutedEventArgs e)
    {
        // The print button is disabled during the await so a second click can't print a duplicate
        // receipt. `finally` re-enables it whether printing succeeded or threw.
        if (sender is not ButtonBase { Tag: TableHistoryVm row })
        {
            return;
        }

        ((ButtonBase)sender).IsEnabled = false;
        try
        {
            // `outcome.Printed` decides between the normal status plus a feed entry and an error
            // status. The note text from the print outcome is appended in both cases.
            var outcome = await PrintOnRequestAsync($"/api/local/sessions/{row.SessionId}/receipt", $"Hesap #{row.SessionId} fişi");
            if (outcome.Printed)
            {
                Status($"Hesap #{row.SessionId}{outcome.StatusNote}");
                Feed($"Hesap #{row.SessionId}: fiş yeniden yazdırıldı", "order", "order.receipt");
            }
            else
            {
                StatusError($"Hesap #{row.SessionId}{outcome.StatusNote}");
            }
        }
        finally
        {
            ((ButtonBase)sender).IsEnabled = true;
        }
    }

    private static bool CanEditOrderLines() => true;

    /// <summary>
    /// Returns an empty string when the session holds "order.remove" and no PIN is needed. It
    /// returns the entered PIN when a manager approves, and null when the prompt is cancelled or
    /// left blank. Callers treat only null as "abort".
    /// </summary>
    private string? AskLineRemovalApproval(Window? owner = null)
    {
        // "order.remove" yetkisine sahip oturum PIN sormadan çıkarabiliyor.
        if (Can("order.remove"))
        {
            return string.Empty;
        }

        // The PIN dialog is parented to the explicit owner, else the active window, else this
        // window, so it opens over whatever window started the removal.
        var parent = owner
            ?? System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
            ?? this;
        var approval = PinDialog.AskApproval(
            parent,
            ApprovalPromptSite.MasaSiparis,
            "Ürün silmek için yönetici onay PIN'i girin",
            false,
            true);
        return string.IsNullOrWhiteSpace(approval) ? null : approval;
    }

    private async void OnOrderLineRemove(object sender, RoutedEventArgs e)
    {
        // A display line can group several order items (`MemberItems`). Each is removed with its
        // own request, in order, using the same approval PIN.
        if (sender is not ButtonBase { Tag: OrderLineVm line })
        {
            return;
        }

        var approvalPin = AskLineRemovalApproval(this);
        if (approvalPin is null)
        {
            return;
        }

        ((ButtonBase)sender).IsEnabled = false;
        try
        {
            var removedQuantity = 0;
            foreach (var member in line.MemberItems)
            {
                var memberLabel = OrderLineSummary.Line(line.Name, member.Quantity);
                if (!await RemoveOrderLineAsync(member.OrderId, member.ItemId, "masa paneli", memberLabel, approvalPin))
                {
                    // The loop stops at the first failed removal, so later members are left
                    // untouched.
                    break;
                }

                removedQuantity += member.Quantity;
            }

            // The three outcomes compare removed units with the line total. For example, members
            // of 2 and 1 where the second fails give 2 removed and 1 left, which is reported as a
            // partial removal.
            if (removedQuantity == 0)
            {
                StatusError(line.Name + ": adisyondan çıkarılamadı.");
            }
            else if (removedQuantity < line.Quantity)
            {
                StatusError($"{line.Name}: {removedQuantity} adet çıkarıldı, {line.Quantity - removedQuantity} adet çıkarılamadı. Adisyonu kontrol edin.");
            }
            else
            {
                Status(OrderLineSummary.Line(line.Name, line.Quantity) + " adisyondan çıkarıldı (stok iade edildi).");
            }
            // The panel is refreshed after every outcome so the grouped line reflects what the
            // server actually kept.
            await RefreshSelectionAsync();
        }
        finally
        {
            ((ButtonBase)sender).IsEnabled = true;
        }
    }

    private async void OnOrderLineDecrease(object sender, RoutedEventArgs e)
    {
        if (sender is not ButtonBase { Tag: OrderLineVm line })
        {
            return;
        }

        // Azaltma, satırı tamamen kaldırmakla aynı yetki eşiğine bağlı.
        var approvalPin = AskLineRemovalApproval(this);
        if (approvalPin is null)
        {
            return;
        }

        ((ButtonBase)sender).IsEnabled = false;
        try
        {
            // Decrease always removes a single unit of this one order item. An empty approval
            // string (permission held) is sent as a null `managerPin` rather than as "".
            var r = await Http.PostAsJsonAsync(
                $"/api/local/orders/{line.OrderId}/items/{line.ItemId}/decrease",
                new { quantity = 1, managerPin = approvalPin.Length > 0 ? approvalPin : null });
            if (!r.IsSuccessStatusCode)
            {
                StatusError(line.Name + ": adet azaltılamadı — " + await ServerErrorAsync(r, "adisyon uygun değil"));
                await RefreshSelectionAsync();
                return;
            }

            // The message is built from the quantity read before the request. For example, 3 gives
            // "3 → 2"; 1 gives remaining 0, so the line is reported as removed entirely.
            var remaining = line.Quantity - 1;
            var message = remaining > 0
                ? $"{OrderLineSummary.Line(line.Name, 1)} çıkarıldı (adet {line.Quantity} → {remaining})"
                : OrderLineSummary.Line(line.Name, line.Quantity) + " adisyondan çıkarıldı";
            Status(message + ".");
            Feed(message, "order", "order.item_removed");
            await RefreshSelectionAsync();
        }
        catch
        {
            // A thrown request marks the connection as down and still refreshes, since the server
            // may or may not have applied the decrease.
            SetConn(false);
            StatusError(line.Name + ": adet azaltılamadı (bağlantı). Adisyonu kontrol edin.");
            await RefreshSelectionAsync();
        }
        finally
        {
            ((ButtonBase)sender).IsEnabled = true;
        }
    }

    private async void OnOrderLineIncrease(object sender, RoutedEventArgs e)
    {
        if (sender is not ButtonBase { Tag: OrderLineVm line })
        {
            return;
        }

        // Increasing needs a selected, occupied table. The check is repeated against `_tables`
        // because the selection id can point at a table that has since closed.
        if (_selectedTableId is not long id)
        {
            StatusError("Sipariş eklemek için açık bir masa seçin.");
            return;
        }

        var it = _tables.FirstOrDefault(x => x.Id == id);
        if (it is null || !it.Occupied)
        {
            StatusError("Sipariş eklemek için açık bir masa seçin.");
            return;
        }

        if (!line.CanIncrease)
        {
            return;
        }

        ((ButtonBase)sender).IsEnabled = false;
        try
        {
            // An increase posts a new one-unit item with the same product, name and unit price,
            // rather than editing the existing item's quantity.
            var r = await Http.PostAsJsonAsync(
                $"/api/local/orders/{line.OrderId}/items",
                new { productId = line.ProductId, name = line.Name, quantity = 1, unitPrice = line.UnitPrice });
            if (!r.IsSuccessStatusCode)
            {
                StatusError(line.Name + ": adet artırılamadı — " + await ServerErrorAsync(r, "adisyon uygun değil"));
                await RefreshSelectionAsync();
                return;
            }

            var itemLabel = OrderLineSummary.Line(line.Name, 1);
            Status($"{it.Name}: {itemLabel} eklendi (₺{line.UnitPrice:N2}).");
            Feed($"{it.Name}: Oturum hesabına {itemLabel} eklendi (₺{line.UnitPrice:N2})", "order", "order.item_added");
            await RefreshSelectionAsync();
        }
        catch
        {
            SetConn(false);
            StatusError(line.Name + ": adet artırılamadı (bağlantı). Adisyonu kontrol edin.");
            await RefreshSelectionAsync();
        }
        finally
        {
            ((ButtonBase)sender).IsEnabled = line.CanIncrease;
        }
    }

    /// <summary>
    /// Free close runs in this order: QR-order confirmation, long-open approval when the session is
    /// too old, the free-close dialog, then the close request. Cancelling any step returns without
    /// posting.
    /// </summary>
    private async void OnFreeClose(object sender, RoutedEventArgs e)
    {
        CancelMoveMode();
        if (_selectedTableId is not long id)
        {
            return;
        }

        var it = _tables.FirstOrDefault(x => x.Id == id);
        if (it is null || !it.Occupied || it.SessionId is not long sid)
        {
            StatusError("Ücretsiz kapatma için açık (yerel) bir oturum seçin.");
            return;
        }

        string? longOpenManagerPin = null;
        if (!await ConfirmCloseWithPreparingQrOrdersAsync(sid, it.Name))
        {
            return;
        }

        // The long-open check only applies when a start time is known. Its manager PIN is kept so
        // the free-close dialog can skip asking for another one.
        if (it.StartedAt is { } started
            && LongOpenSessionGuard.IsLongOpen(started, DateTimeOffset.UtcNow))
        {
            var elapsed = LongOpenSessionGuard.CalendarElapsed(started, DateTimeOffset.UtcNow);
            var warning = LongOpenSessionGuard.FormatWarningBody(it.Name, it.Id, elapsed, it.RunningTotal);
            var needsApproverPin = await LongOpenApproverPinNeededAsync();
            var (approved, managerPin) = await PromptLongOpenApprovalAsync(
                warning, "Bu hesap çok uzun süredir açık", it, needsApproverPin);
            if (!approved)
            {
                return;
            }

            longOpenManagerPin = managerPin;
        }

        // The dialog asks for a PIN only when the user lacks "session.free" and no long-open PIN
        // was obtained.
        var needsPin = !Can("session.free")
            && string.IsNullOrWhiteSpace(longOpenManagerPin);
        var dlg = new FreeCloseDialog(it.Name, it.RunningTotal, needsPin, it.PaidSoFar) { Owner = this };
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // A PIN typed in the dialog takes precedence over the long-open PIN as `managerPin`.
            // The long-open PIN is also sent in its own field.
            var approvalPin = !string.IsNullOrWhiteSpace(dlg.Pin) ? dlg.Pin : longOpenManagerPin;
            var r = await Http.PostAsJsonAsync(
                $"/api/local/sessions/{sid}/close",
                new { free = true, reason = dlg.Reason, managerPin = approvalPin, longOpenManagerPin });
            if (!r.IsSuccessStatusCode)
            {
                var err = await SafeReadAsync<ErrorDto>(r);
                // The server can still demand long-open approval, for example when the local clock
                // check didn't trigger. That gets one retry with a PIN-required prompt, and a
                // second refusal ends with an error.
                if (err?.Code == "long_open_approval_required" || err?.RequiresManagerApproval == true)
                {
                    var target = ResolveTableForLongOpenError(err, it);
                    var (retryApproved, retryPin) = await PromptLongOpenApprovalAsync(
                        err?.Error ?? "Bu hesap çok uzun süredir açık",
                        err?.Title,
                        target,
                        true);
                    if (!retryApproved)
                    {
                        return;
                    }

                    // On the retry, the new PIN fills `longOpenManagerPin` and also fills
                    // `managerPin` unless the dialog supplied one.
                    r = await Http.PostAsJsonAsync(
                        $"/api/local/sessions/{sid}/close",
                        new
                        {
                            free = true,
                            reason = dlg.Reason,
                            managerPin = !string.IsNullOrWhiteSpace(dlg.Pin) ? dlg.Pin : retryPin,
                            longOpenManagerPin = retryPin
                        });
                    if (!r.IsSuccessStatusCode)
                    {
                        StatusError("Ücretsiz kapatılamadı: " + await ServerErrorAsync(r, "yönetici PIN / yetki"));
                        return;
                    }
                }
                else
                {
                    // Other refusals show the server's error text, falling back to a generic
                    // PIN/permission hint.
                    var detail = !string.IsNullOrWhiteSpace(err?.Error) ? err.Error : "yönetici PIN / yetki";
                    StatusError("Ücretsiz kapatılamadı: " + detail);
                    return;
                }
            }

            // The receipt is printed only after the close succeeded, and its note is folded into
            // the status and feed texts.
            var printNote = await PrintSessionReceiptAsync(sid);
            var (status, feed) = CheckoutMath.FormatFreeCloseMessages(it.Name, it.RunningTotal, it.PaidSoFar, printNote);
            Status(status);
            Feed(feed, "money", "session.closed");
            // Tables are reloaded and the same table is reselected by id, because the row objects
            // in `_tables` are replaced by the reload.
            await LoadTablesAsync();
            var refreshed = _tables.FirstOrDefault(x => x.Id == it.Id);
            if (refreshed is not null)
            {
                await SelectAsync(refreshed);
            }
        }
        catch
        {
            // On a thrown request the close may or may not have gone through, so the table list is
            // refreshed instead of assuming either result.
            SetConn(false);
            StatusError("Ücretsiz kapatılamadı (bağlantı).");
            await RefreshTablesSafeAsync();
        }
    }

    private async Task<string> PrintSessionReceiptAsync(long sessionId)
    {
        // Only the status note is returned, and the `Printed` flag is not looked at. Callers
        // append the note after their own text.
        var outcome = await PrintOnRequestAsync($"/api/local/sessions/{sessionId}/receipt", "Hesap fişi");
        return outcome.StatusNote;
    }

    /// <summary>
    /// Routes the main button by table state. A table carrying a remote-close cloud id goes to the
    /// remote close. An occupied plain local session goes to checkout, while open sales and
    /// friend-credit sessions go on below. An empty table is opened automatically or through the
    /// open-session dialog, depending on `_settings.AutoOpenSession` and the table being
    /// onlineable.
    /// </summary>
    private async void OnPrimaryAction(object sender, RoutedEventArgs e)
    {
        CancelMoveMode();
        if (_selectedTableId is not long id)
        {
            return;
        }

        var it = _tables.FirstOrDefault(x => x.Id == id);
        if (it is null)
        {
            return;
        }

        if (it.RemoteCloseCloudId is long cloudId)
        {
            await CloseRemoteSessionAsync(it, cloudId, it.RemoteCloseSnapshot);
            return;
        }

        if (it.Occupied)
        {
            if (it.SessionId is not long sid)
            {
                return;
            }

            // A plain local account is closed by the checkout (dialog, close request, receipt and
            // status); open sales and friend-credit closes go on below.
            if (!it.IsOpenSale && !FriendCreditSetup.NetUsageNeedsSetup(it.NetUsageBaseUnits, it.PayableBase))
            {
                await CheckoutSelectedAsync();
                return;
            }

            string? openSaleNote = null;
            if (it.IsOpenSale)
            {
                // An open sale without a table needs its own permission. Without it, the attempt
                // is blocked and logged to the feed as a warning.
                if (it.RemoteOpenSaleWithoutTable
                    && !Can("session.remote.openSale.withoutTable"))
                {
                    AuthFlow.ShowPermissionRequired("Ödeme noktalarının yetkisi olmadan harika alına ödeme alınamaz!");
                    Feed(it.Name + ": harika alış hesabı - yetkisiz ödeme engellendi", "warn",
                        "session.close.unauthorized_open_sale");
                    return;
                }

                // Null from `PromptText` means cancel. An empty note is accepted and sent as the
                // close note.
                var saleNote = PromptText("Hızlı satış notu (isteğe bağlı):", "Kapat", string.Empty);
                if (saleNote is null)
                {
                    return;
                }

                openSaleNote = saleNote;
            }

            // The QR-order confirmation and the generic close confirmation both run before any
            // approver or server call.
            if (!await ConfirmCloseWithPreparingQrOrdersAsync(sid, it.Name))
            {
                return;
            }

            if (!await ConfirmLocalSessionClose(it))
            {
                return;
            }
            if (FriendCreditSetup.NetUsageNeedsSetup(it.NetUsageBaseUnits, it.PayableBase))
            {
                // Friend-credit closes need an approver first. The PIN callback returns null for a
                // null request, and otherwise asks the chosen approver for their own PIN.
                var approver = FriendCreditApproverPicker.Pick(this, Can);
                if (approver is null)
                {
                    return;
                }
                switch (await FriendCreditSetup.CloseSessionAsync(
                    Http, sid, CustomerPickerAsync, approver,
                    req => req is null
                        ? Task.FromResult<PinDialog.ElevationModalResult?>(null)
                        : approver.Kind == FriendCreditApproverKind.Remote
                            ? ApproverSelfPinModal.AskAsync(this, approver.ApproverId!.Value, approver.ApproverName!, req)
                            : ApproverSelfPinModal.AskAsync(this, approver.ApproverId!.Value, approver.ApproverName!, req)))
                {
                    // Only `Done` prints, reports and falls through to the reload. `Unreachable`
                    // reports that the session stayed open, and any other outcome returns silently
                    // without reloading.
                    case FriendCreditSetup.CloseOutcome.Done:
                        var creditPrintNote = await PrintSessionReceiptAsync(sid);
                        var creditPaymentNote = it.Multipayment ? "Çoklu ödemeyle kapandı" : "Ödendi";
                        Status($"{it.Name}: {creditPaymentNote} (₺{it.RunningTotal:N2}){creditPrintNote}");
                        Feed($"Oturum #{sid} · ₺{it.RunningTotal:N2} {creditPaymentNote}");
                        break;
                    case FriendCreditSetup.CloseOutcome.Unreachable:
                        StatusError("RalteTor web'e ulaşılamadı — oturum KAPATILMADI. Bağlantı gelince tekrar deneyin.");
                        return;
                    default:
                        return;
                }

                await LoadTablesAsync();
                if (_tables.FirstOrDefault(x => x.Id == it.Id) is { } refreshed)
                {
                    await SelectAsync(refreshed);
                }

                return;
            }

            // Only open sales reach this point (other local accounts were closed by the checkout
            // above); their close posts the running total as the amount paid.
            if (it.IsOpenSale)
            {
                var r = await Http.PostAsJsonAsync(
                    $"/api/local/sessions/{sid}/close",
                    new { amountPaid = it.RunningTotal, note = openSaleNote });
                if (!r.IsSuccessStatusCode)
                {
                    StatusError("Harika alış hesabı kapatılamadı: " + await ServerErrorAsync(r, "açık satış kapanışı reddedildi"));
                    return;
                }
            }

            var printNote = await PrintSessionReceiptAsync(sid);
            var paymentNote = it.Multipayment ? "Çoklu ödemeyle kapandı" : "Ödendi";
            Status(it.IsOpenSale
                ? $"{it.Name}: Harika alış kaydedildi (₺{it.RunningTotal:N2}){printNote}"
                : $"{it.Name}: {paymentNote} (₺{it.RunningTotal:N2}){printNote}");
            Feed(it.IsOpenSale
                ? $"Harika alış oturumu #{sid} · ₺{it.RunningTotal:N2} kaydedildi"
                : $"Oturum #{sid} · ₺{it.RunningTotal:N2} {paymentNote}");
            await LoadTablesAsync();
            if (_tables.FirstOrDefault(x => x.Id == it.Id) is { } refreshedRow)
            {
                await SelectAsync(refreshedRow);
            }
        }
        else if (it.Onlineable && _settings.AutoOpenSession)
        {
            await OpenFromTileAsync(it, AutoOpenTriggerType.CashierRequest, showReplacedToast: false);
        }
        else
        {
            await OnOpenSessionAsync(it);
        }
    }

    /// <summary>
    /// Lists staff who can approve this kind of remote close ("free" or the other kind), shows a
    /// dialog where one of them enters their own code, and returns the first outcome the dialog
    /// accepts. It returns null when the list can't be fetched, is empty, or the dialog closes
    /// without success.
    /// </summary>
    private async Task<RemoteCloseOutcome?> CloseRemoteWithApprovalAsync(
        TableItem it, long cloudId, RemoteCloseBody body, string kind, bool lacksPermission = false)
    {
        var free = kind == "free";
        RemoteApproversResponse? response;
        try
        {
            response = await Http.GetFromJsonAsync<RemoteApproversResponse>(
                "/api/local/sessions/remote/approvers?kind=" + kind, Json);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            StatusError("Onaylayan listesi alınamadı: " + ex.Message);
            return null;
        }

        // A null response or null approver list becomes an empty list, which produces the "no
        // approver" error below.
        var approvers = (response?.Approvers ?? Array.Empty<RemoteApproverRow>())
            .Select(a => new ApproverOption(a.Id, a.Name, false))
            .ToList();
        if (approvers.Count == 0)
        {
            StatusError(free
                ? "Bu kasada web hesabı ikramını onaylayabilecek personel yok (ikram yetkisi ya da yönetici)."
                : "Bu kasada web hesabı iskontosunu onaylayabilecek personel yok (iskonto yetkisi ya da yönetici).");
            return null;
        }

        var codeGuidance = new ApprovalCodeGuidance(approvers.Select(a => a.Id), false);
        RemoteCloseOutcome? outcome = null;
        // `dialog` is declared before it is assigned so the callback can pass it as owner of the
        // cloud-retry dialog. The callback only runs after `ShowDialog`, when it is already set.
        RemoteApprovalDialog? dialog = null;
        // The hint about granting the permission is added only when approval prompts are disabled
        // and the caller flagged a missing permission.
        var message = $"{it.Name} · ₺{body.ExpectedGross:N2} — onaylayanı seçin, kendi onay kodunu girsin."
            + (!ApprovalPromptsContext.Enabled && lacksPermission
                ? "\nBu işlem için yetkiniz yok. Sürekli sorulmaması için rolünüze bu yetki verilebilir (Ayarlar → Personel & Yetkiler)."
                : string.Empty);
        dialog = new RemoteApprovalDialog(
            free ? "Web hesabı ikramı" : "Web hesabı iskontosu",
            message,
            approvers,
            async (approverId, code) =>
            {
                // Each attempt reuses the prepared body with the chosen approver and code filled
                // in through a `with` copy.
                var result = await SendRemoteCloseAsync(
                    it.Name, cloudId, body with { ApproverId = approverId, ApprovalCode = code }, dialog);
                var approverName = approvers.FirstOrDefault(a => a.Id == approverId)?.Name ?? "Onaylayan";
                switch (result.Code)
                {
                    // Approval failure codes return a failed attempt with a message, which keeps
                    // the dialog open for another try. Attempts left and wait time are appended
                    // when the server sent them.
                    case "APPROVAL_INVALID":
                        return new ApprovalAttempt(false, result.RemainingAttempts is int left
                            ? $"{result.Error} Kalan deneme: {left}."
                            : result.Error);
                    case "APPROVAL_LOCKED":
                        return new ApprovalAttempt(false, result.RetryAfterSeconds is int wait
                            ? result.Error + " Yaklaşık " + WaitText(wait) + " sonra tekrar deneyin."
                            : result.Error);
                    case "APPROVAL_CODE_NOT_SET":
                        return new ApprovalAttempt(false, codeGuidance.CodeNotSet(approverId, approverName));
                    case "APPROVAL_REQUIRED":
                        return new ApprovalAttempt(false, result.Error);
                    // Every other code, including success and other refusals, is stored as the
                    // method's result and closes the dialog as accepted.
                    default:
                        outcome = result;
                        return new ApprovalAttempt(true, null);
                }
            },
            null)
        {
            Owner = this
        };
        dialog.ShowDialog();
        return outcome;
    }

    /// <summary>
    /// Seconds of 60 or more round up to whole minutes: 61 gives "2 dk" and 60 gives "1 dk". Below
    /// that the value is shown in seconds, at least 1, so 0 gives "1 sn".
    /// </summary>
    private static string WaitText(int seconds)
    {
        if (seconds >= 60)
        {
            return $"{(int)Math.Ceiling(seconds / 60d)} dk";
        }

        return $"{Math.Max(1, seconds)} sn";
    }

    /// <summary>
    /// Repeats the same post, with the same body and close request id, only while the cloud is
    /// unreachable and the cashier picks retry in the modal. Any other code returns at once.
    /// Declining returns the last unreachable outcome marked `Abandoned`.
    /// </summary>
    private async Task<RemoteCloseOutcome> SendRemoteCloseAsync(
        string tableName, long cloudId, RemoteCloseBody body, Window owner)
    {
        RemoteCloseOutcome outcome;
        bool? retry;
        do
        {
            outcome = await PostRemoteCloseAsync(cloudId, body);
            if (outcome.Code != RemoteCloseOutcome.CloudUnreachable)
            {
                return outcome;
            }

            // An unreachable result leaves the close uncertain, so each one is logged with the
            // table, cloud id, request id and HTTP status before the cashier is asked.
            UiLog.Info(
                "RemoteClose",
                $"{tableName} (bulut #{cloudId}, istek {body.CloseRequestId}): kapanış belirsiz — HTTP {outcome.HttpStatus?.ToString() ?? "yok"}, {outcome.Error}");
            var detail = RemoteCloseCashierText.UncertainCloseDetail(outcome.HttpStatus);
            var retryDialog = new CloudRetryDialog(tableName + ": web hesabı kapanışı", detail) { Owner = owner };
            retry = retryDialog.ShowDialog();
        }
        while (retry == true);

        return outcome with { Abandoned = true };
    }

    /// <summary>
    /// Turns one post to the remote close endpoint into a `RemoteCloseOutcome` and never throws for
    /// network failures or timeouts. It uses `RemoteCloseHttp` and sends the station token as a
    /// header when one is set.
    /// </summary>
    private async Task<RemoteCloseOutcome> PostRemoteCloseAsync(long cloudId, RemoteCloseBody body)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"/api/local/sessions/remote/{cloudId}/close")
            {
                Content = JsonContent.Create(body, null, Json)
            };
            if (!string.IsNullOrWhiteSpace(_stationToken))
            {
                request.Headers.Add("X-Edge-Auth", _stationToken);
            }

            using var resp = await RemoteCloseHttp.SendAsync(request);
            if (resp.IsSuccessStatusCode)
            {
                RemoteCloseAck? ack = null;
                try
                {
                    // A success body that isn't valid JSON still counts as a successful close,
                    // with a null acknowledgement.
                    ack = await resp.Content.ReadFromJsonAsync<RemoteCloseAck>(Json);
                }
                catch (JsonException)
                {
                }

                return new RemoteCloseOutcome(true, ack, null, null, null, null, null, false, null);
            }

            RemoteCloseRefusal? refusal = null;
            try
            {
                refusal = await resp.Content.ReadFromJsonAsync<RemoteCloseRefusal>(Json);
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException)
            {
            }

            // A refusal code from the body wins. Without one, a 5xx status counts as cloud
            // unreachable and a 4xx gets no code. For example, a 503 with no body gives
            // `CloudUnreachable` and "HTTP 503", while a 400 with no body gives a null code.
            var code = refusal?.Code ?? ((int)resp.StatusCode >= 500 ? RemoteCloseOutcome.CloudUnreachable : null);
            var error = string.IsNullOrWhiteSpace(refusal?.Error) ? $"HTTP {(int)resp.StatusCode}" : refusal.Error;
            return new RemoteCloseOutcome(
                false, null, error, code,
                refusal?.CurrentAmount, refusal?.RetryAfterSeconds, refusal?.RemainingAttempts,
                false, (int)resp.StatusCode);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Transport errors and timeouts are reported as cloud unreachable with no HTTP status,
            // which sends them into the caller's retry prompt.
            return new RemoteCloseOutcome(
                false, null, $"Kasa servisinden cevap alınamadı ({ex.GetType().Name}: {ex.Message}).", RemoteCloseOutcome.CloudUnreachable,
                null, null, null, false, null);
        }
    }
}
