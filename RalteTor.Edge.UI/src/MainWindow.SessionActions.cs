/*
 * Runs the session actions for the selected table: attaching a customer, changing the tariff,
 * pausing and resuming one table or all of them, and adding orders, plus helpers for time-limit
 * quotes and submissions and for start-time edits. The handlers find the selected table in _tables
 * through _selectedTableId. They call local endpoints through Http and, on success, report through
 * Status and Feed and then reload through RefreshSelectionAsync or LoadTablesAsync. Error
 * responses are turned into text by ServerErrorAsync or ServerErrorWithCodeAsync, while thrown
 * exceptions in several handlers call SetConn(false). OnPause and OnOrder check the table again
 * after a dialog returns, because the table can change while the dialog is open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RalteTor.Edge.Shared;
using Button = System.Windows.Controls.Button;
using TextBlock = System.Windows.Controls.TextBlock;
using WpfMessageBox = Wpf.Ui.Controls.MessageBox;

namespace RalteTor.Edge.UI;

public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    // Attach customer. Works on open sessions.
    // In case of cancellation, selection and "candidate" customer are not touched.
    private async void OnAttachCustomer(object sender, RoutedEventArgs e)
    {
        CancelMoveMode();
        if (_selectedTableId is not { } id) return;
        var it = _tables.FirstOrDefault(x => x.Id == id);
        // Only a locally occupied table with a session id gets past this point, and the pattern
        // also binds that id to sid; a table that is only RemoteOccupied is rejected with the
        // status error.
        if (it is not { Occupied: true, SessionId: { } sid })
        {
            StatusError("Müşteri tanıtmak için açık (yerel) bir oturum seçin.");
            return;
        }

        // Attaching a customer uses the "session.transfer" permission, not a separate customer
        // permission.
        if (!Can("session.transfer"))
        {
            StatusError("Oturuma müşteri tanıtmak için yetkiniz yok.");
            return;
        }

        // The customer bound before the picker opens is kept so the binding can be restored if the
        // user backs out of a duplicate binding below; it may be null when the session had no
        // customer.
        var previousCustomerId = it.CustomerId;
        _nextPickerSession = (sid, previousCustomerId);
        var picker = CreateCustomerPicker();
        // If the picker is cancelled, nothing is sent, reported or refreshed.
        if (picker.ShowDialog() != true) return; 
        // A null selection means the binding is being removed, so the duplicate check is skipped
        // and the flow goes straight to the save path.
        if (picker.SelectedCustomerId is { } cid)
        {
            // The duplicate search also covers tables occupied remotely and leaves out the table
            // being edited, so binding a customer to a table it is already on raises no warning.
            var occupied = _tables.FirstOrDefault(t => (t.Occupied || t.RemoteOccupied)
                && t.CustomerId == cid && t.Id != it.Id);
            if (occupied != null
                && System.Windows.MessageBox.Show(
                    $"{picker.SelectedCustomerName} isimli müşteri zaten {occupied.Name} masasında açık bir oturuma sahip.\n\nYine de bu masaya da ({it.Name}) aynı müşteriyi bağlamak istiyor musunuz?",
                    "Müşteri Zaten Masada",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
            {
                // The picker may already have written the new binding to the server
                // (SessionBindingApplied); then declining has to undo it on the server. If the
                // picker only made a selection, or it picked the same customer as before, nothing
                // was changed and the method just returns.
                if (picker.SessionBindingApplied && previousCustomerId != picker.SelectedCustomerId)
                {
                    try
                    {
                        // The rollback uses the same endpoint as a normal save, sending the
                        // earlier customer id, which is null when the session had no customer
                        // before.
                        var rollback = await Http.PutAsJsonAsync($"/api/local/sessions/{sid}/customer",
                            new { customerId = previousCustomerId });
                        if (!rollback.IsSuccessStatusCode)
                        {
                            var reason = await ServerErrorAsync(rollback, "oturum uygun değil");
                            StatusError("Müşteri bağı geri alınamadı: " + reason);
                            // After a failed rollback the selection is still refreshed so the
                            // panel shows whatever binding the server actually kept.
                            await RefreshSelectionAsync();
                            return;
                        }
                        var rollbackNotice = previousCustomerId is not null
                            ? $"{it.Name}: önceki müşteri geri bağlandı. Bağ sürümü arttığı için önceki doğrulama kanıtı geri gelmez; sadakat indirimi ve puan için müşteriyi yeniden doğrulayın."
                            : $"{it.Name}: müşteri bağı geri alındı (bağ sürümü arttı; müşteri bağlanacaksa yeniden doğrulama gerekir).";
                        Status(rollbackNotice);
                        Feed(rollbackNotice, "open", "session.customer");
                        await RefreshSelectionAsync();
                        // The modal notice appears only when a real customer was restored, because
                        // only then is a fresh verification needed to keep loyalty discount and
                        // points.
                        if (previousCustomerId is not null)
                        {
                            System.Windows.MessageBox.Show(rollbackNotice, "Yeniden Doğrulama Gerekli",
                                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                        }
                    }
                    catch (System.Exception rollbackEx)
                    {
                        // A thrown exception during rollback is treated as a lost connection
                        // rather than a rejected request.
                        SetConn(false);
                        StatusError("Müşteri bağı geri alınamadı: " + rollbackEx.Message);
                    }
                }
                return;
            }
        }
        try
        {
            // When the picker already saved the binding, this method only reports and refreshes,
            // so no second PUT goes out.
            if (picker.SessionBindingApplied)
            {
                // The picker's own notice takes priority over the generic "customer introduced"
                // text when it is not blank.
                var appliedText = !string.IsNullOrWhiteSpace(picker.AppliedNotice)
                    ? $"{it.Name}: {picker.AppliedNotice}"
                    : $"{it.Name}: müşteri tanıtıldı — {picker.SelectedCustomerName}.";
                Status(appliedText);
                Feed(appliedText, "open", "session.customer");
                await RefreshSelectionAsync();
            }
            else
            {
                // Otherwise the binding is saved here; a null customerId clears the session's
                // customer.
                var resp = await Http.PutAsJsonAsync($"/api/local/sessions/{sid}/customer",
                    new { customerId = picker.SelectedCustomerId });
                if (!resp.IsSuccessStatusCode)
                {
                    var reason = await ServerErrorAsync(resp, "oturum uygun değil");
                    StatusError("Müşteri tanıtılamadı: " + reason);
                    return;
                }
                var text = picker.SelectedCustomerId is null
                    ? $"{it.Name}: müşteri bağı kaldırıldı."
                    : $"{it.Name}: müşteri tanıtıldı — {picker.SelectedCustomerName}.";
                Status(text);
                Feed(text, "open", "session.customer");
                await RefreshSelectionAsync();
            }
        }
        catch (System.Exception ex)
        {
            // Only thrown exceptions mark the connection offline; a rejected request returns
            // earlier with the server's reason.
            SetConn(false);
            StatusError("Müşteri tanıtılamadı: " + ex.Message);
        }
    }

    // True if at least one of the given permissions is granted.
    private bool CanAny(IEnumerable<string> permissions) => permissions.Any(Can);

    /// <summary>
    /// Builds the query only from the values given, formatted with the invariant culture. For
    /// example minutes 90 and amount 12.5 give "?minutes=90&amp;amount=12.5", and with neither
    /// value the path has no query. Failures come back inside the result and the connection state
    /// is left alone.
    /// </summary>
    private async Task<TimeLimitQuoteResult> QuoteSessionTimeAsync(long sessionId, int? minutes, decimal? amount)
    {
        var query = new List<string>();
        if (minutes.HasValue) query.Add($"minutes={minutes.Value.ToString(CultureInfo.InvariantCulture)}");
        if (amount.HasValue) query.Add($"amount={amount.Value.ToString(CultureInfo.InvariantCulture)}");
        var path = $"/api/local/sessions/{sessionId}/quote-minutes" + (query.Count > 0 ? "?" + string.Join("&", query) : "");
        try
        {
            using var resp = await Http.GetAsync(path);
            return resp.IsSuccessStatusCode
                ? new TimeLimitQuoteResult(await SafeReadAsync<TimeLimitQuote>(resp))
                : await QuoteErrorAsync(resp);
        }
        catch (System.Exception ex)
        {
            return new TimeLimitQuoteResult(null, "Kasaya ulaşılamadı: " + ex.Message);
        }
    }

    /// <summary>
    /// Quotes time for a session that is not open yet, posting the table, the tariff and whichever
    /// of minutes or amount is given. Like the session quote, it reports failure through the result
    /// instead of throwing or calling SetConn.
    /// </summary>
    private async Task<TimeLimitQuoteResult> QuoteOpeningTimeAsync(long tableId, long tariffId, int? minutes, decimal? amount)
    {
        try
        {
            using var resp = await Http.PostAsJsonAsync("/api/local/sessions/quote-minutes",
                new { tableId, tariffId, amount, minutes });
            return resp.IsSuccessStatusCode
                ? new TimeLimitQuoteResult(await SafeReadAsync<TimeLimitQuote>(resp))
                : await QuoteErrorAsync(resp);
        }
        catch (System.Exception ex)
        {
            return new TimeLimitQuoteResult(null, "Kasaya ulaşılamadı: " + ex.Message);
        }
    }

    /// <summary>
    /// Turns an error response into a failed quote. It keeps the server's message and the
    /// MinimumAmount it sent, and falls back to "önizleme alınamadı" when the message is blank or
    /// the body cannot be read as an ErrorDto; in that fallback no minimum amount is passed.
    /// </summary>
    private static async Task<TimeLimitQuoteResult> QuoteErrorAsync(HttpResponseMessage resp)
    {
        try
        {
            var err = await resp.Content.ReadFromJsonAsync<ErrorDto>(Json);
            return new TimeLimitQuoteResult(null,
                string.IsNullOrWhiteSpace(err?.Error) ? "önizleme alınamadı" : err!.Error,
                err?.MinimumAmount);
        }
        catch
        {
            return new TimeLimitQuoteResult(null, "önizleme alınamadı");
        }
    }

    /// <summary>
    /// Sends a time-limit change built from the submission. The CmpOverride mode becomes a boolean
    /// flag, and the idempotency key and manager PIN are passed through unchanged.
    /// </summary>
    private async Task<TimeLimitSubmitResult> SubmitTimeLimitAsync(long sessionId, TimeLimitSubmission submission)
    {
        try
        {
            using var resp = await Http.PostAsJsonAsync($"/api/local/sessions/{sessionId}/time-limit", new
            {
                minutes = submission.TotalMinutes,
                amount = submission.TotalAmount,
                cmpOverride = submission.Mode == TimeLimitMode.CmpOverride,
                prepaidDelta = submission.PrepaidDelta <= 0 ? (decimal?)null : submission.PrepaidDelta,
                prepaidMethod = submission.PrepaidMethod,
                reason = submission.Reason,
                managerPin = submission.ManagerPin,
                idempotencyKey = submission.IdempotencyKey
            });
            if (resp.IsSuccessStatusCode) return new TimeLimitSubmitResult(true);
            var (reason, code) = await ServerErrorWithCodeAsync(resp, "oturum uygun değil");
            // A rejection carrying the server code "manager_pin_required" sets the result's third
            // argument, so it can be told apart from other rejections.
            return new TimeLimitSubmitResult(false, reason, code == "manager_pin_required");
        }
        catch (System.Exception ex)
        {
            // Unlike the quote helpers, a thrown exception here also marks the connection offline.
            SetConn(false);
            return new TimeLimitSubmitResult(false, "Kasaya ulaşılamadı: " + ex.Message);
        }
    }
    private async void OnToggleOutage(object sender, RoutedEventArgs e)
    {
        if (_outageBusy) return;
        // The direction is chosen from the current tables: if any occupied table is running,
        // everything is paused. Only when every occupied table is already paused does the button
        // resume them all. With three occupied tables of which one is running, the result is
        // pause-all.
        var pause = _tables.Any(x => x.Occupied && !x.Paused);
        // With no occupied tables there is nothing to toggle, so the method returns before setting
        // the busy flag.
        if (!pause && !_tables.Any(x => x.Occupied && x.Paused)) return;
        // The busy flag and the disabled button stop a second click from sending another bulk
        // request while this one is running; finally clears the flag and refreshes the quick
        // action bar on every path past this point.
        _outageBusy = true;
        BtnOutage.IsEnabled = false;
        try
        {
            var path = pause ? "/api/local/sessions/pause-all" : "/api/local/sessions/resume-all";
            var resp = await Http.PostAsync(path, null);
            // A non-success status throws here and ends in the catch below, which shows a plain
            // status message without marking the connection offline.
            resp.EnsureSuccessStatusCode();
            // A missing or unreadable count shows as 0 changed tables.
            var changed = (await resp.Content.ReadFromJsonAsync<BulkControlRow>(Json))?.ChangedCount ?? 0;
            var text = pause ? $"{changed} masa duraklatıldı." : $"{changed} masa devam ettirildi.";
            Status(text);
            Feed(text, pause ? "warn" : "open", "session.paused");
            // All tables are reloaded because the bulk call changes many sessions at once, not
            // just the selected one.
            await LoadTablesAsync();
        }
        catch
        {
            Status(pause ? "Masalar topluca duraklatılamadı." : "Masalar topluca devam ettirilemedi.");
        }
        finally
        {
            _outageBusy = false;
            RefreshQuickActionBar();
        }
    }
    // Change the tariff of the running session. By default the charge so far stays on the old tariff and the rest
    // continues on the new one; optionally the whole time since arrival is recalculated (/change-tariff on the server).
    private async void OnChangeTariff(object sender, RoutedEventArgs e)
    {
        // The tariff change only needs a session id on the selected table; unlike attach, pause
        // and order, it does not cancel move mode first.
        if (_selectedTableId is not { } id) return;
        var it = _tables.FirstOrDefault(x => x.Id == id);
        if (it?.SessionId is not { } sid) return;

        // List the tariffs offerable for this table; the effective rate is fetched per tariff.
        var tariffs = new List<TariffOption>();
        // Only tariffs offerable for the table's category and default tariff are listed. Each
        // one's effective rate is fetched one at a time, and a missing rate leaves the effective
        // rate and minimum charge null.
        var snapshot = await FetchSnapshotAsync();
        foreach (var t in (snapshot?.Tariffs ?? []).Where(t => t.OfferableFor(it.CategoryId, it.DefaultTariffId)))
        {
            var rate = await FetchTariffRateAsync(t.Id);
            tariffs.Add(new TariffOption(t.Id, t.Name, t.HourlyRate, rate?.EffectiveRate, rate?.EffectiveMinCharge));
        }
        if (tariffs.Count == 0) { StatusError("Tarife listesi boş."); return; }

        // The dialog preselects the live session's current tariff when one is known.
        var dlg = new SessionEditDialog(SessionEditMode.Tariff, it.Name, tariffs, _selLive?.TariffId, null)
        { Owner = this };
        
            // Cancelling, or confirming without a selected tariff, ends the method without a
            // request.
            if (dlg.ShowDialog() != true || dlg.SelectedTariffId is not { } picked) return;

        try
        {
            var resp = await Http.PostAsJsonAsync(
                $"/api/local/sessions/{sid}/change-tariff", new { tariffId = picked, applyFromArrival = dlg.ApplyFromArrival });
            if (!resp.IsSuccessStatusCode)
            {
                StatusError("Tarife değiştirilemedi: " + await ServerErrorAsync(resp, "oturum aktif olmalı"));
                return;
            }
            // If the picked id is not in the listed options, the message falls back to "#" plus
            // the id.
            var name = tariffs.FirstOrDefault(t => t.Id == picked)?.Name ?? $"#{picked}";
            Status($"{it.Name}: tarife değiştirildi → {name}.");
            Feed(dlg.ApplyFromArrival
                ? $"{it.Name}: Gelişten itibaren tüm süre {name} tarifesiyle yeniden hesaplandı."
                : $"{it.Name}: Tarife {name} oldu. Buraya kadarki ücret eski tarifeden kesinleşti; bundan sonrası {name} üzerinden işleyecek.",
                "warn", "session.tariff_changed");
            await RefreshSelectionAsync();
        }
        catch
        {
            // Any failure, including a dropped connection, only shows this status here; SetConn is
            // not called.
            StatusError("Tarife değiştirilemedi.");
        }
    }

    /// <summary>
    /// Has no try block, so network exceptions reach the caller. A rejection is returned with the
    /// server reason and a flag for the "manager_pin_required" code.
    /// </summary>
    private async Task<StartTimeSubmitResult> SubmitStartTimeAsync(long sessionId, DateTimeOffset startedAt, string? managerPin)
    {
        var resp = await Http.PutAsJsonAsync($"/api/local/sessions/{sessionId}/start-time", new
        {
            startedAt,
            managerPin = managerPin
        });
        if (resp.IsSuccessStatusCode) return new StartTimeSubmitResult(true);

        var (reason, code) = await ServerErrorWithCodeAsync(resp, "oturum aktif olmalı");
        return new StartTimeSubmitResult(false, reason, code == "manager_pin_required");
    }
    // Pause/resume calls the local host directly; on failure the connection is marked offline.
    private async void OnPause(object sender, RoutedEventArgs e)
    {
        CancelMoveMode();
        if (_selectedTableId is not { } id) return;
        var it = _tables.FirstOrDefault(x => x.Id == id);
        if (it is not { Occupied: true, SessionId: { } sid }) return;
        // Only a paused table that was not auto-paused on expiry is resumed; every other occupied
        // table, including an expired auto-paused one, takes the pause path.
        var resume = it.Paused && !it.IsExpiredAutoPaused;
        // The question about billing paused time is asked only when resuming.
        var includePaused = resume ? await AskIncludePausedTimeAsync(it) : false;
        // The prompt is awaited, so the table may have been resumed or replaced by another session
        // in the meantime; in that case nothing is sent.
        if (resume && (!it.Paused || it.SessionId != sid))
        {
            Status($"{it.Name}: masa bu sırada değişti — devam ettirilmedi.");
            return;
        }
        // Including paused time is sent as a query flag on the resume endpoint.
        var path = resume
            ? $"/api/local/sessions/{sid}/resume" + (includePaused ? "?includePaused=true" : string.Empty)
            : $"/api/local/sessions/{sid}/pause";
        var resumedText = includePaused ? "devam ettirildi — duraklatılan süre hesaba eklendi" : "devam ettirildi";
        try
        {
            // An error status is reported and stops here; only a thrown exception marks the
            // connection offline.
            var resp = await Http.PostAsJsonAsync(path, new { });
            if (!resp.IsSuccessStatusCode)
            {
                var reason = await ServerErrorAsync(resp, "oturum aktif olmalı");
                StatusError(resume ? $"{it.Name}: devam ettirilemedi — {reason}" : $"{it.Name}: duraklatılamadı — {reason}");
                return;
            }
            Status(resume ? $"{it.Name}: {resumedText}." : $"{it.Name}: duraklatıldı.");
            Feed(resume ? $"{it.Name}: Oturum {resumedText}" : $"{it.Name}: Oturum duraklatıldı", "warn", "session.paused");
            await RefreshSelectionAsync();
        }
        catch
        {
            SetConn(false);
        }
    }

    private async Task<bool> AskIncludePausedTimeAsync(TableItem table)
    {
        if (table.PausedAt is not { } pausedAt) return false;
        // Whole minutes since the pause, rounded down: 59 seconds gives 0 and skips the prompt
        // with false, and 150 seconds gives 2.
        var minutes = (int)Math.Floor((DateTimeOffset.UtcNow - pausedAt).TotalMinutes);
        if (minutes < 1) return false;

        var prompt = new WpfMessageBox
        {
            Title = "Duraklatılan süre",
            Content = $"Masa {table.Name} {minutes} dk duraklatıldı. Duraklatılan süre hesaba dahil edilsin mi?",
            PrimaryButtonText = "Evet, dahil et",
            CloseButtonText = "Hayır",
            IsSecondaryButtonEnabled = false,
            Owner = this,
        };
        // Enter and Escape both choose "Hayır" — the safe side: paused time is not billed.
        prompt.PreviewKeyDown += (_, args) =>
        {
            if (args.Key == System.Windows.Input.Key.Escape || args.Key == System.Windows.Input.Key.Enter)
            {
                // Marking the key handled keeps it from reaching the buttons, and running the
                // Close command gives a result other than Primary, so the method returns false.
                args.Handled = true;
                prompt.TemplateButtonCommand.Execute(Wpf.Ui.Controls.MessageBoxButton.Close);
            }
        };
        try
        {
            var answer = await prompt.ShowDialogAsync();
            // Only the primary button counts as yes; any error while showing the dialog is logged
            // and treated as no.
            return answer == Wpf.Ui.Controls.MessageBoxResult.Primary;
        }
        catch (Exception ex)
        {
            UiLog.Error("ResumeIncludePausedPrompt", ex);
            return false;
        }
    }
    private async void OnOrder(object sender, RoutedEventArgs e)
    {
        CancelMoveMode();
        if (_selectedTableId is not { } id) return;
        var it = _tables.FirstOrDefault(x => x.Id == id);
        // Orders can be added only to an occupied table.
        if (it is null || !it.Occupied) return;
        // Remember the session the order is meant for.
        var openedForSessionId = it.SessionId;
        try
        {
            var snap = await FetchSnapshotAsync();
            // Category names are looked up by id, so a product with no category, or with a
            // category missing from the snapshot, gets a null category name.
            var catMap = (snap?.ProductCategories ?? []).ToDictionary(c => c.Id, c => c.Name);
            // Only active products that are not ingredients are offered, so IsIngredient is always
            // false on these options.
            var products = (snap?.Products ?? [])
                .Where(p => p.IsActive && !p.IsIngredient)
                .Select(p => new ProductOption(p.Id, p.Name, p.Price, p.CategoryId,
                    Barcode: p.Barcode, CategoryName: p.CategoryId is { } cid && catMap.TryGetValue(cid, out var cn) ? cn : null,
                    IsIngredient: p.IsIngredient, SoldOut: p.SoldOut));
            // Categories from the snapshot, with their sort order, for grouping in the dialog.
            var cats = (snap?.ProductCategories ?? [])
                .Select(c => new CategoryOption(c.Id, c.Name, c.SortOrder));
            var dlg = new OrderDialog($"{it.Name} · Sipariş", products, cats, UiPreferences.SalesGridColumns, UiPreferences.ProductNameSize)
            { Owner = this };
            // Cancelling, or confirming an empty basket, sends nothing.
            if (dlg.ShowDialog() != true || dlg.Items.Count == 0) return;

            // The table may have changed while the dialog was open (bill closed or a new session opened);
            // then the order is not sent.
            if (!it.Occupied || it.SessionId != openedForSessionId)
            {
                StatusError($"{it.Name}: masa bu sırada değişti (hesap kapandı veya yeni oturum açıldı) — sipariş gönderilmedi.");
                return;
            }

            var items = dlg.Items.Select(i => new { productId = i.ProductId, name = i.Name, quantity = i.Quantity, unitPrice = i.UnitPrice }).ToList();
            // The session id recorded when the dialog opened is sent along with the table id.
            var resp = await Http.PostAsJsonAsync("/api/local/orders", new { tableId = it.Id, openedForSessionId, items });
            if (!resp.IsSuccessStatusCode)
            {
                var reason = await ServerErrorAsync(resp, "sunucu isteği reddetti");
                StatusError($"{it.Name}: sipariş eklenemedi — {reason}");
                return;
            }
            // If the body cannot be read, the order is still reported, without an amount, and the
            // lines are described from the dialog instead.
            var created = await SafeReadAsync<OrderRow>(resp);
            var ordered = DescribeCreatedOrder(created, dlg.Items);
            var amount = created is null ? "" : $" (₺{created.Total:N2})";
            Status($"{it.Name}: {ordered} eklendi{amount}");
            Feed($"{it.Name}: Oturum hesabına {ordered} eklendi{amount}", "order", "order.item_added");
            await RefreshSelectionAsync();
        }
        catch
        {
            // Any exception in this handler, including while loading the snapshot or showing the
            // dialog, marks the connection offline.
            SetConn(false);
        }
    }

    /// <summary>
    /// Prefers the lines the server returned and uses the dialog's lines only when the response had
    /// none, so the summary reflects what was actually stored; "boş adisyon" is the text used for
    /// an empty list.
    /// </summary>
    private static string DescribeCreatedOrder(OrderRow? created, IReadOnlyList<OrderItemDraft> draft)
    {
        if (created?.Items is { Count: > 0 } returnedItems)
            return OrderLineSummary.Describe(returnedItems.Select(i => new OrderLineSummaryItem(i.Name, i.Quantity)), "boş adisyon");
        return OrderLineSummary.Describe(draft.Select(i => new OrderLineSummaryItem(i.Name, i.Quantity)), "boş adisyon");
    }
}
