/*
 * Handles the shift handover, customer wallet top-ups and adjustments with their ledger, and
 * moving, merging or swapping table accounts by click modes or by drag and drop, all through a
 * local HTTP API. Each action takes the same path: check the UI selection, get a PIN or approval
 * through a dialog, post a request, report a rejection through StatusError, and on success update
 * status and feed and then reload. The mode fields _moveFromSessionId and _transferFromSessionId
 * are shared with OnTableSelect. The drag fields _dragCandidate, _dragSource and
 * _suppressSelectUntil carry a press from anchor to move to drop, which then hands off to the same
 * move and transfer methods. The request handlers catch any exception and mark the connection lost
 * with SetConn(false).
 */
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using RalteTor.Edge.Shared;
using Wpf.Ui.Controls;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;
using SymbolRegular = Wpf.Ui.Controls.SymbolRegular;
using TextBox = Wpf.Ui.Controls.TextBox;

namespace RalteTor.Edge.UI;

public partial class MainWindow : FluentWindow
{
    /// <summary>
    /// Compares the counted cash with _currentShiftExpectedCash, then asks for confirmation, then
    /// the PIN of the incoming staff member, and then posts. Example: expected 1250.00 and counted
    /// 1240.50 give a variance of -9.50 and the shortage label with 9.50. Counted 1260.00 gives the
    /// surplus label with 10.00.
    /// </summary>
    private async void OnHandoverShift(object sender, RoutedEventArgs e)
    {
        if (_currentShiftId is not { } shiftId) return; // no shift open
        // Rounding to two places before the subtraction keeps the variance and its label in whole
        // kuruş. An empty input counts as zero, which adds the extra zero-count warning line to
        // the prompt.
        var counted = Math.Round((decimal)(CountedCash.Value ?? 0), 2);
        var expected = _currentShiftExpectedCash;
        var variance = counted - expected;
        var varianceLabel = variance > 0 ? $"FAZLA: ₺{variance:N2}"
            : variance == 0 ? "Fark yok." : $"EKSİK: ₺{Math.Abs(variance):N2}";

        // The question icon is used only for an exact match with a non-zero count. Any variance,
        // or a count of zero, shows the warning icon.
        if (MessageBox.Show(
                $"Beklenen kasa: ₺{expected:N2}\nSayılan kasa:  ₺{counted:N2}\n\n{varianceLabel}\n\n" +
                (counted == 0m ? "⚠ Sayılan tutar SIFIR. Kasayı gerçekten saydınız mı?\n\n" : "") +
                "Vardiya devredilsin mi? (devralan personel PIN'i sorulacak)",
                "Vardiya devri", MessageBoxButton.YesNo,
                variance == 0m && counted > 0 ? MessageBoxImage.Question : MessageBoxImage.Warning)
            != MessageBoxResult.Yes) return;

        var pin = new PinDialog("Devralan personel PIN'ini girin", false) { Owner = this };
        // A cancelled dialog or a blank PIN stops here, before any request is sent.
        if (pin.ShowDialog() != true || string.IsNullOrWhiteSpace(pin.Pin)) return;

        try
        {
            var resp = await Http.PostAsJsonAsync($"/api/local/shifts/{shiftId}/handover",
                new HandoverShiftRequest(counted, "—", pin.Pin, counted));
            if (!resp.IsSuccessStatusCode)
            {
                // The server's rejection text comes through ServerErrorAsync, with the
                // PIN/authority hint as the fallback.
                var err = await ServerErrorAsync(resp, "PIN / yetki");
                StatusError("Vardiya devredilemedi: " + err);
                return;
            }
            var dto = await SafeReadAsync<ShiftSummaryDto>(resp);
            // The response names the new holder of the shift. When that name is missing or blank,
            // a generic word is shown instead.
            var to = string.IsNullOrWhiteSpace(dto?.OpenedBy) ? "devralan" : dto!.OpenedBy;
            Status("Vardiya devredildi → " + to + ". " + varianceLabel);
            Feed("Vardiya devri: " + to + " · " + varianceLabel, "money", "shift.handover");
            await LoadSettingsAsync();
        }
        catch
        {
            // Any exception here, including one from reading the response or reloading settings,
            // is reported as a connection failure.
            SetConn(false);
            StatusError("Vardiya devredilemedi (bağlantı).");
        }
    }

    // ---- wallet / balance + ledger ---------------------------------
    // Kept from a failed or unanswered top-up until one succeeds or another customer is picked.
    private string? _topupIdempotencyKey;

    /// <summary>
    /// Needs a selected customer and a wallet approval resolved against _perms. The amount is
    /// rounded to two places and posted together with the stored idempotency key.
    /// </summary>
    private async void OnTopup(object sender, RoutedEventArgs e)
    {
        if (BalanceCustCombo.SelectedItem is not CustomerOption cust) { StatusError("Önce bir müşteri seçin."); return; }
        var approval = PinDialog.ResolveWalletApproval(this, _perms, WalletAction.Topup,
            "Bakiye yüklemesi için yönetici PIN'i girin");
        // When approval is refused, the refusal text is shown if there is one. A plain cancel
        // returns silently.
        if (!approval.Proceed) { if (approval.Refusal is { } hr) StatusError(hr); return; }
        decimal amt = Math.Round((decimal)(TopupAmount.Value ?? 0), 2);
        try
        {
            // idempotency_key guards double-submit (double-click, network retry)
            // against double wallet credit — same key = same result, no new row.
            _topupIdempotencyKey ??= Guid.NewGuid().ToString("N");
            // Because ??= only creates a key when none is held, a retry after a rejected response
            // or an exception reuses the same key. Only a success or a customer change clears it.
            var resp = await Http.PostAsJsonAsync($"/api/local/customers/{cust.Id}/topup",
                new TopupRequest(amt, "cash", approval.ManagerPin, _topupIdempotencyKey));
            if (!resp.IsSuccessStatusCode)
            {
                var err = await ServerErrorAsync(resp, "yönetici PIN");
                StatusError("Yükleme reddedildi: " + err);
                return;
            }
            // The key is cleared only after success, so the next top-up gets a fresh key and
            // counts as a new credit, even for the same amount and customer.
            TopupAmount.Value = 0;
            _topupIdempotencyKey = null;
            // N0 shows no decimals, so 50.75 appears as 51 in the status and feed, while the
            // posted amount stays 50.75.
            Status($"{cust.Name}: ₺{amt:N0} bakiye yüklendi.");
            Feed($"{cust.Name}: Bakiye yüklendi (₺{amt:N0})", "money", "balance.topup");
            await LoadSettingsAsync();
        }
        catch { SetConn(false); }
    }

    /// <summary>
    /// The signed delta is rounded to two places. Zero is rejected before any PIN prompt, so no
    /// approval is asked for a change that would do nothing.
    /// </summary>
    private async void OnBalanceAdjust(object sender, RoutedEventArgs e)
    {
        if (BalanceCustCombo.SelectedItem is not CustomerOption cust) { StatusError("Önce bir müşteri seçin."); return; }
        decimal delta = Math.Round((decimal)(AdjustDelta.Value ?? 0), 2);
        if (delta == 0) { StatusError("Düzeltme tutarı sıfır olamaz."); return; }
        var approval = PinDialog.ResolveWalletApproval(this, _perms, WalletAction.Adjust,
            "Bakiye düzeltmesi için yönetici PIN'i girin");
        if (!approval.Proceed) { if (approval.Refusal is { } hr) StatusError(hr); return; }
        try
        {
            // idempotency_key: guards double-submit against double wallet credit.
            var resp = await Http.PostAsJsonAsync($"/api/local/customers/{cust.Id}/adjust",
                new AdjustBalanceRequest(delta, "adjustment", approval.ManagerPin, Guid.NewGuid().ToString("N")));
            // The fallback text names the manager PIN and a negative balance as the expected
            // causes of a rejection.
            if (!resp.IsSuccessStatusCode)
            {
                var err = await ServerErrorAsync(resp, "yönetici PIN / negatif bakiye");
                StatusError("Düzeltme reddedildi: " + err);
                return;
            }
            AdjustDelta.Value = 0;
            // The format always prints a sign: a delta of 5 shows as +5.00 and -2.5 as -2.50.
            Status($"{cust.Name}: bakiye düzeltildi ({delta:+0.00;-0.00} ₺).");
            await LoadSettingsAsync();
        }
        catch { SetConn(false); }
    }

    /// <summary>
    /// Any customer change drops the pending top-up key, so a key issued while one customer was
    /// selected is not sent for another. A cleared selection does not reload and leaves the
    /// previous ledger on screen.
    /// </summary>
    private async void OnBalanceCustChanged(object sender, SelectionChangedEventArgs e)
    {
        _topupIdempotencyKey = null;
        if (BalanceCustCombo.SelectedItem is CustomerOption cust) await LoadLedgerAsync(cust.Id);
    }

    /// <summary>
    /// Rebuilds _ledger from the server's balance state, keeping the order in which the movements
    /// arrive. A null response shows a balance of 0 and an empty list.
    /// </summary>
    private async Task LoadLedgerAsync(long customerId)
    {
        try
        {
            var state = await Http.GetFromJsonAsync<BalanceStateDto>(
                $"/api/local/customers/{customerId}/balance", Json);
            BalanceNow.Text = $"Güncel bakiye: ₺{state?.Balance ?? 0m:N2}";
            _ledger.Clear();
            foreach (var m in state?.Movements ?? new List<BalanceMovementDto>())
            {
                // CreatedAt is converted to local time and then formatted as day, abbreviated
                // month, hour and minute in the current culture.
                var when = m.CreatedAt.LocalDateTime.ToString("dd MMM HH:mm");
                // Each line shows the reason and time, then the signed delta and the resulting
                // balance. Example: a top-up of 20 that brings the balance to 45 shows +20.00 ₺ →
                // ₺45.00.
                _ledger.Add(new DetailLine(ReasonLabel(m.Reason) + " · " + when,
                    $"{m.Delta:+0.00;-0.00} ₺  →  ₺{m.BalanceAfter:N2}"));
            }
            // The empty-state text follows the rebuilt list, so it also appears when the request
            // returns no movements at all.
            LedgerEmpty.Visibility = _ledger.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch { SetConn(false); }
    }

    /// <summary>
    /// Maps the known reason codes to display labels. Any other code, and null, is returned
    /// unchanged.
    /// </summary>
    private static string? ReasonLabel(string? reason) => reason switch
    {
        "topup" => "Yükleme",
        "spend" => "Harcama",
        "refund" => "İade",
        "adjustment" => "Düzeltme",
        _ => reason,
    };
    /// <summary>
    /// Clicks are routed in this order. Clicks inside the post-drag window are ignored. An armed
    /// transfer wins over an armed move. Ctrl+click edits the multi-selection. Any other click
    /// opens the table's detail.
    /// </summary>
    private async void OnTableSelect(object sender, MouseButtonEventArgs e)
    {
        if ((sender as Border)?.Tag is not TableItem it) return;
        // BeginTableDrag sets this 250 ms ahead when a drag ends, so a table is not selected right
        // after a drag.
        if (DateTime.UtcNow < _suppressSelectUntil) return;

        if (_transferFromSessionId is { } transferSid)
        {
            // A transfer needs a target with a live session. An empty table is rejected and the
            // mode stays armed for another pick.
            if (!it.Occupied || it.SessionId is null)
            {
                StatusError("Hedef DOLU (aktif) bir masa seçin.");
                return;
            }
            var source = _tables.FirstOrDefault(table => table.SessionId == transferSid);
            // If no card still holds the source session, the mode is cancelled and the floor is
            // reloaded instead of acting on stale data.
            if (source is null) { CancelTransferMode(); StatusError("Kaynak oturum değişti. Masalar yenileniyor."); await RefreshTablesSafeAsync(); return; }
            await TransferIntoOccupiedAsync(transferSid, source, it);
            return;
        }

        if (_moveFromSessionId is { } fromSid)
        {
            // A move needs an empty target. An occupied table is rejected and the mode stays
            // armed.
            if (it.Occupied) { StatusError("Hedef boş bir masa seçin."); return; }
            await MoveSessionToTableAsync(fromSid, it);
            return;
        }

        // Ctrl+click toggles the table in the multi-selection.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            ToggleMultiSelection(it);
            return;
        }
        await SelectAsync(it);
    }

    /// <summary>
    /// Starting a multi-selection seeds it with the table open in the detail view. Example: table 3
    /// is selected and Ctrl+click on table 5 gives {3, 5}. Ctrl+click on 5 again removes it and
    /// leaves {3}, because HashSet.Add returns false for an id already present.
    /// </summary>
    private void ToggleMultiSelection(TableItem it)
    {
        if (_multiSelection.Count == 0 && _selectedTableId is { } cur && cur != it.Id) _multiSelection.Add(cur); // seed with current
        if (!_multiSelection.Add(it.Id)) _multiSelection.Remove(it.Id);
        ApplyMultiSelectionRings();
        RenderMultiSelection();
    }

    /// Card ring: prefer the multi-selection set when non-empty, else the detail selection.
    private void ApplyMultiSelectionRings()
    {
        foreach (var t in _tables)
            t.IsSelected = _multiSelection.Count > 0
                ? _multiSelection.Contains(t.Id)
                : (_selectedTableId is not null && t.Id == _selectedTableId.Value);
    }

    private void RenderMultiSelection()
    {
        // When either bar control is null, nothing is pruned or shown.
        if (StatMultiSelect is null || MultiSelectBar is null) return;
        // Ids of tables that are no longer in _tables are dropped first, so the count and sums
        // cover only cards still on the floor.
        _multiSelection.RemoveWhere(id => !_tables.Any(t => t.Id == id));
        var picked = _tables.Where(t => _multiSelection.Contains(t.Id)).ToList();
        // An empty set, including one emptied by the pruning above, hides both the stat text and
        // the bar.
        if (picked.Count == 0)
        {
            StatMultiSelect.Visibility = Visibility.Collapsed;
            MultiSelectBar.Visibility = Visibility.Collapsed;
            return;
        }
        // Totals of the selected tables: play time, open orders and running total.
        var play = picked.Sum(t => t.LiveAmount);
        var order = picked.Sum(t => t.OpenOrdersTotal);
        var running = picked.Sum(t => t.RunningTotal);
        // Example: two picked tables with running totals 120.00 and 80.50 show a count of 2 and a
        // total of ₺200.50.
        StatMultiSelect.Text = $"{picked.Count} masa seçili · süre ₺{play:N2} · sipariş ₺{order:N2} · toplam ₺{running:N2}";
        StatMultiSelect.Visibility = Visibility.Visible;
        MultiSelectBar.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Posts the move. When the server asks for long-open approval, it prompts through
    /// PromptLongOpenApprovalAsync and retries once with the manager PIN. A second failure ends
    /// with an error and a reload. Other errors and exceptions cancel move mode and reload the
    /// tables.
    /// </summary>
    private async Task MoveSessionToTableAsync(long sessionId, TableItem target)
    {
        try
        {
            // Captured before the request and later passed to ResolveTableForLongOpenError
            // together with the server error. It is null when no card holds the session.
            var sourceTable = _tables.FirstOrDefault(x => x.SessionId == sessionId);
            var resp = await Http.PostAsJsonAsync(
                $"/api/local/sessions/{sessionId}/move",
                new MoveSessionRequest(target.Id));
            if (!resp.IsSuccessStatusCode)
            {
                var err = await SafeReadAsync<ErrorDto>(resp);
                // Either the error code or the approval flag alone is enough to take the approval
                // path.
                if (err?.Code == "long_open_approval_required" ||
                    err?.RequiresManagerApproval == true)
                {
                    CancelMoveMode();
                    var errTable = ResolveTableForLongOpenError(err, sourceTable);
                    var (proceed, pin) = await PromptLongOpenApprovalAsync(
                        err?.Error ?? "Bu hesap çok uzun süredir açık", err?.Title, errTable, true);
                    // Declining the approval reloads the floor without sending a second request.
                    if (!proceed) { await RefreshTablesSafeAsync(); return; }
                    resp = await Http.PostAsJsonAsync($"/api/local/sessions/{sessionId}/move",
                        new MoveSessionRequest(target.Id, ManagerPin: pin));
                    if (!resp.IsSuccessStatusCode)
                    {
                        StatusError("Taşıma yapılamadı: " + await ServerErrorAsync(resp, "yönetici PIN onayı geçersiz"));
                        await RefreshTablesSafeAsync();
                        return;
                    }
                }
                else
                {
                    // The server's own message is preferred. The fixed text is used only when the
                    // message is blank or the body could not be read.
                    var msg = !string.IsNullOrWhiteSpace(err?.Error) ? err!.Error! : "oturum uygun değil";
                    CancelMoveMode();
                    StatusError("Taşıma yapılamadı: " + msg);
                    await RefreshTablesSafeAsync();
                    return;
                }
            }
            CancelMoveMode();
            // Setting _selectedTableId to the target before the reload makes SelectAsync below see
            // the same id. It therefore keeps the Danger Zone state and the current detail tab
            // instead of resetting them.
            _selectedTableId = target.Id;
            Status("Oturum " + target.Name + " masasına taşındı.");
            Feed("Oturum " + target.Name + " masasına taşındı", "warn", "session.moved");
            await LoadTablesAsync();
            // The target is looked up again by id in the reloaded _tables. If it is gone, nothing
            // is selected.
            var refreshed = _tables.FirstOrDefault(x => x.Id == target.Id);
            if (refreshed is not null) await SelectAsync(refreshed);
        }
        catch
        {
            CancelMoveMode();
            StatusError("Taşıma yapılamadı (oturum uygun değil).");
            await RefreshTablesSafeAsync();
        }
    }

    /// Account-aware target handling. When the target already carries an
    /// active account the POS offers an explicit Merge/Swap decision instead
    /// of assuming that a bare target id means "move".
    private async Task TransferIntoOccupiedAsync(
        long sourceSessionId, TableItem source, TableItem target)
    {
        // The target must hold a session that differs from the source session. Both checks run
        // before the Merge/Swap dialog opens.
        if (target.SessionId is not { } targetSessionId) { StatusError("Hedef DOLU (aktif) bir masa seçin."); return; }
        if (targetSessionId == sourceSessionId) { StatusError("Aynı oturuma aktarılamaz."); return; }

        var decision = new OccupiedTableActionDialog(source.Name, target.Name) { Owner = this };
        // Closing the dialog without a result, or choosing Cancel, disarms transfer mode and sends
        // no request.
        if (decision.ShowDialog() != true || decision.Action == OccupiedTableAction.Cancel)
        {
            CancelTransferMode();
            Status("Dolu masa işlemi iptal edildi; hesaplarda değişiklik yapılmadı.");
            return;
        }

        try
        {
            // Merge posts transfer-to with the target session. Swap posts swap with the target
            // session and both table ids.
            var resp = decision.Action == OccupiedTableAction.Merge
                ? await Http.PostAsJsonAsync($"/api/local/sessions/{sourceSessionId}/transfer-to",
                    new TransferSessionRequest(targetSessionId))
                : await Http.PostAsJsonAsync($"/api/local/sessions/{sourceSessionId}/swap",
                    new SwapSessionsRequest(targetSessionId, source.Id, target.Id));
            if (!resp.IsSuccessStatusCode)
            {
                var err = await SafeReadAsync<ErrorDto>(resp);
                // Only a Merge gets the long-open approval retry. A Swap error always takes the
                // generic branch below.
                if (decision.Action == OccupiedTableAction.Merge &&
                    (err?.Code == "long_open_approval_required" ||
                     err?.RequiresManagerApproval == true))
                {
                    CancelTransferMode();
                    var errTable = ResolveTableForLongOpenError(err, source);
                    var (proceed, pin) = await PromptLongOpenApprovalAsync(
                        err?.Error ?? "Bu hesap çok uzun süredir açık", err?.Title, errTable, true);
                    if (!proceed) { await RefreshTablesSafeAsync(); return; }
                    // A single retry carries the approval PIN as the second request argument. A
                    // second failure is reported and the floor is reloaded.
                    resp = await Http.PostAsJsonAsync($"/api/local/sessions/{sourceSessionId}/transfer-to",
                        new TransferSessionRequest(targetSessionId, pin));
                    if (!resp.IsSuccessStatusCode)
                    {
                        StatusError("İşlem yapılamadı: " + await ServerErrorAsync(resp, "yönetici PIN onayı geçersiz"));
                        await RefreshTablesSafeAsync();
                        return;
                    }
                }
                else
                {
                    var msg = !string.IsNullOrWhiteSpace(err?.Error)
                        ? err!.Error! : "oturum veya masa yerleşimi uygun değil";
                    CancelTransferMode();
                    StatusError("İşlem yapılamadı: " + msg);
                    await RefreshTablesSafeAsync();
                    return;
                }
            }

            CancelTransferMode();
            // The success text depends on the chosen action. In both cases the target card is
            // re-selected after the reload, as in the move path.
            var text = decision.Action == OccupiedTableAction.Swap
                ? $"{source.Name} ile {target.Name} masaları yer değiştirdi."
                : $"Hesap {target.Name} masasına aktarıldı.";
            Status(text);
            Feed(text, "warn", "session.moved");
            await LoadTablesAsync();
            var next = _tables.FirstOrDefault(table => table.Id == target.Id);
            if (next is not null) await SelectAsync(next);
        }
        catch
        {
            CancelTransferMode();
            StatusError("Dolu masa işlemi yapılamadı. Masalar yenileniyor.");
            await RefreshTablesSafeAsync();
        }
    }

    /// <summary>
    /// Used on failure paths: any exception from LoadTablesAsync is swallowed and marks the
    /// connection lost, so this reload never throws out of the callers' catch blocks.
    /// </summary>
    private async Task RefreshTablesSafeAsync()
    {
        try { await LoadTablesAsync(); }
        catch { SetConn(false); }
    }

    //  Drag & drop of an account from one table card onto another
    // ------------------------------------------------------------------
    //
    // A CLICK selects the table, a DRAG moves its account. Therefore:
    //
    //   • OnTableDragAnchor only ANCHORS the press (and forgets it on a
    //     double-click).
    //   • A later OnTableDragMove past the system drag threshold (with the
    //     LEFT button still down) promotes the anchor into a real drag
    //     (DoDragDrop). A release before the threshold stays a plain click.
    //   • _suppressSelectUntil keeps OnTableSelect from re-selecting a table
    //     for a short moment after a drag ends.
    //
    // Dropping onto an occupied table opens the Merge/Swap decision; dropping
    // onto an empty table opens a small menu that confirms and moves the account.

    private void OnTableDragAnchor(object sender, MouseButtonEventArgs e)
    {
        // Every press first clears the earlier candidate, so a press rejected below can never
        // promote a stale table.
        _dragCandidate = null;
        if (e.ClickCount != 1) return; // double-click is not a drag
        if (sender is not Border { Tag: TableItem t }) return;
        // Armed click modes and Ctrl+click take precedence. In those cases the press stays a plain
        // click for OnTableSelect.
        if (_transferFromSessionId is not null || _moveFromSessionId is not null) return; // move/transfer mode armed
        if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control) return;   // multi-select
        if (!CanDragAccount(t)) return;
        // Both the anchor and the later move positions come from GetPosition(null), so their
        // difference is measured in one coordinate frame.
        _dragAnchor = e.GetPosition(null);
        _dragCandidate = t;
        // The drag is promoted from MouseMove while the left button is still down.
    }

    private void OnTableDragMove(object sender, MouseEventArgs e)
    {
        var candidate = _dragCandidate;
        // A non-null _dragSource means a drag is already running, so further moves are ignored
        // until it ends.
        if (candidate is null || _dragSource is not null) return;
        // Releasing the button before the threshold discards the candidate and leaves the press as
        // a plain click.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            _dragCandidate = null;
            return;
        }
        if (sender is not Border card) return;
        var pos = e.GetPosition(null);
        // Movement past the threshold on either axis promotes the drag. Example: a move of 10
        // pixels right and 0 down starts the drag whenever the horizontal threshold is below 10.
        if (Math.Abs(pos.X - _dragAnchor.X) <  SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(pos.Y - _dragAnchor.Y) <  SystemParameters.MinimumVerticalDragDistance) return;
        BeginTableDrag(card, candidate);
    }

    /// <summary>
    /// DoDragDrop returns only when the drag ends, by a drop or a cancel. The finally block then
    /// always resets the source flag, the hints and _dragSource, and arms the 250 ms selection
    /// suppression.
    /// </summary>
    private void BeginTableDrag(DependencyObject card, TableItem source)
    {
        _dragCandidate = null;
        _dragSource = source;
        source.IsDragSource = true;
        Status(source.Name + ": hesabı bırakacağınız masanın üstüne gelin.");
        try
        {
            // The data object carries only the source id. OnTableDrop reads the source from
            // _dragSource, so a drop that did not start here is ignored.
            DragDrop.DoDragDrop(card, new DataObject(TableDragFormat, source.Id), DragDropEffects.Move);
        }
        finally
        {
            source.IsDragSource = false;
            ClearDropHints();
            _dragSource = null;
            _suppressSelectUntil = DateTime.UtcNow.AddMilliseconds(250);
        }
    }

    // Legal target: not the source itself, and not held by a remote or
    // cloud session or in conflict.
    private static bool DropAllowed(TableItem source, TableItem target) =>
        target.Id != source.Id && !target.RemoteOccupied && !target.Conflict
        && target.RemoteCloudSessionId is null;

    private void OnTableDragOver(object sender, DragEventArgs e)
    {
        var source = _dragSource;
        // Only drags started by BeginTableDrag are handled. Other drag data over a card is left
        // alone.
        if (source is null || sender is not Border { Tag: TableItem target }) return;
        var allowed = DropAllowed(source, target);
        e.Effects = allowed ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
        // Stale hints on every other card are cleared on each event, so only the card under the
        // pointer shows accept or reject.
        foreach (var other in _tables)
            if (!ReferenceEquals(other, target) && other.DropHint != TableDropHint.None) other.DropHint = TableDropHint.None;
        target.DropHint = allowed ? TableDropHint.Accept : TableDropHint.Reject;
    }

    private void OnTableDragLeave(object sender, DragEventArgs e)
    {
        if (sender is Border { Tag: TableItem target }) target.DropHint = TableDropHint.None;
    }

    private void OnTableDrop(object sender, DragEventArgs e)
    {
        if (sender is not Border { Tag: TableItem target }) return;
        e.Handled = true;
        // Hints are cleared before the checks, so they disappear even for a rejected drop or a
        // foreign drag.
        ClearDropHints();
        if (_dragSource is not { } source) return;
        if (!DropAllowed(source, target))
        {
            StatusError(target.Name + ": buraya bırakılamaz (bulut oturumu veya kaynağın kendisi).");
            return;
        }
        // Defer one dispatcher beat so the drag operation finishes unwinding first.
        var sourceTableId = source.Id;
        // Ids are handed on rather than cards, and ResolveTableDrop looks both cards up again in
        // _tables when the deferred call runs.
        var targetTableId = target.Id;
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => ResolveTableDrop(sourceTableId, targetTableId)));
    }

    private void ClearDropHints()
    {
        foreach (var t in _tables) t.DropHint = TableDropHint.None;
    }

    /// <summary>
    /// Checks again after the deferral. Both cards must still exist, the user needs
    /// session.transfer, and the source must still hold a session. An occupied target then goes to
    /// the Merge/Swap path and an empty one to the confirmation menu.
    /// </summary>
    private async void ResolveTableDrop(long sourceTableId, long targetTableId)
    {
        var source = _tables.FirstOrDefault(t => t.Id == sourceTableId);
        var target = _tables.FirstOrDefault(t => t.Id == targetTableId);
        // A missing card means the floor changed, so the tables are reloaded and nothing is moved.
        if (source is null || target is null) { await RefreshTablesSafeAsync(); return; }
        if (!Can("session.transfer")) { StatusError("Hesap aktarma yetkiniz yok."); return; }
        // The account may have closed or moved during the drag.
        if (!source.Occupied || source.SessionId is not { } sourceSessionId)
        {
            StatusError(source.Name + ": hesap bu sırada kapandı veya taşındı — hiçbir işlem yapılmadı.");
            await RefreshTablesSafeAsync();
            return;
        }

        if (target.Occupied)
        {
            await TransferIntoOccupiedAsync(sourceSessionId, source, target);
            return;
        }

        ShowEmptyDropMenu(source, target);
    }

    /// <summary>
    /// The primary item leads to ConfirmAndMoveAsync. The dismiss item only reports that nothing
    /// changed.
    /// </summary>
    private void ShowEmptyDropMenu(TableItem source, TableItem target)
    {
        // Opened at the mouse pointer, where the drop happened.
        var menu = new ContextMenu { Placement = PlacementMode.MousePoint, PlacementTarget = this };
        menu.Items.Add(MenuAction("Hesabı Aktar → " + target.Name, SymbolRegular.ArrowSwap24,
            async () => await ConfirmAndMoveAsync(source, target), "MenuItemPrimary"));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuAction("Vazgeç", SymbolRegular.Dismiss24, () => Status("Aktarma iptal edildi; hiçbir değişiklik yapılmadı.")));
        menu.IsOpen = true;
    }

    private async Task ConfirmAndMoveAsync(TableItem source, TableItem target)
    {
        // The source's session is read again when the menu item is clicked, not when the menu
        // opened.
        if (!source.Occupied || source.SessionId is not { } sessionId)
        {
            StatusError(source.Name + ": hesap bu sırada kapandı veya taşındı — hiçbir işlem yapılmadı.");
            await RefreshTablesSafeAsync();
            return;
        }
        // No is the default button, so pressing Enter cancels the transfer.
        if (MessageBox.Show(this, $"{source.Name} masasındaki açık hesap {target.Name} masasına aktarılacak. Devam edilsin mi?",
                "Hesabı Aktar", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            Status("Aktarma iptal edildi; hiçbir değişiklik yapılmadı.");
            return;
        }
        await MoveSessionToTableAsync(sessionId, target);
    }

    /// <summary>
    /// Clears the multi-selection and re-rings every card. It then paints the detail from the
    /// in-memory item before awaiting the lists, and afterwards restores the floor scroll.
    /// </summary>
    private async Task SelectAsync(TableItem it)
    {
        _multiSelection.Clear();
        RenderMultiSelection();
        // IsSelected is owned by SelectAsync: every card's selection ring is
        // re-evaluated against the newly selected table.
        foreach (var other in _tables) other.IsSelected = other.Id == it.Id;
        // Collapse the Danger Zone only when switching TABLES, so a reselect
        // of the same table keeps the form open for the operator.
        var sameTable = _selectedTableId == it.Id;
        if (!sameTable)
        {
            DangerZone.IsExpanded = false;
        }
        _selectedTableId = it.Id;
        // Remember the floor scroll so the grid does not jump after selecting.
        var floorOffset = TablesGridScroll?.VerticalOffset ?? 0;
        // Apply the detail panel state on every select.
        ApplyDetailPanelState();
        // Paint header / detail from the in-memory snapshot before the first await.
        PopulateHeaderDetail(it);
        // Only a switch to a different table forces the Orders tab. A reselect keeps the current
        // tab.
        if (!sameTable) ShowDetailTab(DetailTab.Orders);
        await LoadDetailListsAsync(it);
        // Restore the floor scroll if it moved while the lists were loading.
        if (TablesGridScroll is not null &&
            Math.Abs(TablesGridScroll.VerticalOffset - floorOffset) > 0.5)
        {
            // The 0.5 tolerance ignores sub-pixel drift. Example: an offset of 300 before loading
            // and 420 after scrolls back to 300.
            TablesGridScroll.ScrollToVerticalOffset(floorOffset);
        }
    }
}
