/*
 * Builds the bill breakdown for the selected table's session and writes it into the detail panel's
 * lists and controls. BuildSessionBreakdown merges up to three sources: an optional fresh session
 * row, live session info and the cached table item. For most fields the fresher source wins. It
 * then flattens periods, transfers and open order lines into input records for
 * SessionBillBreakdown.Build. ApplySessionBreakdownToPanel calls it and refills caller-owned lists
 * in place: detail lines (only when the list is non-empty), tariff period lines and grouped order
 * lines. It also sets the period title and extra-text controls.
 */
using System.Windows;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

public partial class MainWindow
{
    /// <summary>
    /// All optional arguments may be null, and each field then falls back to the table item.
    /// </summary>
    private static SessionBillBreakdown BuildSessionBreakdown(
        TableItem it,
        SessionRow? freshSession = null,
        SessionInfoRow? liveInfo = null,
        IReadOnlyList<OrderRow>? openOrders = null,
        string? resolvedTariffName = null,
        DateTimeOffset? endedAt = null)
    {
        var periods = freshSession?.Periods ?? it.Periods;
        var transfers = freshSession?.Transfers ?? liveInfo?.Transfers ?? it.Transfers;
        // When neither source has periods, an empty list keeps the projection below from failing
        // on null.
        periods ??= new List<PeriodRow>();

        var periodInputs = periods.Select(p => new BreakdownPeriodInput(
            p.TariffId,
            p.TariffName,
            p.StartedAt,
            p.EndedAt,
            p.Minutes,
            p.Amount)).ToList();

        var transferInputs = (transfers ?? new List<TransferRow>())
            .Select(t => new BreakdownTransferInput(
                t.FromTable,
                t.TariffName,
                t.Minutes,
                t.Amount,
                t.At)).ToList();

        // Orders whose Items is null add no lines. Each emitted line carries its parent order id
        // and that order's transferred-from table.
        var orderInputs = (openOrders ?? Array.Empty<OrderRow>())
            .SelectMany(o => (o.Items ?? new List<OrderItemRow>())
                .Select(li => new BreakdownOrderLineInput(
                    o.Id,
                    li.Id,
                    li.Name,
                    li.Quantity,
                    li.LineTotal,
                    o.TransferredFromTable,
                    li.ProductId,
                    li.UnitPrice)))
            .ToList();

        var tableName = it.Name;
        var liveAmount = freshSession?.LiveAmount ?? it.LiveAmount;
        var tariffName = resolvedTariffName ?? freshSession?.TariffName ?? it.TariffName;
        // Here the precedence differs from the other fields: the live display start beats the
        // fresh session's ArrivedAt, which in turn beats its StartedAt.
        var startedAt = liveInfo?.DisplayStartedAt ?? freshSession?.ArrivedAt ?? freshSession?.StartedAt ?? it.StartedAt;
        // Active seconds are turned into minutes and clamped so a negative value never reaches the
        // breakdown.
        var usageMinutes = Math.Max(
            0,
            (freshSession?.ActiveSeconds ?? liveInfo?.ActiveSeconds ?? it.ActiveSeconds) / 60);
        var transferredAmount = freshSession?.TransferredAmount ?? it.TransferredAmount;
        var transferredFrom = freshSession?.TransferredFrom ?? it.TransferredFrom;
        var paidAmount = freshSession?.PaidAmount ?? it.PaidSoFar;
        var prepaidAmount = freshSession?.PrepaidAmount ?? it.PrepaidAmount;
        var openingFee = freshSession?.OpeningFee ?? it.OpeningFee;

        // Arguments are positional, so their order must match Build's parameter list exactly.
        return SessionBillBreakdown.Build(
            tableName,
            liveAmount,
            tariffName,
            startedAt,
            endedAt,
            usageMinutes,
            periodInputs,
            transferredAmount,
            transferredFrom,
            transferInputs,
            orderInputs,
            0m,
            paidAmount,
            prepaidAmount,
            openingFee);
    }

    /// <summary>
    /// Passed to BuildPanelLines as the limit when fitting the detail lines.
    /// </summary>
    private const int PanelLineSafetyCap = 10;

    private void ApplySessionBreakdownToPanel(
        TableItem it,
        SessionInfoRow selectedLive,
        IReadOnlyList<OrderRow> sessionOrders,
        List<DetailLine> detailLines,
        List<DetailLine> tariffPeriods,
        List<OrderLineVm> orderLines,
        bool canEditLines,
        IReadOnlyDictionary<long, string>? activeKitchenByItemId = null,
        bool canAccessKitchen = false)
    {
        // Reuses the tariff name the panel already shows in its "Tarife" row, so both places
        // agree. With no such row it is null and the session or item name is used.
        var resolvedTariffName = detailLines.FirstOrDefault(d => d.Left == "Tarife")?.Right;
        // With freshSession null, values come from selectedLive where it provides them and
        // otherwise from the table item.
        var breakdown = BuildSessionBreakdown(it, freshSession: null, liveInfo: selectedLive, openOrders: sessionOrders,
            resolvedTariffName: resolvedTariffName);

        // An empty detail list is left empty rather than filled from the breakdown.
        if (detailLines.Count > 0)
        {
            // Only these labelled rows are kept as timeline input, and every other existing row is
            // dropped. The filtered copy is taken before the Clear below empties the source list.
            var timelineLines = detailLines
                .Where(d => d.Left is "Başlangıç Saati" or "Kullanım Süresi" or "Planlanan" or "Bitiş"
                    or "Tarife" or "Saat Ücreti" or "Taban Ücret")
                .Select(d => new BreakdownKeyValueLine(d.Left, d.Right))
                .ToList();
            detailLines.Clear();
            var fittedLines = breakdown.BuildPanelLines(timelineLines, PanelLineSafetyCap);
            foreach (var line in fittedLines)
                detailLines.Add(new DetailLine(line.Left, line.Right));
        }

        tariffPeriods.Clear();
        foreach (var line in breakdown.PeriodsGroupLines)
            tariffPeriods.Add(new DetailLine(line.Left, line.Right));

        // PeriodsGroupTitle is null-checked before use, unlike SelExtra.
        if (PeriodsGroupTitle is not null)
            PeriodsGroupTitle.Text = breakdown.PeriodsGroupTitle;
        SelExtra.Text = breakdown.SelExtraText;
        // The extra line is collapsed whenever the breakdown produces no text for it.
        SelExtra.Visibility = string.IsNullOrEmpty(breakdown.SelExtraText)
            ? Visibility.Collapsed
            : Visibility.Visible;

        orderLines.Clear();
        // Adisyondaki her satır toplu gruplanır: aynı ürün birden çok kez SİPARİŞ EDİLMİŞ olsa bile
        // tek satır ve toplam adet gösterilir.
        var groupInputs = new List<OrderLineGroupInput>();
        // Badges are keyed by (order id, item id), so each group can look up the badge of its
        // latest member after grouping.
        var badgeByLine = new Dictionary<(long OrderId, long ItemId), OrderKitchenBadge>();
        foreach (var o in sessionOrders)
        {
            foreach (var li in o.Items ?? new List<OrderItemRow>())
            {
                // The badge is resolved once per raw line, and its stage is also passed into the
                // grouping input.
                var badge = OrderLineKitchenStatus.ResolveBadge(
                    li.Id, li.KitchenStatus, activeKitchenByItemId, canAccessKitchen);
                badgeByLine[(o.Id, li.Id)] = badge;
                groupInputs.Add(new OrderLineGroupInput(
                    o.Id, li.Id, li.ProductId, li.Name, li.Quantity, li.UnitPrice, li.LineTotal,
                    o.TransferredFromTable, badge.Stage, o.AddedByName));
            }
        }

        // Each group becomes one row. Quantity and total are the group sums, while ids, price,
        // transfer source and author come from the latest member.
        foreach (var group in OrderLineGrouping.Group(groupInputs))
        {
            var latest = group.Latest;
            // Falls back to a hidden badge if the latest member has no entry in the map.
            var badge = badgeByLine.TryGetValue((latest.OrderId, latest.ItemId), out var b)
                ? b
                : OrderKitchenBadge.Hidden;
            // Whether the row can be increased is judged from the latest member only.
            var canIncrease = OrderLineKitchenStatus.CanIncreaseItem(
                it.Occupied, latest.OrderId, latest.ProductId, latest.Name, latest.UnitPrice);
            var tooltip = breakdown.GetOrderLineTooltip(latest.TransferredFromTable);
            orderLines.Add(new OrderLineVm(
                latest.OrderId, latest.ItemId, latest.ProductId, latest.Name,
                group.Quantity, latest.UnitPrice, group.LineTotal,
                canEditLines, latest.TransferredFromTable, tooltip, badge, canIncrease,
                group.Members, latest.AddedByName));
        }
    }
}
