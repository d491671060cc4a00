/*
 * Runs the floor screen's quick-open panel, reports the outcome of web (remote) closes, and builds
 * the table double-click and right-click actions. The quick-open panel has two modes: duration,
 * with minute chips or typed minutes, and amount, with money chips or a typed amount. Every edit
 * ends in one of two preview refreshers that call QuoteOpeningTimeAsync. Both refreshers share
 * _quickOpenQuoteSequence, so any newer request makes an older reply get dropped.
 * _quickOpenSyncing marks text or chip changes made by code, so the typed handlers ignore them.
 * The context menu is rebuilt on every open from the table's state and permission checks, and a
 * reservation made from it is posted to the local API before reservations and tables are reloaded.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using System.Windows.Threading;
using Wpf.Ui.Controls;
using WpfApp = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfClipboard = System.Windows.Clipboard;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfPanel = System.Windows.Controls.Panel;
using RalteTor.Edge.Shared;
using Microsoft.Win32;

namespace RalteTor.Edge.UI;

public partial class MainWindow
{
    /// <summary>
    /// Checks the outcome in a fixed order: an abandoned (uncertain) close first shows a modal
    /// dialog and stops, a failure shows an error, and only a success writes the money line to the
    /// feed. Checking Abandoned first means an uncertain close is never reported as an ordinary
    /// failure.
    /// </summary>
    private void ReportRemoteCloseOutcome(TableItem it, decimal gross, RemoteCloseOutcome outcome)
    {
        if (outcome.Abandoned)
        {
            StatusError(RemoteCloseCashierText.UncertainCloseFeedLine(it.Name, outcome.HttpStatus));
            var dlg = new RemoteCloseUncertainDialog(it.Name) { Owner = this };
            dlg.ShowDialog();
            return;
        }
        if (!outcome.Ok)
        {
            // The current total is appended only for AMOUNT_CHANGED when the server sent
            // CurrentAmount; any other failure gets an empty suffix.
            var extra = outcome.Code == "AMOUNT_CHANGED" && outcome.CurrentAmount is { } cur
                ? $" Güncel tutar: ₺{cur:N2}."
                : "";
            // ALREADY_CLOSED shows the server text under the table name instead of the generic
            // failure prefix.
            StatusError(outcome.Code == "ALREADY_CLOSED"
                ? $"{it.Name}: {outcome.Error}"
                : $"Web hesabı kapatılamadı: {outcome.Error}{extra}");
            return;
        }

        var ack = outcome.Ack;
        Status($"{it.Name}: {ack?.Message ?? "web hesabı kapatıldı."}");
        // When the condition is true, ack cannot be null, because a null ack makes the comparison
        // false; that is why the free branch reads ack.Gross directly. The other line falls back
        // field by field: server gross else the gross passed in, discount else 0, and collected
        // from CollectedNow, then Net, then gross. Example: ack with Gross null, Discount null,
        // CollectedNow null, Net 90 and a passed gross of 100 gives Brüt 100, İndirim 0, Tahsil
        // 90.
        var line = ack?.CloseKind == "free"
            ? $"{it.Name}: web hesabı ikram edildi [ İkram: ₺{ack.Gross ?? gross:N2} ]"
            : $"{it.Name}: web hesabı kapatıldı [ Brüt: ₺{ack?.Gross ?? gross:N2} · İndirim: ₺{ack?.Discount ?? 0:N2} · Tahsil: ₺{ack?.CollectedNow ?? ack?.Net ?? gross:N2} ]";
        Feed(line, "money", "session.closed");
    }

    private void OnQuickOpenTariffChanged(object sender, SelectionChangedEventArgs e)
    {
        // Changing the tariff re-quotes whichever mode is active, because RefreshQuickOpenAmount
        // branches on the mode itself.
        RefreshQuickOpenAmount();
    }

    private void OnQuickOpenModeChanged(object sender, RoutedEventArgs e)
    {
        // XAML yüklenirken Checked olayı öğeler bağlanmadan gelebilir — element yoksa
        // mod sonraki olayda uygulanır.
        if (QoAmountSection == null || QoMinutesChips == null || QoPrepaidSection == null)
        {
            return;
        }
        // Amount mode shows only the amount section; duration mode shows the minute chips and the
        // prepaid section instead.
        var amountMode = QoModeAmount.IsChecked == true;
        QoMinutesChips.Visibility = amountMode ? Visibility.Collapsed : Visibility.Visible;
        QoAmountSection.Visibility = amountMode ? Visibility.Visible : Visibility.Collapsed;
        QoPrepaidSection.Visibility = amountMode ? Visibility.Collapsed : Visibility.Visible;
        RefreshQuickOpenAmount();
    }

    private void RefreshQuickOpenAmount()
    {
        // Returns quietly while the panel's controls are not yet created.
        if (QoAmountChips == null || QoMinutesBox == null)
        {
            return;
        }
        // In duration mode, or if the amount radio does not exist yet, only the minutes preview is
        // refreshed and the amount chips are left as they are.
        if (QoModeAmount is not { } quoteMode || quoteMode.IsChecked != true)
        {
            _ = RefreshQuickOpenMinutesPreviewAsync();
            return;
        }
        _quickOpenMinimum = null;
        var tariff = QoTariff.SelectedItem as TariffOption;
        // EffectiveRate is preferred and HourlyRate is the fallback. With no tariff selected, both
        // the rate and the minimum charge reach AmountChips as null.
        var rate = tariff?.EffectiveRate ?? tariff?.HourlyRate;
        var chips = TimeLimitRules.AmountChips(rate, tariff?.EffectiveMinCharge);
        var typed = !string.IsNullOrWhiteSpace(QoAmountBox.Text);
        // A selected amount that is still one of the new chips is kept. Otherwise, if nothing is
        // typed, the first chip becomes the amount. Example: after ClearQuickOpenEntries the
        // amount is null, so chips[0] is picked.
        if (!typed && !(_quickOpenAmount is { } current && chips.Contains(current)))
        {
            _quickOpenAmount = chips[0];
        }

        // The chips are rebuilt on every refresh. While an amount is typed in the box, every chip
        // is created unchecked.
        QoAmountChips.Children.Clear();
        foreach (var amount in chips)
        {
            var chip = new System.Windows.Controls.RadioButton
            {
                Content = TimeLimitRules.Money(amount),
                GroupName = "qoAmt",
                Style = (System.Windows.Style)FindResource("ModernPillRadio"),
                MinHeight = 40,
                IsChecked = !typed && amount == _quickOpenAmount
            };
            // Each handler captures its own amount, because a foreach variable is fresh on every
            // pass. The typed box is cleared through SetQuickOpenBox so that
            // OnQuickOpenAmountTyped ignores the change and does not undo this chip's selection.
            chip.Checked += (_, _) =>
            {
                _quickOpenAmount = amount;
                SetQuickOpenBox(QoAmountBox, "");
                _ = RefreshQuickOpenAmountPreviewAsync();
            };
            QoAmountChips.Children.Add(chip);
        }
        // The preview is refreshed after the rebuild even when no chip Checked event fires.
        _ = RefreshQuickOpenAmountPreviewAsync();
    }

    private void SetQuickOpenBox(WpfTextBox box, string text)
    {
        // WPF raises TextChanged synchronously while Text is assigned, so the flag is already set
        // when the typed handlers run. They see it and return.
        _quickOpenSyncing = true;
        box.Text = text;
        _quickOpenSyncing = false;
    }

    // Panel sıfırlandığında elle yazılan iki rakam da boşalsın.
    private void ClearQuickOpenEntries()
    {
        SetQuickOpenBox(QoMinutesBox, "");
        SetQuickOpenBox(QoAmountBox, "");
        // Clearing the amount makes the next RefreshQuickOpenAmount fall back to the first chip.
        _quickOpenAmount = null;
    }

    private void OnQuickOpenDurationChipChecked(object sender, RoutedEventArgs e)
    {
        // Skips chip changes made by OnQuickOpenMinutesTyped, and events that arrive before the
        // minutes box exists.
        if (_quickOpenSyncing || QoMinutesBox == null)
        {
            return;
        }
        // Çip dokunuşu elle yazılanı boşaltıyor.
        SetQuickOpenBox(QoMinutesBox, "");
        _ = RefreshQuickOpenMinutesPreviewAsync();
    }

    // Elle dakika yazılınca çipler bırakılır; silinince ∞ geri gelir.
    private void OnQuickOpenMinutesTyped(object sender, TextChangedEventArgs e)
    {
        if (_quickOpenSyncing)
        {
            return;
        }
        // The flag covers the chip changes below, so OnQuickOpenDurationChipChecked does not clear
        // the box the user is typing into.
        _quickOpenSyncing = true;
        if (string.IsNullOrWhiteSpace(QoMinutesBox.Text))
        {
            QoDInf.IsChecked = true;
        }
        else
        {
            // All six duration chips are unchecked, so the typed minutes alone decide the preview.
            foreach (var dur in new[] { QoDInf, QoD30, QoD60, QoD90, QoD120, QoD180 })
            {
                dur.IsChecked = false;
            }
        }
        _quickOpenSyncing = false;
        _ = RefreshQuickOpenMinutesPreviewAsync();
    }

    private void OnQuickOpenAmountTyped(object sender, TextChangedEventArgs e)
    {
        if (_quickOpenSyncing)
        {
            return;
        }
        // Whatever ParsePositive returns becomes the amount. The below-minimum flag is reset, and
        // all chips are unchecked because a typed value overrides them.
        _quickOpenAmount = TimeLimitRules.ParsePositive(QoAmountBox.Text);
        _quickOpenBelowMinimum = false;
        foreach (var chip in QoAmountChips.Children.OfType<System.Windows.Controls.RadioButton>())
        {
            chip.IsChecked = false;
        }
        _ = RefreshQuickOpenAmountPreviewAsync();
    }

    private void OnQuickOpenMinutesInput(object sender, TextCompositionEventArgs e)
    {
        // Setting Handled to true rejects the whole input when any character is not an ASCII
        // digit.
        e.Handled = !e.Text.All(char.IsAsciiDigit);
    }

    private void OnQuickOpenAmountInput(object sender, TextCompositionEventArgs e)
    {
        // Same as the minutes filter, except a comma is also accepted.
        e.Handled = !e.Text.All(c => char.IsAsciiDigit(c) || c == ',');
    }

    // Enter, panelin açılış kısayoluna basılmış gibi işlenir.
    private void OnQuickOpenEntryKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }
        // The key is marked handled before the shortcut runs, so the Enter press goes no further.
        e.Handled = true;
        PressFloorShortcut(Key.F7);
    }

    private async Task RefreshQuickOpenMinutesPreviewAsync()
    {
        // Each call takes a new number from the counter shared with the amount preview. If the
        // counter has moved on by the time the quote returns, the reply is dropped. Example: call
        // A takes 5 and call B takes 6; A finishes last, 5 ≠ 6, so A's result is discarded. An
        // empty box also bumps the counter, so an earlier pending quote cannot reappear.
        var sequence = ++_quickOpenQuoteSequence;
        var text = QoMinutesBox.Text;
        // Boşsa önizleme gizlenir.
        if (string.IsNullOrWhiteSpace(text))
        {
            QoMinutesPreview.Visibility = Visibility.Collapsed;
            return;
        }
        var parsed = TimeLimitRules.ParseMinutes(text);
        // A null result from ParseMinutes shows the range message and makes no quote call.
        if (parsed is not { } minutes)
        {
            ShowQuickOpenMinutesResult(new TimeLimitQuoteResult(null, "Süre 1 ile 1440 dakika arasında olmalı.", null));
            return;
        }
        var tariff = QoTariff.SelectedItem as TariffOption;
        // A quote needs both a selected tariff and a selected table.
        if (tariff is null || _selectedTableId is not { } tableId)
        {
            ShowQuickOpenMinutesResult(new TimeLimitQuoteResult(null, "Önce tarife seçin.", null));
            return;
        }

        QoMinutesPreview.Visibility = Visibility.Visible;
        QoMinutesPreview.Text = "Hesaplanıyor…";
        var result = await QuoteOpeningTimeAsync(tableId, tariff.Id, minutes, null);
        if (sequence != _quickOpenQuoteSequence)
        {
            return;
        }
        ShowQuickOpenMinutesResult(result);
    }

    internal void ShowQuickOpenMinutesResult(TimeLimitQuoteResult result)
    {
        QoMinutesPreview.Visibility = Visibility.Visible;
        // A resource reference is used, so the colour follows theme changes. The warning brush is
        // used whenever there is no quote.
        QoMinutesPreview.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,
            result.Quote == null ? "StWarn" : "Ink");
        // EndsAtLocal must be exactly HH:mm, or ParseExact throws FormatException. Because the
        // string is time-only, the parsed date is today's.
        QoMinutesPreview.Text = result.Quote == null
            ? result.Error ?? "Önizleme alınamadı"
            : TimeLimitRules.PreviewLine(
                TimeLimitMode.Duration,
                result.Quote,
                DateTime.ParseExact(result.Quote.EndsAtLocal, "HH:mm", CultureInfo.InvariantCulture));
    }

    // Tutar modu: seçilen tutarın karşılığı olan süre sorulur.
    private async Task RefreshQuickOpenAmountPreviewAsync()
    {
        // Uses the same shared counter as the minutes preview, so a request in either mode
        // invalidates older replies from both.
        var sequence = ++_quickOpenQuoteSequence;
        var amount = _quickOpenAmount;
        // The prepaid note is updated before the guard, so it reflects the chosen amount even when
        // no quote follows.
        QoAmountPrepaidNote.Text = amount is { } pp
            ? "Peşin: " + TimeLimitRules.Money(pp) + " (süre tutarı, nakit)"
            : "Peşin: süre tutarı (nakit)";
        // A missing amount, tariff or table all lead to the same prompt.
        if (amount is not { } requested
            || QoTariff.SelectedItem is not TariffOption tariff
            || _selectedTableId is not { } tableId)
        {
            ShowQuickOpenAmountResult(new TimeLimitQuoteResult(null, "Bir tutar seçin", null));
            return;
        }

        QoAmountPreview.Text = "Hesaplanıyor…";
        var result = await QuoteOpeningTimeAsync(tableId, tariff.Id, null, requested);
        if (sequence != _quickOpenQuoteSequence)
        {
            return;
        }
        ShowQuickOpenAmountResult(result);
    }

    // Alt sınır düğmesi: tutar kutusuna alt sınırı yazar.
    private void OnQuickOpenTopUp(object sender, RoutedEventArgs e)
    {
        // Acts only when the button's Tag holds a decimal minimum.
        if (QoAmountTopUp.Tag is not decimal minimum)
        {
            return;
        }
        // Text is set directly, not through SetQuickOpenBox, so OnQuickOpenAmountTyped parses it,
        // unchecks the chips and re-quotes. The 0.## format drops trailing zeros, e.g. 100.00
        // becomes 100.
        QoAmountBox.Text = minimum.ToString("0.##", Tr);
    }

    private async void OnTableQuickOpen(object sender, MouseButtonEventArgs e)
    {
        // Only a double-click on a Border whose Tag is a TableItem does anything.
        if (e.ClickCount != 2
            || sender is not System.Windows.Controls.Border { Tag: TableItem it })
        {
            return;
        }
        // Double-clicks are ignored while a transfer or move source is set.
        if (_transferFromSessionId != null || _moveFromSessionId != null)
        {
            return;
        }
        // A local session or a cloud-linked table is selected and then gets the primary action. A
        // table occupied elsewhere with no cloud session is left alone. A free table opens with
        // the same arguments as the "Süresiz Başlat" menu entry.
        if (it.Occupied || it.RemoteCloudSessionId != null)
        {
            await SelectAsync(it);
            OnPrimaryAction(this, new RoutedEventArgs());
            return;
        }
        if (it.RemoteOccupied)
        {
            return;
        }
        await OpenTableAsync(it, true, false);
    }

    private async void OnTableContextOpen(object sender, MouseButtonEventArgs e)
    {
        if (sender is not System.Windows.Controls.Border card || card.Tag is not TableItem it)
        {
            return;
        }
        if (_transferFromSessionId != null || _moveFromSessionId != null)
        {
            return;
        }
        // Selection happens before the menu is built, because most entries call handlers that
        // receive no table and act on the current selection.
        await SelectAsync(it);
        var menu = new System.Windows.Controls.ContextMenu();
        // There are three layouts: a free table, a table with a local session, and a table
        // occupied remotely.
        if (!it.Occupied && !it.RemoteOccupied)
        {
            menu.Items.Add(MenuAction("Süresiz Başlat", (SymbolRegular)62982,
                async () => await OpenTableAsync(it, true, false), null, "WebEmerald600"));
            menu.Items.Add(MenuAction("Süreli Başlat…", (SymbolRegular)63527,
                async () => await OpenTableAsync(it, false, false), null, "WebBlue600"));
            menu.Items.Add(MenuAction("Tutar (₺) ile Başlat…", (SymbolRegular)62800,
                async () => await OpenTableAsync(it, false, true), null, "WebBlue600"));
            if (Can("session.reopen"))
            {
                menu.Items.Add(MenuAction("Hesabı Geri Al", (SymbolRegular)63711,
                    () => OnReopenLast(this, new RoutedEventArgs()), null, null));
            }
            var reservationsOn = ModuleOn(TillModule.Reservations);
            // The table counts as reserved if its own flag is set, or, when the module is on, if
            // any loaded reservation points to it. A separator is added only when a reservation
            // entry will follow.
            var reserved = it.IsReserved
                || reservationsOn && _reservations.Any(r => r.TableId == it.Id);
            if (reservationsOn || reserved)
            {
                menu.Items.Add(new System.Windows.Controls.Separator());
            }
            if (reservationsOn)
            {
                menu.Items.Add(MenuAction("Rezerve Et", (SymbolRegular)61970,
                    async () => await ReserveTableFromMenuAsync(it), null, null));
            }
            if (reserved)
            {
                menu.Items.Add(MenuAction("Rezervasyonu Kaldır", (SymbolRegular)61978,
                    async () => await CancelTableReservationFromMenuAsync(it), null, null));
            }
            menu.Items.Add(new System.Windows.Controls.Separator());
            // The entry toggles between maintenance and available, depending on the table's
            // current state.
            menu.Items.Add(it.IsMaintenance
                ? MenuAction("Masayı Servise Al", (SymbolRegular)62105,
                    async () => await SetTableServiceStatusAsync(it, "available"), null, null)
                : MenuAction("Bakıma Al", (SymbolRegular)63681,
                    async () => await SetTableServiceStatusAsync(it, "maintenance"), null, null));
        }
        else if (it.Occupied)
        {
            // A paused session shows Devam, which is wired to the same OnPause handler that pauses
            // a running session.
            if (it.Paused)
            {
                menu.Items.Add(MenuAction("Devam", (SymbolRegular)62982,
                    () => OnPause(this, new RoutedEventArgs()), null, "WebEmerald600"));
                menu.Items.Add(MenuAction("Süre Sınırı…", (SymbolRegular)62174,
                    () => OnTimeLimit(this, new RoutedEventArgs()), null, null));
                if (Can("session.transfer"))
                {
                    menu.Items.Add(MenuAction("Tarife Değiştir", (SymbolRegular)61838,
                        () => OnChangeTariff(this, new RoutedEventArgs()), null, null));
                }
            }
            else
            {
                menu.Items.Add(MenuAction("Süre Sınırı…", (SymbolRegular)62174,
                    () => OnTimeLimit(this, new RoutedEventArgs()), null, null));
                if (Can("session.transfer"))
                {
                    menu.Items.Add(MenuAction("Tarife Değiştir", (SymbolRegular)61838,
                        () => OnChangeTariff(this, new RoutedEventArgs()), null, null));
                }
                menu.Items.Add(MenuAction("Duraklat", (SymbolRegular)62882,
                    () => OnPause(this, new RoutedEventArgs()), null, null));
            }
            menu.Items.Add(new System.Windows.Controls.Separator());
            menu.Items.Add(MenuAction("Sipariş Ekle", (SymbolRegular)62059,
                () => OnOrder(this, new RoutedEventArgs()), null, null));
            if (Can("session.transfer"))
            {
                menu.Items.Add(MenuAction(it.CustomerId == null ? "Müşteri Tanıt" : "Müşteriyi Değiştir", Symbols.Customer,
                    () => OnAttachCustomer(this, new RoutedEventArgs()), null, null));
            }
            if (Can("session.message_customer"))
            {
                menu.Items.Add(MenuAction("Müşteriye mesaj", (SymbolRegular)62087,
                    () => OnCustomerMessage(it), null, null));
                menu.Items.Add(MenuAction("Tüm açık masalara mesaj", (SymbolRegular)63699,
                    OnBroadcastCustomerMessage, null, null));
            }
            if (Can("session.transfer"))
            {
                menu.Items.Add(MenuAction("Hesabı Aktar (boş masaya)", (SymbolRegular)61838,
                    () => OnMoveTable(this, new RoutedEventArgs()), null, null));
                menu.Items.Add(MenuAction("Birleştir / Masaları Değiştir (dolu masaya)", (SymbolRegular)61784,
                    () => OnTransferInto(this, new RoutedEventArgs()), null, null));
            }
            menu.Items.Add(MenuAction("Ara Tahsilat (Masa Açık Kalır)", (SymbolRegular)62800,
                () => OnSplitBill(this, new RoutedEventArgs()), null, null));
            // Printing a pre-bill is offered only when the table has a local SessionId.
            if (it.SessionId != null)
            {
                menu.Items.Add(MenuAction("Adisyon Yazdır", (SymbolRegular)63019,
                    () => OnPrintPreBill(this, new RoutedEventArgs()), null, null));
            }
            menu.Items.Add(new System.Windows.Controls.Separator());
            menu.Items.Add(MenuAction("Ücretsiz Kapat (ikram)", (SymbolRegular)62550,
                () => OnFreeClose(this, new RoutedEventArgs()), null, null));
            menu.Items.Add(MenuAction("Hesap Al", (SymbolRegular)62101,
                () => OnPrimaryAction(this, new RoutedEventArgs()), "MenuItemPrimary", null));
        }
        else
        {
            // For a remote session, taking payment is offered only when no owning till name is
            // set, and adoption only when the table is Adoptable. Either, both or neither may
            // appear.
            if (it.OwnerTillName == null)
            {
                menu.Items.Add(MenuAction("Hesap Al (bulut oturumu)", (SymbolRegular)58254,
                    () => OnPrimaryAction(this, new RoutedEventArgs()), "MenuItemPrimary", null));
            }
            if (it.Adoptable)
            {
                menu.Items.Add(MenuAction("Masayı Devral (hesabı kasaya al)", (SymbolRegular)58254,
                    () => OnAdoptRemote(this, new RoutedEventArgs()), null, null));
            }
        }
        // Management entries depend on NavEntryAllowed; the QR entry also requires a positive
        // table id.
        menu.Items.Add(new System.Windows.Controls.Separator());
        if (NavEntryAllowed("Masalar"))
        {
            menu.Items.Add(MenuAction("Masayı Düzenle (ad, simge)…", (SymbolRegular)62430,
                () => OpenTables(it.Id), null, null));
        }
        if (NavEntryAllowed("Kol & Donanım Takibi"))
        {
            menu.Items.Add(MenuAction("Kolları & Donanımı Yönet", (SymbolRegular)62545,
                () => OpenGamepadManagement(it.Id), null, null));
        }
        if (NavEntryAllowed("PSN Kardeşlik & Lisanslar"))
        {
            menu.Items.Add(MenuAction("PSN Kardeşlik & Hesaplar", (SymbolRegular)63683,
                () => OpenPsnAccounts(it.Id), null, null));
        }
        if (it.Id > 0 && NavEntryAllowed("QR Kod"))
        {
            menu.Items.Add(MenuAction("Masa QR Kodu…", (SymbolRegular)63029,
                () => OpenQrCode(it.Id), null, null));
        }
        // The menu is anchored to the clicked card and opened from code.
        menu.PlacementTarget = card;
        menu.IsOpen = true;
    }

    private async Task ReserveTableFromMenuAsync(TableItem it)
    {
        // _reservationBusy blocks overlapping runs. The finally block resets it on every exit
        // path, including a cancelled dialog.
        if (_reservationBusy)
        {
            return;
        }
        // One id per attempt, created before the dialog and sent with the post. The N format gives
        // 32 hex digits with no hyphens.
        var mutationId = Guid.NewGuid().ToString("N");
        _reservationBusy = true;
        try
        {
            // The table list is fetched fresh for the dialog; a null response becomes an empty
            // list.
            var tables = (await Http.GetFromJsonAsync<List<TableRow>>(
                "/api/local/tables", Json) ?? [])
                .Select(d => new TableRef(d.Id, d.Name));
            var dlg = new ReservationDialog(tables, null, it.Id)
            {
                Owner = this
            };
            if (dlg.ShowDialog() != true || dlg.Result is not { } draft)
            {
                return;
            }
            var response = await Http.PostAsJsonAsync(
                "/api/local/reservations",
                new
                {
                    tableId = draft.TableId,
                    customerName = draft.CustomerName,
                    phone = draft.Phone,
                    reservedAt = draft.ReservedAt,
                    partySize = draft.PartySize,
                    note = draft.Note,
                    durationMinutes = draft.DurationMinutes,
                    mutationId,
                });
            if (!response.IsSuccessStatusCode)
            {
                StatusError("Rezervasyon eklenemedi: "
                    + await ServerErrorAsync(response, "çakışma veya geçersiz zaman"));
                return;
            }
            // The stored reservation signature is cleared before the reload. Reservations are then
            // reloaded ahead of tables.
            _reservationsSig = "";
            await LoadReservationsAsync();
            await LoadTablesAsync();
            Status($"Rezervasyon eklendi: {draft.CustomerName} ({draft.DurationMinutes} dk)");
        }
        catch
        {
            // Any exception in this flow, including one from the dialog or the HTTP calls, marks
            // the connection as down.
            SetConn(false);
        }
        finally
        {
            _reservationBusy = false;
        }
    }
}
