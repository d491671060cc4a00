/*
 * These MainWindow members carry out the cashier's table and account actions: freeing a
 * reservation, opening a session, switching a table between maintenance and service, taking over
 * or cancelling a cloud session, removing order lines, and coupon and loyalty requests. Most
 * handlers ask for confirmation in a message box first, then send JSON to `/api/local/...` through
 * the shared `Http` client. They report through `Status`, `StatusError` and `Feed`, and after a
 * success they call `LoadTablesAsync` and select the table again by id. Error bodies become text
 * through `ServerErrorAsync` and its siblings, which fall back to a caller-supplied phrase. Shared
 * state includes `_tables`, `_selectedTableId`, `_reservationsSig`, `_couponsUsable` and
 * `_nextPickerSession`.
 */
using System.Net;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Wpf.Ui.Controls;
using RalteTor.Edge.Shared;
using MBox = System.Windows.MessageBox;
using Button = Wpf.Ui.Controls.Button;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace RalteTor.Edge.UI;

public partial class MainWindow
{
    // ---- rezervasyonlar ----

    private async Task CancelTableReservationFromMenuAsync(TableItem it)
    {
        // The outer try catches any exception from the release request or the table reload and
        // calls SetConn(false) without a status message.
        try
        {
            string message;
            // Only the reservation lookup sits in this inner try, so a ModuleSwitchedOffException
            // falls back to a generic confirmation instead of ending the whole action.
            try
            {
                // A null page result becomes an empty list, so a missing response means "no
                // reservation found" rather than an exception.
                var rows = await GetModulePageAsync<List<ReservationRow>>("/api/local/reservations?upcoming=true") ?? [];
                // Takes the earliest pending reservation for this table; with pending rows at
                // 19:00 and 21:00, the 19:00 row drives the prompt text.
                var row = rows.Where(r => r.TableId == it.Id && ReservationStatus.IsPending(r.Status))
                              .OrderBy(r => r.ReservedAt).FirstOrDefault();
                // Stops only when the server has no pending row and the local table is also not
                // flagged reserved; a stale reserved flag with no row still leads to the offer to
                // free the table.
                if (row is null && !it.IsReserved)
                {
                    Status($"{it.Name}: aktif rezervasyon bulunamadı.");
                    return;
                }
                message = row is null
                    ? $"{it.Name} masasında açık rezervasyon görünmüyor. Masa serbest bırakılsın mı?"
                    : $"{it.Name} ({row.CustomerName}) rezervasyonunu iptal etmek istediğinize emin misiniz?";
            }
            catch (ModuleSwitchedOffException)
            {
                // Modül sonradan kapatılmış olabilir; eski tabloda rezervasyon işareti varsa engelleme.
                message = $"{it.Name} masasının rezervasyonu kaldırılsın mı?";
            }
            // Any answer but Yes, including closing the box, ends here before a request is sent.
            if (MBox.Show(message, "Rezervasyonu Kaldır",
                       MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // The release request carries only the table id in the path and an empty JSON object,
            // whichever prompt was shown.
            var resp = await Http.PostAsJsonAsync($"/api/local/tables/{it.Id}/release-reservation", new { });
            if (!resp.IsSuccessStatusCode)
            {
                StatusError("Rezervasyon kaldırılamadı: " + await ServerErrorAsync(resp, "işlem reddedildi"));
                return;
            }
            // This reservation signature is emptied only after a successful release and before the
            // tables reload.
            _reservationsSig = "";
            await LoadTablesAsync();
            Status($"{it.Name}: rezervasyon kaldırıldı.");
        }
        catch
        {
            SetConn(false);
        }
    }

    // ---- aksiyonlar ----

    private static MenuItem MenuAction(string header, SymbolRegular icon, Action action, string? styleKey = null, string? iconBrushKey = null)
    {
        // Every menu item gets a SymbolIcon; the icon brush and style are applied only when their
        // resource keys are given.
        var mi = new MenuItem
        {
            Header = header,
            Icon = new SymbolIcon { Symbol = icon }
        };
        // SetResourceReference binds the foreground to the resource key rather than copying its
        // current value, so later changes to that resource still apply. The cast holds because
        // Icon was just set to a SymbolIcon.
        if (iconBrushKey is not null)
            ((IconElement)mi.Icon).SetResourceReference(IconElement.ForegroundProperty, iconBrushKey);
        if (styleKey is not null)
            mi.Style = (Style)System.Windows.Application.Current.Resources[styleKey];
        // The click handler ignores sender and args; any context the action needs must be captured
        // in its closure.
        mi.Click += (_, _) => action();
        return mi;
    }

    private void OnCustomerMessage(TableItem it)
    {
        // The dialog receives the table id, session id and name, and template editing is enabled
        // only for users with the catalog.manage permission.
        new CustomerMessageWindow(Http, it.Id, it.SessionId, it.Name)
        {
            Owner = this, CanEditTemplates = Can("catalog.manage")
        }.ShowDialog();
    }

    /// <summary>
    /// The broadcast dialog is built by a factory from the station token instead of the Http
    /// client, with the same catalog.manage gate on templates.
    /// </summary>
    private void OnBroadcastCustomerMessage()
        => CustomerMessageWindow.ForAllOpenTables(this, _stationToken, Can("catalog.manage")).ShowDialog();

    private void OpenMessageTemplates()
    {
        new MessageTemplatesWindow(this, Http, null).ShowDialog();
    }

    private async Task OpenTableAsync(TableItem it, bool untimed, bool startInAmount = false)
    {
        // Tables already open here or in the cloud are refused before the shift check or any
        // network call.
        if (it.Occupied) { StatusError("Masa zaten açık."); return; }
        if (it.RemoteOccupied) { Status($"{it.Name} bulutta (web'de) açık — burada açılamaz."); return; }
        // Vardiya kontrolü: vardiya kapanmışsa önce aç.
        if (!await EnsureShiftOpenAsync()) return;
        try
        {
            // Masa kategorisine uygun tarifeler; hem süreli hem süresiz açılış için tarife seçilir.
            var snap = await FetchSnapshotAsync();
            // Offerable tariffs come from the snapshot, filtered by the table's category and
            // default tariff. Because FetchSnapshotAsync returns null on any error, a failed fetch
            // gives an empty list.
            List<SnapTariff> offerable = (snap?.Tariffs ?? []).Where(t => t.OfferableFor(it.CategoryId, it.DefaultTariffId)).ToList();
            decimal prepaid = 0m;
            // The untimed path never changes these defaults, so it always sends a cash method,
            // zero prepayment and no customer or time budget.
            string prepaidMethod = "cash";     // tahsilat yöntemi — her çıkış noktası gönderir
            decimal? timeBudget = null;   // tutara göre süreli açılışta uygulanan zaman bütçesi
            long? customerId = null;      // açılışla birlikte müşteriye bağlanacak id

            long tariffId;
            int? planned;

            if (untimed)
            {
                // Önseçim: CheckoutMath.PreselectTariffIndex; uygun tarife yoksa masanın varsayılan tarifesi.
                int sel = CheckoutMath.PreselectTariffIndex(offerable, t => t.Id, t => t.Name, it.DefaultTariffId);
                // If no tariff is preselected (index below zero), the table's default tariff is
                // used. If that is null too, the id becomes 0 and the open stops with "Tarife
                // bulunamadı".
                tariffId = sel >= 0 ? offerable[sel].Id : it.DefaultTariffId ?? 0;
                if (tariffId == 0) { StatusError("Tarife bulunamadı."); return; }
                planned = null;
            }
            else
            {
                // Tarife seçimiyle aç — her tarifenin güncel etkin ücreti sırayla alınır.
                List<TariffOption> tariffs = new();
                // Rates are fetched one after another, one request per offerable tariff. When a
                // rate comes back null, the effective rate and minimum stay null, but the base
                // hourly rate is still passed.
                foreach (var t in offerable)
                {
                    var rate = await FetchTariffRateAsync(t.Id);
                    tariffs.Add(new TariffOption(t.Id, t.Name, t.HourlyRate, rate?.EffectiveRate, rate?.EffectiveMinCharge));
                }
                // The dialog opens in amount mode when startInAmount is set. Its OpeningQuote
                // callback asks for a quote for this table, and the callback's second argument is
                // ignored.
                var dlg = new TariffDialog(it.Name, tariffs, it.DefaultTariffId)
                {
                    Owner = this, StationToken = _stationToken, InitialMode = startInAmount ? TimeLimitMode.Amount : TimeLimitMode.Plan,
                    OpeningQuote = (tariff, _, minutes, amount) => QuoteOpeningTimeAsync(it.Id, tariff, minutes, amount)
                };
                // Cancelling the dialog or getting no result ends the action without any request.
                if (dlg.ShowDialog() != true || dlg.Result is null) return;
                tariffId = dlg.Result.TariffId;
                planned = dlg.Result.PlannedMinutes;
                prepaid = dlg.Result.PrepaidAmount;
                prepaidMethod = dlg.Result.PrepaidMethod;
                timeBudget = dlg.Result.TimeBudgetAmount;
                customerId = dlg.Result.CustomerId;
            }

            // Müşteri zaten başka bir açık masada mı? Kasiyere bir kez onay sor; onaylarsa yine de
            // bu masaya bağlı olarak açılır.
            if (customerId is { } cidForConflict)
            {
                // The duplicate-customer check runs against the local _tables list and counts both
                // locally open and cloud-open tables.
                var other = _tables.FirstOrDefault(t =>
                    (t.Occupied || t.RemoteOccupied) && t.CustomerId == cidForConflict);
                // The prompt appears only when another table matches; answering No abandons the
                // open.
                if (other is not null && MBox.Show(
                        $"Seçilen müşteri zaten {other.Name} masasında açık bir oturuma sahip.\n\n"
                        + $"Yine de bu masaya da ({it.Name}) aynı müşteriyi bağlamak istiyor musunuz?",
                        "Müşteri Zaten Masada", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
            }

            // Both payloads carry the same fields, and the second adds `force`. It is built only
            // if the server demands manager approval. shiftChecked is true because
            // EnsureShiftOpenAsync already ran above.
            var resp = await OpenSessionWithOverrideAsync(new { tableId = it.Id, tariffId, plannedMinutes = planned,
                                                                prepaidAmount = prepaid, prepaidMethod, customerId, timeBudgetAmount = timeBudget },
                it, force => new { tableId = it.Id, tariffId, plannedMinutes = planned, prepaidAmount = prepaid,
                                   prepaidMethod, customerId, timeBudgetAmount = timeBudget, force },
                shiftChecked: true);
            // A null response here means the user declined the forced open.
            if (resp is null) return;      // vardiya açılamadı / kullanıcı iptal
            if (!resp.IsSuccessStatusCode)
            { StatusError("Masa açılamadı: " + await ServerErrorAsync(resp, "uygun değil")); return; }

            // Sunucunun döndürdüğü planlanan süre esas alınır.
            var opened = await SafeReadAsync<ClosedSessionView>(resp);
            // The server's planned minutes override the dialog value: if the dialog chose 60 and
            // the server returns 45, the messages show 45. If the body cannot be read, the dialog
            // value stays.
            if (opened?.PlannedMinutes is { } p) planned = p;

            if (!untimed)
            {
                // The status line has three forms: with a time budget it shows the amount and
                // minutes, otherwise it shows any prepayment, otherwise a plain "opened".
                var msg = timeBudget is { } tb
                    ? $"{it.Name}: {TimeLimitRules.Money(tb)} karşılığı {planned} dk açıldı{(prepaid > 0 ? $" (peşin {TimeLimitRules.Money(prepaid)})." : ".")}"
                    : prepaid > 0 ? $"{it.Name}: masa açıldı (peşin ₺{prepaid:N2})." : $"{it.Name}: masa açıldı.";
                Status(msg);
            }
            else
            {
                Status($"{it.Name}: süresiz açıldı.");
            }
            // The feed text includes minutes only for a timed open with a known planned value.
            Feed(untimed ? $"{it.Name}: Süresiz oturum başlatıldı"
                 : planned is { } pm ? $"{it.Name}: Oturum başlatıldı ({pm} dk)" : $"{it.Name}: Oturum başlatıldı",
                 "open", "session.started");
            // After the reload the table is looked up again by id instead of reusing `it`, and it
            // is selected only if it still exists.
            await LoadTablesAsync();
            var same = _tables.FirstOrDefault(x => x.Id == it.Id);
            if (same is not null) await SelectAsync(same);
        }
        catch (Exception ex)
        {
            // Any exception lands here, including failures inside the dialogs and the quote
            // callback.
            SetConn(false);
            StatusError("Masa açılamadı: " + ex.Message);
        }
    }

    /// <summary>
    /// Tries to open a session. Unless the caller already checked it, makes sure the shift is open first. If the
    /// server requires manager approval, asks the user and retries with force. Cancellation = null.
    /// </summary>
    /// <param name="shiftChecked">The caller has already ensured the shift is open.</param>
    private async Task<HttpResponseMessage?> OpenSessionWithOverrideAsync(object payload, TableItem it, Func<bool, object> withForce, bool shiftChecked = false)
    {
        // 1 — Vardiya kapalıysa önce aç.
        if (!shiftChecked && !await EnsureShiftOpenAsync()) return null;
        // The first attempt sends the caller's payload unchanged, without the force flag.
        var resp = await Http.PostAsJsonAsync("/api/local/sessions", payload);
        if (resp.IsSuccessStatusCode) return resp;
        // The error text is read once and used both to detect the approval case and as the body of
        // the prompt.
        var msg = await ServerErrorAsync(resp, "uygun değil");
        // 2 — Sunucu yönetici onayı istiyorsa kullanıcıya sor; onaylarsa zorlayarak tekrar dene.
        if (!msg.Contains("yönetici onayı gerekli", StringComparison.OrdinalIgnoreCase)) return resp;
        // The approval case is recognised only by the server message containing "yönetici onayı
        // gerekli", compared case-insensitively. Any other failure goes back to the caller as the
        // original response, for the caller to report.
        if (MBox.Show(msg + $"\n\n{it.Name} masasını yine de açmak istiyor musunuz?", "Masa uygun değil",
                      MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        { Status("Masa açılmadı."); return null; }

        // The forced retry's response is returned whether it succeeds or not. The warning feed
        // entry is written only on success.
        var forced = await Http.PostAsJsonAsync("/api/local/sessions", withForce(true));
        if (forced.IsSuccessStatusCode)
            Feed($"{it.Name}: Kapalı masa yönetici onayıyla açıldı ({msg})", "warn", "session.started");
        return forced;
    }

    private async Task SetTableServiceStatusAsync(TableItem it, string status)
    {
        // Any status other than "maintenance" is labelled and reported as putting the table back
        // in service.
        string label = status == "maintenance" ? "bakıma alınsın" : "servise alınsın";
        if (MBox.Show($"{it.Name} masası {label} mı?", "Masa durumu",
                      MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        // Without device permission, a manager approval PIN is required.
        string? approvalPin = null;
        // Users without device.manage must give an approval PIN, and cancelling the PIN dialog (a
        // null PIN) ends the action.
        if (!Can("device.manage"))
        {
            approvalPin = PinDialog.AskApproval(this, ApprovalPromptSite.TableStatus, "Masa durumunu değiştirmek için yönetici PIN'i girin", false, true);
            if (approvalPin is null) return;
        }

        try
        {
            // managerPin is null when the user has the permission, and approverUserId is always
            // sent as null here.
            var resp = await Http.PutAsJsonAsync($"/api/local/tables/{it.Id}/status",
                new { status, managerPin = approvalPin, approverUserId = (string?)null });
            if (!resp.IsSuccessStatusCode)
            {
                StatusError("Masa durumu değiştirilemedi: " + await ServerErrorAsync(resp, "yetki/uygunluk"));
                return;
            }
            Status(status == "maintenance" ? $"{it.Name}: bakıma alındı." : $"{it.Name}: servise alındı.");
            Feed($"{it.Name}: Masa {(status == "maintenance" ? "bakıma" : "servise")} alındı", "warn", "table.status");
            await LoadTablesAsync();
        }
        catch (Exception ex)
        {
            SetConn(false);
            StatusError("Masa durumu değiştirilemedi: " + ex.Message);
        }
    }

    private async Task<SnapshotDto?> FetchSnapshotAsync()
    {
        // Any failure, whether network, status or JSON, yields null, and OpenTableAsync treats
        // that as having no tariffs.
        try { return await Http.GetFromJsonAsync<SnapshotDto>("/api/local/snapshot", Json); }
        catch { return null; }
    }

    private static async Task<T?> SafeReadAsync<T>(HttpResponseMessage resp) where T : class
    {
        // An unreadable or mismatched body gives null instead of throwing, so callers keep their
        // own values.
        try { return await resp.Content.ReadFromJsonAsync<T>(Json); } catch { return null; }
    }

    /// <summary>Removes an order line. Returns whether the request succeeded; reports a failure when an approval PIN was given.</summary>
    private async Task<bool> RemoveOrderLineAsync(long orderId, long itemId, string origin, string? label = null, string? approvalPin = null)
    {
        try
        {
            // Without a PIN the request has no body; with a PIN the PIN is sent as JSON in
            // managerPin.
            var resp = string.IsNullOrEmpty(approvalPin)
                ? await Http.PostAsync($"/api/local/orders/{orderId}/items/{itemId}/remove", null)
                : await Http.PostAsJsonAsync($"/api/local/orders/{orderId}/items/{itemId}/remove", new { managerPin = approvalPin });
            // A failure is reported here only when a PIN was supplied. Without one, the caller
            // only gets false and decides what to show.
            if (!resp.IsSuccessStatusCode && !string.IsNullOrEmpty(approvalPin))
                StatusError("Kalem çıkarılamadı: " + await ServerErrorAsync(resp, "yönetici onayı"));
            // The feed names the removed item when a label is given, otherwise only the origin.
            if (resp.IsSuccessStatusCode)
                Feed(string.IsNullOrWhiteSpace(label)
                        ? "Adisyondan kalem çıkarıldı (" + origin + ")"
                        : $"Adisyondan {label} çıkarıldı ({origin})",
                     "warn", "order.item_removed");
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>Takes over a web session running on the masa (cloud → kasa): the hesap moves to the kasa.</summary>
    private async void OnAdoptRemote(object sender, RoutedEventArgs e)
    {
        // The handler needs a selected table with a cloud session id; otherwise it returns
        // silently.
        if (_selectedTableId is not { } id) return;
        var it = _tables.FirstOrDefault(x => x.Id == id);
        if (it?.RemoteCloudSessionId is not { } cloudId) return;
        try
        {
            // The button stays disabled during the request and is re-enabled in finally on every
            // path, including the early return on failure.
            BtnDevral.IsEnabled = false;
            var resp = await Http.PostAsJsonAsync($"/api/local/sessions/remote/{cloudId}/adopt", new { });
            if (!resp.IsSuccessStatusCode)
            {
                StatusError("Masa devralınamadı: " + await ServerErrorAsync(resp, "bağlantı/hata"));
                return;
            }
            Status($"{it.Name}: masa devralındı — hesap artık kasada.");
            Feed($"{it.Name}: bulut hesabı kasaya devralındı", "info", "session.adopted");
            await LoadTablesAsync();
            // The adopted table is selected again from the reloaded list so the view shows the
            // session that now lives at the kasa.
            var same = _tables.FirstOrDefault(x => x.Id == id);
            if (same is not null) await SelectAsync(same);
        }
        catch (Exception ex)
        {
            SetConn(false);
            StatusError("Masa devralınamadı: " + ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            BtnDevral.IsEnabled = true;
        }
    }

    /// <summary>Resolves a table ↔ cloud session clash: the kasa hesap stays valid and the panel hesap is cancelled.</summary>
    private async void OnResolveConflict(object sender, RoutedEventArgs e)
    {
        if (_selectedTableId is not { } id) return;
        var it = _tables.FirstOrDefault(x => x.Id == id);
        if (it is null) return;
        // Conflict id; else the remote session.
        if ((it.ConflictCloudSessionId ?? it.RemoteCloudSessionId) is not { } cloudId)
        {
            // Neither a conflict id nor a remote session id is known, so there is nothing to
            // cancel.
            StatusError("Paneldeki hesap bulunamadı — yenileyip tekrar deneyin.");
            return;
        }
        try
        {
            BtnCakismaCoz.IsEnabled = false;
            // Each click sends a new 32-character GUID without hyphens as the idempotency key, so
            // a repeated click counts as a separate request. The reason text is fixed.
            var resp = await Http.PostAsJsonAsync($"/api/local/sessions/remote/{cloudId}/cancel",
                new { reason = "Kasa çakışması — kasadaki hesap geçerli", idempotencyKey = Guid.NewGuid().ToString("N") });
            if (!resp.IsSuccessStatusCode)
            {
                StatusError("Çakışma çözülemedi: " + await ServerErrorAsync(resp, "bağlantı/hata"));
                return;
            }
            Status($"{it.Name}: paneldeki hesap iptal edildi — çakışma çözüldü.");
            Feed($"{it.Name}: çakışma çözüldü (paneldeki hesap iptal)", "info", "session.conflict");
            await LoadTablesAsync();
            var same = _tables.FirstOrDefault(x => x.Id == id);
            if (same is not null) await SelectAsync(same);
        }
        catch (Exception ex)
        {
            SetConn(false);
            StatusError("Çakışma çözülemedi: " + ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            BtnCakismaCoz.IsEnabled = true;
        }
    }

    private static async Task<string> ServerErrorAsync(HttpResponseMessage resp, string fallback)
    {
        // A blank or missing Error field, or a body that fails to parse, yields the fallback; for
        // example, `{"error":""}` returns the fallback text.
        try { var d = await resp.Content.ReadFromJsonAsync<ErrorDto>(Json); return string.IsNullOrWhiteSpace(d?.Error) ? fallback : d!.Error!; }
        catch { return fallback; }
    }

    private static async Task<(string Message, string? Code)> ServerErrorWithCodeAsync(HttpResponseMessage resp, string fallback)
    {
        // Same as ServerErrorAsync, but it also returns the server's error code, which is null
        // when the body cannot be parsed.
        try { var d = await resp.Content.ReadFromJsonAsync<ErrorDto>(Json); return (string.IsNullOrWhiteSpace(d?.Error) ? fallback : d!.Error!, d?.Code); }
        catch { return (fallback, null); }
    }

    /// <summary>404 (endpoint absent) or 403 with the permission-policy code → treated as missing.
    /// Any other 403 is a real rejection.</summary>
    private static async Task<(bool Missing, string Message)> DescribeEndpointFailureAsync(HttpResponseMessage resp, string fallback)
    {
        var (msg, code) = await ServerErrorWithCodeAsync(resp, fallback);
        // A 404 always counts as missing, whatever the body says. A 403 counts as missing only
        // when its code equals PermissionPolicyMissingCode, ignoring case, and any other 403
        // counts as a refusal.
        var missing = resp.StatusCode == HttpStatusCode.NotFound
            || (resp.StatusCode == HttpStatusCode.Forbidden && string.Equals(code, PermissionPolicyMissingCode, StringComparison.OrdinalIgnoreCase));
        return (missing, msg);
    }

    /// <summary>Refreshes whether coupons are usable via <c>/coupons/usable</c>. A connection error FALLS BACK to usable.</summary>
    private async Task RefreshCouponAvailabilityAsync()
    {
        try
        {
            // GetFromJsonAsync throws on a non-success status, so HTTP errors also reach the catch
            // and leave coupons usable.
            var body = await Http.GetFromJsonAsync<System.Text.Json.JsonElement>("/api/local/coupons/usable");
            // Only a JSON literal true counts; a missing property, a string "true" or false all
            // set usable to false.
            _couponsUsable = body.TryGetProperty("usable", out var u) && u.ValueKind == System.Text.Json.JsonValueKind.True;
        }
        catch
        {
            // Connection drop: DO NOT lock — let the gate at redemption decide.
            _couponsUsable = true;
        }
    }

    // ---- sadakat ----

    private async Task<(bool Valid, decimal Discount, string Message)> ValidateCouponAsync(string code, decimal amount)
    {
        try
        {
            // The status code is not checked, and any body is read as a validation result; a JSON
            // null gives "Doğrulanamadı".
            var resp = await Http.PostAsJsonAsync("/api/local/coupons/validate", new { code, sessionAmount = amount });
            var r = await resp.Content.ReadFromJsonAsync<CouponValidationDto>(Json);
            return r is null ? (false, 0m, "Doğrulanamadı") : (r.Valid, r.Discount, r.Message);
        }
        catch { return (false, 0m, "Bağlantı hatası"); }
    }


    /// <summary>Redeems points for their TL value against the open session; returns the value, 0 on failure.</summary>
    private async Task<decimal> RedeemValueForSessionAsync(long sessionId, long? customerId, int points)
    {
        try
        {
            // customerId can be null and is then sent as JSON null along with the points and
            // session id.
            var resp = await Http.PostAsJsonAsync("/api/local/loyalty/redeem-value", new { points, customerId, sessionId });
            var j = await resp.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
            // A value is returned only when "value" exists and is a JSON number. A non-object body
            // makes TryGetProperty throw, which the catch turns into 0.
            return j.TryGetProperty("value", out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number ? v.GetDecimal() : 0m;
        }
        catch { return 0m; }
    }


    /// <summary>Redeems points and returns their TL value, 0 on failure.</summary>
    private async Task<decimal> RedeemValueAsync(int points)
    {
        try
        {
            // Same endpoint and parsing as the session variant, but only the points are sent.
            var resp = await Http.PostAsJsonAsync("/api/local/loyalty/redeem-value", new { points });
            var j = await resp.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
            return j.TryGetProperty("value", out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number ? v.GetDecimal() : 0m;
        }
        catch { return 0m; }
    }


    /// <summary>Creates the customer picker, consuming a pending session/customer preselection.</summary>
    private CustomerPickDialog CreateCustomerPicker()
    {
        // The pending preselection is read and then cleared, so it applies to exactly one picker
        // and later pickers open with null ids.
        var s = _nextPickerSession;
        _nextPickerSession = null;
        return new CustomerPickDialog
        {
            Owner = this, StationToken = _stationToken,
            SessionId = s?.sessionId, InitialCustomerId = s?.customerId
        };
    }
}
