/*
 * Fills the detail panel for a selected table and handles automatic receipt printing after
 * checkout. For an occupied table it builds session facts, then the bill and order lines. For a
 * free table that is not occupied remotely, it builds the tariff choices for quick opening
 * instead. All results go into local lists first and are copied into the shared panel collections
 * only if no newer load has started.
 */
using RalteTor.Edge.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Windows;

namespace RalteTor.Edge.UI;

public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    async Task LoadDetailListsAsync(TableItem it)
    {
        // Each call bumps the shared counter and keeps its own value, so IsCurrent turns false
        // once a later selection starts a newer load. Results from the older call are then dropped
        // at each check after an await.
        var requestVersion = ++_detailListsVersion;
        bool IsCurrent() => requestVersion == _detailListsVersion;

        var info = new List<DetailLine>();
        var adisyon = new List<DetailLine>();
        var orderLines = new List<OrderLineVm>();
        List<TariffOption>? tariffOptions = null;
        SessionInfoRow? live = null;
        _selLive = null;

        if (it.Occupied && it.SessionId is { } infoSid)
        {
            try
            {
                var sessions = await Http.GetFromJsonAsync<List<SessionInfoRow>>("/api/local/sessions", Json);
                var row = (sessions ?? new List<SessionInfoRow>()).FirstOrDefault(s => s.Id == infoSid);
                if (row is not null)
                {
                    live = row;
                    var snapshot = await FetchSnapshotAsync();
                    var snapTariff = snapshot?.Tariffs?.FirstOrDefault(t => t.Id == row.TariffId);
                    var rate = await FetchTariffRateAsync(row.TariffId);

                    info.Add(new DetailLine("Başlangıç Saati", row.DisplayStartedAt.ToLocalTime().ToString("HH:mm", Tr)));
                    info.Add(new DetailLine("Kullanım Süresi", FormatDuration(row.ActiveSeconds)));
                    // The total planned time is preferred over the plain planned minutes; when
                    // both are null the label reads "Süresiz".
                    var totalPlanned = row.TotalPlannedMinutes ?? row.PlannedMinutes;
                    info.Add(new DetailLine("Planlanan", totalPlanned is { } plannedTotal ? DurationLabel.Format(plannedTotal) : "Süresiz"));

                    if (row.PlannedMinutes is { } plannedMinutes && !it.Paused)
                    {
                        // Remaining time is in seconds. For example, 90 planned minutes with 6000
                        // active seconds gives 5400 - 6000 = -600, so the end time gets the
                        // overrun text for 600 seconds. A counting-down clock anchor supplies the
                        // end time; otherwise it is projected from now.
                        var remaining = plannedMinutes * 60 - row.ActiveSeconds;
                        var end = it.ClockAnchor is { CountsDown: true } anchor
                            ? anchor.Pivot.ToLocalTime().DateTime
                            : DateTime.Now.AddSeconds(remaining);
                        info.Add(new DetailLine("Bitiş", remaining > 0
                            ? end.ToString("HH:mm", Tr)
                            : end.ToString("HH:mm", Tr) + " · " + TimeLimitRules.OverrunText(-remaining)));
                    }

                    // Name and hourly rate prefer the fetched rate, then the snapshot tariff; the
                    // name falls back to "#" plus the id.
                    var tariffName = rate?.Name ?? snapTariff?.Name ?? $"#{row.TariffId}";
                    if (IsCurrent()) SetLiveSessionFacts(it, infoSid, tariffName, row.DisplayStartedAt);
                    decimal? hourly = rate is not null ? rate.EffectiveRate : snapTariff?.HourlyRate;
                    info.Add(new DetailLine("Tarife", tariffName));
                    if (hourly is { } hourlyRate) info.Add(new DetailLine("Saat Ücreti", $"₺{hourlyRate:N2}"));
                    // A positive minimum charge on the session wins over the tariff's, and a line
                    // appears only when the result is above zero.
                    var minCharge = row.MinCharge > 0m ? row.MinCharge : rate?.MinCharge ?? 0m;
                    if (minCharge > 0m) info.Add(new DetailLine("Taban Ücret", $"₺{minCharge:N2}"));
                    if (it.CustomerId.HasValue)
                        info.AddRange(await MemberDiscountLinesAsync(infoSid, it.RunningTotal));
                }
            }
            catch { }
        }
        else if (!it.RemoteOccupied)
        {
            try
            {
                var options = new List<TariffOption>();
                var snapshot = await FetchSnapshotAsync();
                // The table's default tariff is listed even when it is inactive, so it can still
                // be preselected.
                foreach (var tariff in (snapshot?.Tariffs ?? new List<SnapTariff>()).Where(t => t.IsActive || t.Id == it.DefaultTariffId))
                {
                    var rate = await FetchTariffRateAsync(tariff.Id);
                    options.Add(new TariffOption(tariff.Id, tariff.Name, tariff.HourlyRate, rate?.EffectiveRate, rate?.EffectiveMinCharge));
                }
                tariffOptions = options;
            }
            catch { }
        }

        // Stop here if a newer load began during the session fetches.
        if (!IsCurrent()) return;
        var canEdit = CanEditOrderLines();
        if (it.Occupied && it.SessionId is { } sid)
        {
            // A first pass with no orders fills the session part of the panel. If the orders
            // request then throws, the catch keeps that output instead of leaving the panel empty.
            ApplySessionBreakdownToPanel(it, live, Array.Empty<OrderRow>(), info, adisyon, orderLines, canEdit, null, false);
            try
            {
                var orders = await Http.GetFromJsonAsync<List<OrderRow>>("/api/local/orders", Json) ?? new List<OrderRow>();
                var sessionOrders = orders.Where(o => o.SessionId == sid).ToList();
                var kitchenMap = await FetchTableKitchenMapAsync(it.Id);
                ApplySessionBreakdownToPanel(it, live, sessionOrders, info, adisyon, orderLines, canEdit, kitchenMap, _kitchenGate.CanRequest);
            }
            catch { }
        }

        // Clearing and refilling happen only for the current request, so a superseded call cannot
        // overwrite a newer selection's lines.
        if (!IsCurrent()) return;
        _selInfo.Clear();
        foreach (var line in info) _selInfo.Add(line);
        _adisyon.Clear();
        foreach (var line in adisyon) _adisyon.Add(line);
        _orderLines.Clear();
        foreach (var line in orderLines) _orderLines.Add(line);
        // Records the session, edit permission, kitchen gate and lines that were just rendered.
        _selectedOrdersSig = BuildOrderLinesSignature(it.SessionId, canEdit, _kitchenGate.CanRequest, orderLines);
        UpdateOrderKitchenChip(orderLines);
        _selLive = live;

        // Tariff options exist only for a free table. The quick-open form is reset to its
        // defaults, and the amount is recomputed for the preselected tariff.
        if (tariffOptions is not null)
        {
            QoTariff.ItemsSource = tariffOptions;
            QoTariff.SelectedIndex = CheckoutMath.PreselectTariffIndex<TariffOption>(tariffOptions, t => t.Id, t => t.Name, it.DefaultTariffId);
            ClearQuickOpenEntries();
            QoDInf.IsChecked = true;
            QoP0.IsChecked = true;
            RefreshQuickOpenAmount();
        }

        SelInfoPanel.Visibility = _selInfo.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        PeriodsGroup.Visibility = _adisyon.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        ApplyAdisyonEmptyState();

        // IsCurrent is passed in so change loading can stop early if the selection moves on.
        await LoadSessionChangesAsync(it, IsCurrent);
        if (!IsCurrent()) return;

        // History paging state belongs to one table, so the cursor, items and voided note are
        // cleared when a different table is shown.
        if (_historyLoadedFor != it.Id)
        {
            _historyLoadedFor = null;
            _historyCursor = null;
            _history.Clear();
            BtnHistoryMore.Visibility = Visibility.Collapsed;
            _historyHiddenVoided = 0;
            HistoryVoidedNote.Visibility = Visibility.Collapsed;
        }

        if (_detailTab == DetailTab.Timeline)
            await LoadTimelineAsync(it);
        else if (_detailTab == DetailTab.History)
            await LoadHistoryAsync(it, false);
    }

    async Task<string> AutoPrintReceiptAsync(long sessionId)
    {
        // Returns an empty note when auto-printing is off or settings are missing. Otherwise it
        // posts the receipt, reports the outcome and returns its status note.
        if (_settings?.AutoPrintReceipt != true) return string.Empty;
        var outcome = await PostReceiptAsync($"/api/local/sessions/{sessionId}/receipt");
        NotifyAutomaticPrint(outcome, "Hesap fişi");
        return outcome.StatusNote;
    }
}
