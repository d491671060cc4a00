/*
 * Builds an immutable bill breakdown for one table session and turns it into display rows. Build
 * normalizes the raw money inputs. It reconciles the per-tariff time periods and the per-source
 * transfer rows so that their rounded amounts add up to the live and transferred totals. It then
 * groups transferred time and orders by source table and computes the gross, discount, net and
 * remaining amounts. BuildPanelLines, GetOrderLineTooltip and the computed properties only read
 * what Build stored. ReconcileAmounts and OpeningFeeWithin are public static helpers that can also
 * be used on their own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RalteTor.Edge.Shared;

/// <summary>
/// All stored values are init-only, and Build is the only code here that fills them. An instance
/// initialized directly keeps the empty-list and empty-string defaults for anything it does not
/// set.
/// </summary>
public sealed class SessionBillBreakdown
{
    /// <summary>
    /// Default row cap for BuildPanelLines. The cap counts metadata rows, data rows and the total
    /// footer together.
    /// </summary>
    public const int DefaultMaxPanelRows = 10;
    /// <summary>
    /// Key of the row that BuildPanelLines inserts, with an empty value, in place of the rows it
    /// drops when the panel exceeds its row cap.
    /// </summary>
    public const string PanelOverflowLabel = "… detay Hesap Al'da";
    /// <summary>
    /// Key of the panel row that shows OpeningFee separately from the time charge.
    /// </summary>
    public const string OpeningFeeLabel = "Açılış Ücreti";

    /// <summary>
    /// Time subtotal of the session: the <see cref="OpeningFee"/> plus the reconciled time periods.
    /// </summary>
    public decimal TimeSubtotal { get; init; }

    /// <summary>
    /// Opening fee portion of the time subtotal. For billing semantics this is sale revenue within the
    /// existing time-period total; it must never be added again or replace period reconciliation.
    /// </summary>
    public decimal OpeningFee { get; init; }

    /// <summary>
    /// Non-opening-fee portion of <see cref="TimeSubtotal"/> — what a time accordion subtotal should show.
    /// </summary>
    public decimal TimeChargeSubtotal => TimeSubtotal - OpeningFee;

    /// <summary>
    /// Sum of the reconciled transfer time rows across all groups. Build reconciles those rows to
    /// the rounded transferred amount it received.
    /// </summary>
    public decimal TransferredTimeSubtotal { get; init; }

    /// <summary>Sum of external order lines only (not own-table orders inside <see cref="OwnOrderLines"/>).</summary>
    public decimal TransferredOrdersSubtotal { get; init; }

    /// <summary>
    /// Transferred time plus transferred orders. Own-table orders are not part of this value.
    /// </summary>
    public decimal TransferredSubtotal => TransferredTimeSubtotal + TransferredOrdersSubtotal;
    /// <summary>
    /// Sum of the order lines that have no source table, which are exactly the lines kept in
    /// OwnOrderLines.
    /// </summary>
    public decimal OwnOrdersSubtotal { get; init; }

    /// <summary>Hesapla mutabık birebir toplam — tüm satırların en son toplanması.</summary>
    public decimal AllLinesSum { get; init; }

    /// <summary>
    /// Rounded live time amount plus transferred time plus every order line, own and transferred
    /// alike, before any discount.
    /// </summary>
    public decimal GrossTotal { get; init; }
    /// <summary>
    /// Value returned by CheckoutMath.FlatDiscount for GrossTotal and the requested discount. Build
    /// passes null when the requested amount is zero or less.
    /// </summary>
    public decimal EffectiveDiscount { get; init; }
    /// <summary>
    /// GrossTotal minus EffectiveDiscount, floored at zero.
    /// </summary>
    public decimal NetTotal { get; init; }
    /// <summary>
    /// Amount already collected, rounded to two decimals and floored at zero. It reduces
    /// RemainingToPay but not NetTotal.
    /// </summary>
    public decimal PaidSoFar { get; init; }

    /// <summary>Tahsilatta alınan peşin tutar.</summary>
    public decimal PrepaidAmount { get; init; }

    /// <summary>
    /// NetTotal minus PaidSoFar, floored at zero. PrepaidAmount plays no part in this value.
    /// </summary>
    public decimal RemainingToPay { get; init; }

    /// <summary>
    /// Build always leaves at least one period, so a session with a single tariff reads false here.
    /// </summary>
    public bool IsTariffChanged => TimePeriods.Count > 1;

    /// <summary>External (transferred) lines exist — show SÜRE &amp; AKTARIM DÖNEMLERİ instead of SÜRE.</summary>
    public bool HasTransfers => TransferGroups.Count > 0;

    /// <summary>
    /// The periods group shows for a tariff change, for any transfer time row, or for a positive
    /// transferred time total. A source that contributed only orders has no time rows and does not
    /// trigger it.
    /// </summary>
    public bool ShowPeriodsGroup => IsTariffChanged || TransferGroups.Any(g => g.TimeRows.Count > 0) || TransferredTimeSubtotal > 0;

    /// <summary>
    /// The title switches whenever any source table exists, including a source that only
    /// contributed orders.
    /// </summary>
    public string PeriodsGroupTitle => HasTransfers ? "SÜRE & AKTARIM DÖNEMLERİ" : "SÜRE";

    /// <summary>
    /// Trimmed table name, or Build's literal fallback when the input was blank.
    /// </summary>
    public string TableName { get; init; } = "";
    /// <summary>
    /// Reconciled period rows. When filled by Build this holds at least one entry, and the last
    /// entry is the non-historical period.
    /// </summary>
    public IReadOnlyList<BreakdownPeriodLine> TimePeriods { get; init; } = Array.Empty<BreakdownPeriodLine>();

    /// <summary>Kaynak masa başına yansıma kümesi — sadece liste görünümü için.</summary>
    public IReadOnlyList<BreakdownTransferGroup> TransferGroups { get; init; } = Array.Empty<BreakdownTransferGroup>();

    /// <summary>Bu masada açılmış, başka masaya aktarılmamış ürünler.</summary>
    public IReadOnlyList<BreakdownOrderLineInput> OwnOrderLines { get; init; } = Array.Empty<BreakdownOrderLineInput>();

    public string CheckoutSubtitle { get; init; } = "";
    /// <summary>
    /// Joined label from BuildSelExtraText. It is empty when there is no prepayment, no tariff
    /// change and no transfer.
    /// </summary>
    public string SelExtraText { get; init; } = "";

    /// <summary>
    /// Key/value rows for the periods group, with period rows first and then every transfer time
    /// row, in group order.
    /// </summary>
    public IReadOnlyList<BreakdownKeyValueLine> PeriodsGroupLines { get; init; } = Array.Empty<BreakdownKeyValueLine>();

    /// <summary>
    /// Null lists count as empty. The live, transferred and paid amounts are rounded to two
    /// decimals away from zero and then floored at zero, so 120.005 becomes 120.01 and -5 becomes
    /// 0.
    /// </summary>
    public static SessionBillBreakdown Build(
        string tableName,
        decimal liveAmount,
        string? sessionTariffName = null,
        DateTimeOffset? sessionStartedAt = null,
        DateTimeOffset? sessionEndedAt = null,
        int activeMinutes = 0,
        IReadOnlyList<BreakdownPeriodInput>? periods = null,
        decimal transferredAmount = 0,
        string? transferredFrom = null,
        IReadOnlyList<BreakdownTransferInput>? transfers = null,
        IReadOnlyList<BreakdownOrderLineInput>? orderLines = null,
        decimal discountAmount = 0,
        decimal paidSoFar = 0,
        decimal prepaidAmount = 0,
        decimal openingFee = 0)
    {
        var displayTable = string.IsNullOrWhiteSpace(tableName) ? "Masa" : tableName.Trim();
        var timeTotal = Math.Max(0, Math.Round(liveAmount, 2, MidpointRounding.AwayFromZero));
        // Açılış ücreti, tahsilat gösterimini vurgulamaktan bağımsız olarak zaten zaman dönemi
        // toplamının içindedir; burada bileşen olarak yalnızca raporlamak için çıkarılır.
        var openingFeeTotal = OpeningFeeWithin(timeTotal, openingFee);
        var transferredTimeTotal = Math.Max(
            0,
            Math.Round(transferredAmount, 2, MidpointRounding.AwayFromZero));

        // This full list, transferred lines included, feeds both the gross total and the discovery
        // of source tables.
        var ownOrderLines = orderLines ?? Array.Empty<BreakdownOrderLineInput>();
        // Periods are reconciled against the time charge without the opening fee, so the fee is
        // counted once. Example: timeTotal 150 with a fee of 30 spreads 120 over the periods, and
        // periodsSum adds the 30 back.
        var periodLines = BuildReconciledPeriods(
            timeTotal - openingFeeTotal,
            sessionTariffName,
            sessionStartedAt,
            sessionEndedAt,
            activeMinutes,
            periods);

        // Transfers are reconciled to the transferred time total. Order lines are passed only to
        // name a source table when transfer rows are missing or fall short.
        var transferLines = BuildReconciledTransfers(
            transferredTimeTotal,
            transferredFrom,
            transfers,
            ownOrderLines);

        // Sources come from transfer rows first and then from order lines. A table that only sent
        // orders therefore still gets its own group.
        var sourceTables = CollectSourceTables(transferLines, ownOrderLines);

        // Her kaynak masa için bağımsız bir yansıma kümesi çıkar.
        var transferGroups = new List<BreakdownTransferGroup>(sourceTables.Count);
        foreach (var srcTable in sourceTables)
        {
            // Matching is trimmed and case-insensitive, the same rule used to deduplicate
            // sourceTables, so each transfer row falls into exactly one group.
            var transferLinesFromSource = transferLines.Where(t => TableNamesEqual(t.FromTable, srcTable)).ToList();
            // Transferred order lines stay in ownOrderLines for the gross total; only
            // untransferred ones become OwnOrderLines.
            var orderLinesFromSource = ownOrderLines
                .Where(o => !string.IsNullOrWhiteSpace(o.TransferredFromTable)
                            && TableNamesEqual(o.TransferredFromTable!, srcTable))
                .ToList();

            // Ablative forms come from TurkishSuffix. The checkout header is the upper-case form
            // followed by GELEN.
            var fromAblative = TurkishSuffix.WithAblative(srcTable);
            var checkoutHeader = TurkishSuffix.WithAblativeUpper(srcTable) + " GELEN";
            // Takes the last non-default timestamp in list order, not the latest by value. The
            // result is null when no row carries a time, as with synthesized rows.
            var transferredAt = transferLinesFromSource
                .Where(t => t.At != default)
                .Select(t => (DateTimeOffset?)t.At)
                .LastOrDefault();
            // The time is formatted in the machine's local time zone.
            var accordionSub = transferredAt is { } last
                ? $"{last.ToLocalTime():HH:mm}'de aktarıldı"
                : null;

            // Each row gets three labels built from the same tariff and duration text: one for the
            // group list, one for the analysis panel and one for the periods group.
            var timeRows = transferLinesFromSource.Select(t =>
            {
                var tariffLabel = string.IsNullOrWhiteSpace(t.TariffName) ? "Süre" : t.TariffName.Trim();
                var durationLabel = DurationLabel.Format(Math.Max(0, t.Minutes));
                return new BreakdownTransferTimeLine(
                    srcTable,
                    tariffLabel,
                    Math.Max(0, t.Minutes),
                    t.Amount,
                    t.At,
                    Label: tariffLabel + " · " + durationLabel,
                    PanelLabel: fromAblative + " süre · " + durationLabel,
                    PeriodsGroupLabel: $"{srcTable} · {tariffLabel} · {durationLabel}");
            }).ToList();

            // Group subtotals are summed from rows that are already reconciled, and their sum
            // becomes the group total passed last.
            var timeSub = timeRows.Sum(r => r.Amount);
            var ordSub = orderLinesFromSource.Sum(o => o.LineTotal);

            transferGroups.Add(new BreakdownTransferGroup(
                srcTable,
                fromAblative,
                checkoutHeader,
                transferredAt,
                accordionSub,
                timeRows,
                orderLinesFromSource,
                timeSub,
                ordSub,
                timeSub + ordSub));
        }

        // Only lines without a source table remain own orders. Transferred lines appear through
        // their groups instead.
        var ownOrders = ownOrderLines
            .Where(o => string.IsNullOrWhiteSpace(o.TransferredFromTable))
            .ToList();

        // The opening fee is added back here, so once the periods are reconciled TimeSubtotal
        // equals the rounded live amount.
        var periodsSum = openingFeeTotal + periodLines.Sum(p => p.Amount);
        var transferSum = transferGroups.Sum(g => g.TimeSubtotal);
        var transferredOrdersSum = transferGroups.Sum(g => g.OrdersSubtotal);
        var ownOrdersSum = ownOrders.Sum(o => o.LineTotal);
        // Built from the displayed rows. Periods and transfers were reconciled to timeTotal and
        // transferredTimeTotal, and each order line sits either in ownOrders or in exactly one
        // group. This therefore adds up the same parts as grossTotal.
        var allLinesSum = periodsSum + transferSum + transferredOrdersSum + ownOrdersSum;

        // Uses the input totals rather than the reconciled rows.
        var grossTotal = timeTotal + transferredTimeTotal + ownOrderLines.Sum(o => o.LineTotal);
        var effectiveDiscount = CheckoutMath.FlatDiscount(
            grossTotal,
            discountAmount > 0 ? discountAmount : (decimal?)null);
        var netTotal = Math.Max(0, grossTotal - effectiveDiscount);
        var paid = Math.Max(0, Math.Round(paidSoFar, 2, MidpointRounding.AwayFromZero));
        var remainingToPay = Math.Max(0, netTotal - paid);

        var periodsGroupLines = new List<BreakdownKeyValueLine>();
        // With a single period, only transfer rows enter the periods group. Two or more periods
        // each add their own row ahead of them.
        if (periodLines.Count > 1)
        {
            foreach (var p in periodLines)
                periodsGroupLines.Add(new BreakdownKeyValueLine(p.PeriodsGroupLabel, p.PanelAmountText));
        }

        foreach (var g in transferGroups)
        {
            foreach (var t in g.TimeRows)
                periodsGroupLines.Add(new BreakdownKeyValueLine(t.PeriodsGroupLabel, t.PanelAmountText));
        }

        // PrepaidAmount is floored at zero but not rounded, and SelExtraText is built from the raw
        // prepaid argument. A non-positive value adds nothing in either place.
        return new SessionBillBreakdown
        {
            TableName = displayTable,
            TimePeriods = periodLines,
            TransferGroups = transferGroups,
            OwnOrderLines = ownOrders,
            TimeSubtotal = periodsSum,
            OpeningFee = openingFeeTotal,
            TransferredTimeSubtotal = transferSum,
            TransferredOrdersSubtotal = transferredOrdersSum,
            OwnOrdersSubtotal = ownOrdersSum,
            AllLinesSum = allLinesSum,
            GrossTotal = grossTotal,
            EffectiveDiscount = effectiveDiscount,
            NetTotal = netTotal,
            PaidSoFar = paid,
            PrepaidAmount = Math.Max(0, prepaidAmount),
            RemainingToPay = remainingToPay,
            CheckoutSubtitle = BuildCheckoutSubtitle(displayTable, periodLines.Count, transferGroups),
            SelExtraText = BuildSelExtraText(prepaidAmount, periodLines.Count > 1, transferGroups),
            PeriodsGroupLines = periodsGroupLines
        };
    }

    /// <summary>
    /// Masa analizi için panel satırları — SÜRE, AKTARIM, Siparişler, toplamlar.
    /// </summary>
    public IReadOnlyList<BreakdownKeyValueLine> BuildPanelLines(
        IReadOnlyList<BreakdownKeyValueLine>? metadataLines = null,
        int maxRows = DefaultMaxPanelRows)
    {
        // Metadata rows go before the data rows and count toward maxRows. A null list adds none.
        var meta = metadataLines ?? Array.Empty<BreakdownKeyValueLine>();
        var dataRows = new List<BreakdownKeyValueLine>();

        // Açılış ücreti zaman toplamının içindedir; TimeChargeSubtotal'dan ayrı gösterilir (çift sayım yok).
        if (OpeningFee > 0)
            dataRows.Add(new BreakdownKeyValueLine(OpeningFeeLabel, $"₺{OpeningFee:N2}"));

        // Build leaves at least one period, so this branch covers the single-period case and shows
        // the time charge without the opening fee. The Standart fallback applies only to an
        // instance that has no periods.
        if (TimePeriods.Count <= 1)
        {
            var tariff = TimePeriods.FirstOrDefault()?.TariffName ?? "Standart";
            dataRows.Add(new BreakdownKeyValueLine($"Süre · {tariff}", $"₺{TimeChargeSubtotal:N2}"));
        }
        else
        {
            // With several periods, each reconciled amount is listed, and these amounts already
            // exclude the opening fee.
            foreach (var p in TimePeriods)
                dataRows.Add(new BreakdownKeyValueLine(p.PanelLabel, p.AmountText));
        }

        // Within each group the transfer time rows come first, then one summary row for the
        // group's orders with its line count.
        foreach (var g in TransferGroups)
        {
            foreach (var t in g.TimeRows)
                dataRows.Add(new BreakdownKeyValueLine(t.PanelLabel, t.AmountText));
            if (g.OrderLines.Count > 0)
                dataRows.Add(new BreakdownKeyValueLine($"{g.FromTableAblative} ürünler · {g.OrderLines.Count} kalem", $"₺{g.OrdersSubtotal:N2}"));
        }

        // With transfers, the own-orders row appears only when it is positive. Without transfers,
        // the Siparişler row is always shown, even at zero.
        if (HasTransfers)
        {
            if (OwnOrdersSubtotal > 0)
                dataRows.Add(new BreakdownKeyValueLine("Ürünler (bu masa)", $"₺{OwnOrdersSubtotal:N2}"));
        }
        else
        {
            dataRows.Add(new BreakdownKeyValueLine("Siparişler", $"₺{OwnOrdersSubtotal:N2}"));
        }

        if (EffectiveDiscount > 0)
            dataRows.Add(new BreakdownKeyValueLine("İskonto", $"−₺{EffectiveDiscount:N2}"));
        if (PaidSoFar > 0)
            dataRows.Add(new BreakdownKeyValueLine("Tahsil Edilen", $"−₺{PaidSoFar:N2}"));

        // The footer shows NetTotal only when a discount applies and GrossTotal otherwise. The
        // collected amount listed above is not subtracted from it.
        var footerTotal = EffectiveDiscount > 0 ? NetTotal : GrossTotal;
        var footer = new BreakdownKeyValueLine("Genel Toplam", $"₺{footerTotal:N2}");

        // The +1 reserves the footer row.
        var totalRows = meta.Count + dataRows.Count + 1;
        // Truncation needs room for the overflow row and the footer, so caps of two or less
        // disable it. Example: maxRows 10 with 3 metadata and 9 data rows gives 13. The first 8 of
        // those 12 rows are kept, then the overflow row and the footer, for exactly 10.
        if (maxRows > 2 && totalRows > maxRows)
        {
            var rows = new List<BreakdownKeyValueLine>(maxRows);
            var dataBudget = maxRows - 2; // overflow satırı + Genel Toplam
            rows.AddRange(meta.Concat(dataRows).Take(dataBudget));
            rows.Add(new BreakdownKeyValueLine(PanelOverflowLabel, ""));
            rows.Add(footer);
            return rows;
        }

        var full = new List<BreakdownKeyValueLine>(totalRows);
        full.AddRange(meta);
        full.AddRange(dataRows);
        full.Add(footer);
        return full;
    }

    /// <summary>Açılış ücreti, verilen zaman toplamını aşamaz (yuvarlama sınırı).</summary>
    public static decimal OpeningFeeWithin(decimal timeAmount, decimal openingFee)
        => Math.Min(
            Math.Max(0, Math.Round(openingFee, 2, MidpointRounding.AwayFromZero)),
            Math.Max(0, Math.Round(timeAmount, 2, MidpointRounding.AwayFromZero)));

    /// <summary>Toplam = target. Son eleman delta alır; çok satır çıkarma desteklenir.</summary>
    public static decimal[] ReconcileAmounts(
        IReadOnlyList<decimal> amounts,
        decimal target)
    {
        // Each amount is rounded to two decimals and floored at zero before the gap to the target
        // is measured.
        var result = amounts
            .Select(a => Math.Max(0, Math.Round(a, 2, MidpointRounding.AwayFromZero)))
            .ToArray();

        var delta = target - result.Sum();
        // An empty input comes back empty even when the target is not zero.
        if (delta == 0 || result.Length == 0)
            return result;

        var lastIdx = result.Length - 1;
        // In the common case the last entry absorbs the whole difference. Example: [10, 20] with
        // target 25 gives delta -5 and returns [10, 15], and with target 40 it returns [10, 30].
        if (result[lastIdx] + delta >= 0)
        {
            result[lastIdx] += delta;
            return result;
        }

        // The last entry cannot absorb the cut, so entries are kept in order until the target is
        // used up. Example: [30, 5] with target 20 becomes [20, 0], and [8, 5, 1] with target 10
        // becomes [8, 2, 0].
        var remainingCut = target;
        for (var i = 0; i < result.Length; i++)
        {
            if (i == lastIdx)
            {
                // The last entry takes whatever target is left after the earlier entries, floored
                // at zero.
                result[i] = Math.Max(0, remainingCut);
                break;
            }

            var cut = Math.Min(result[i], remainingCut);
            result[i] = cut;
            remainingCut -= cut;
        }

        return result;
    }

    private static List<BreakdownPeriodLine> BuildReconciledPeriods(
        decimal timeCharge,
        string? sessionTariffName,
        DateTimeOffset? sessionStartedAt,
        DateTimeOffset? sessionEndedAt,
        int activeMinutes,
        IReadOnlyList<BreakdownPeriodInput>? periods)
    {
        var fallbackTariff = string.IsNullOrWhiteSpace(sessionTariffName) ? "Standart" : sessionTariffName.Trim();

        // Without period input, a single synthetic row carries the whole time charge, tariff id 0,
        // and the session's own start and end.
        if (periods is null || periods.Count == 0)
        {
            var minutes = Math.Max(0, activeMinutes);
            // Passing false means an open session shows only its start time. A missing start gives
            // an empty label, which drops it from the detail text.
            var startLabel = FormatTimeSpan(sessionStartedAt, sessionEndedAt, false, "…");
            var durationLabel = DurationLabel.Format(minutes);
            var detail = string.IsNullOrEmpty(startLabel)
                ? $"{fallbackTariff} · {durationLabel}"
                : $"{fallbackTariff} · {startLabel} · {durationLabel}";
            var panel = "Süre · " + fallbackTariff;
            var checkout = detail;
            return new List<BreakdownPeriodLine>
            {
                new(0, fallbackTariff, sessionStartedAt, sessionEndedAt, minutes, timeCharge, false, detail, panel, checkout)
            };
        }

        // Raw period amounts are rounded and made to sum to the time charge, and any excess or
        // shortfall is settled as ReconcileAmounts describes.
        var amounts = ReconcileAmounts(periods.Select(p => p.Amount).ToList(), timeCharge);
        var result = new List<BreakdownPeriodLine>(periods.Count);

        for (var i = 0; i < periods.Count; i++)
        {
            var p = periods[i];
            var isLast = i == periods.Count - 1;
            var tariffName = string.IsNullOrWhiteSpace(p.TariffName) ? fallbackTariff : p.TariffName.Trim();
            var minutes = Math.Max(0, p.Minutes);
            // Only the last period borrows the session end, and only for the detail range.
            // rangeLabel uses the period's own end and shows şimdi when it has none.
            var endedAt = p.EndedAt ?? (isLast ? sessionEndedAt : null);

            var timeRange = FormatTimeSpan(p.StartedAt, endedAt, true, "…");
            var rangeLabel = FormatTimeSpan(p.StartedAt, p.EndedAt, true, "şimdi");
            var durationLabel = DurationLabel.Format(minutes);

            var detail = $"{tariffName} · {timeRange} · {durationLabel}";
            var panel = $"Süre · {tariffName} ({rangeLabel})";
            var checkout = $"{tariffName} · {rangeLabel} · {durationLabel}";

            // Every period except the last is passed as historical.
            result.Add(new BreakdownPeriodLine(
                p.TariffId,
                tariffName,
                p.StartedAt,
                p.EndedAt,
                minutes,
                amounts[i],
                !isLast,
                detail,
                panel,
                checkout));
        }

        // Historical periods with zero minutes and a zero reconciled amount are dropped. The last
        // period is always kept, so the list is never empty.
        return result.Where(p => !p.IsHistorical || p.Minutes != 0 || p.Amount != 0).ToList();
    }

    private static List<BreakdownTransferInput> BuildReconciledTransfers(
        decimal transferredAmount,
        string? transferredFrom,
        IReadOnlyList<BreakdownTransferInput>? transfers,
        IReadOnlyList<BreakdownOrderLineInput> orders)
    {
        // Rows without a source table are discarded before reconciliation, together with their
        // amounts. The remaining rows get trimmed names and amounts rounded and floored at zero.
        var list = (transfers ?? Array.Empty<BreakdownTransferInput>())
            .Where(t => !string.IsNullOrWhiteSpace(t.FromTable))
            .Select(t => t with
            {
                FromTable = t.FromTable.Trim(),
                Amount = Math.Max(0, Math.Round(t.Amount, 2, MidpointRounding.AwayFromZero))
            })
            .ToList();

        // With no usable rows, a positive transferred total becomes one synthesized row with no
        // tariff, zero minutes and a default timestamp. Its name comes from transferredFrom, then
        // from the first transferred order line, then from the literal fallback.
        if (list.Count == 0)
        {
            if (transferredAmount > 0)
            {
                var fromTable = ParseFallbackTableName(transferredFrom) ?? orders
                    .FirstOrDefault(o => !string.IsNullOrWhiteSpace(o.TransferredFromTable))
                    ?.TransferredFromTable?.Trim() ?? "Aktarılan Masa";
                list.Add(new BreakdownTransferInput(fromTable, null, 0, transferredAmount, default));
            }

            return list;
        }

        var transferSum = list.Sum(t => t.Amount);
        var delta = transferredAmount - transferSum;

        if (delta == 0)
            return list;

        // A shortfall goes to a source known only from order lines, inserted first, when one
        // exists. Otherwise the last row absorbs it. Example: [A 30] with target 50 and an order
        // from B gives [B 20, A 30].
        if (delta > 0)
        {
            var fallbackTable = orders
                .Select(o => o.TransferredFromTable?.Trim())
                .FirstOrDefault(name => !string.IsNullOrWhiteSpace(name) && list.All(t => !TableNamesEqual(t.FromTable, name!)));

            if (!string.IsNullOrWhiteSpace(fallbackTable))
            {
                list.Insert(0, new BreakdownTransferInput(fallbackTable!, null, 0, delta, default));
                return list;
            }

            var last = list[^1];
            list[^1] = last with { Amount = last.Amount + delta };
            return list;
        }

        // An excess is trimmed from the last row backwards, never below zero, and rows at zero are
        // kept. Example: [A 30, B 20] with target 40 gives [A 30, B 10], and with target 15 it
        // gives [A 15, B 0].
        var overflow = -delta;
        for (var i = list.Count - 1; i >= 0 && overflow > 0; i--)
        {
            var cut = Math.Min(list[i].Amount, overflow);
            list[i] = list[i] with { Amount = list[i].Amount - cut };
            overflow -= cut;
        }

        return list;
    }

    /// <summary>Aktarım + aktarılmış ürünler — kaynak masalar ilk görülme sırasıyla.</summary>
    private static List<string> CollectSourceTables(
        IReadOnlyList<BreakdownTransferInput> transfers,
        IReadOnlyList<BreakdownOrderLineInput> orders)
    {
        // Names are stored trimmed, and only the first spelling among case-insensitive duplicates
        // is kept.
        var tables = new List<string>();
        foreach (var t in transfers)
            if (!string.IsNullOrWhiteSpace(t.FromTable) && !tables.Any(x => TableNamesEqual(x, t.FromTable)))
                tables.Add(t.FromTable.Trim());
        foreach (var o in orders)
            if (!string.IsNullOrWhiteSpace(o.TransferredFromTable)
                && !tables.Any(x => TableNamesEqual(x, o.TransferredFromTable!)))
                tables.Add(o.TransferredFromTable!.Trim());
        return tables;
    }

    /// <summary>Hesap al alt başlık: masa · tarife sayısı · kaynak masalardan aktarım.</summary>
    private static string BuildCheckoutSubtitle(
        string tableName,
        int periodCount,
        IReadOnlyList<BreakdownTransferGroup> transferGroups)
    {
        // Example: one period and no transfers gives "Masa 4 · tahsilat". Otherwise the parts list
        // the period count when above one, then the sources' ablative names joined by commas,
        // followed by aktarım.
        if (periodCount <= 1 && transferGroups.Count == 0)
            return $"{tableName} · tahsilat";

        var parts = new List<string> { tableName };
        if (periodCount > 1)
            parts.Add($"{periodCount} tarife");

        if (transferGroups.Count == 1)
            parts.Add(transferGroups[0].FromTableAblative + " aktarım");
        else if (transferGroups.Count > 1)
            parts.Add(string.Join(", ", transferGroups.Select(g => g.FromTableAblative)) + " aktarım");

        return string.Join(" · ", parts);
    }

    /// <summary>SEL Peşin satırının yanındaki etiket.</summary>
    private static string BuildSelExtraText(
        decimal prepaidAmount,
        bool tariffChanged,
        IReadOnlyList<BreakdownTransferGroup> transferGroups)
    {
        var parts = new List<string>();

        // Uses the raw prepaid argument. A single source is named, while several are only counted.
        if (prepaidAmount > 0)
            parts.Add($"Peşin ₺{prepaidAmount:N2}");
        if (tariffChanged)
            parts.Add("Tarife değişti");
        if (transferGroups.Count == 1)
            parts.Add(transferGroups[0].FromTableAblative + " aktarım var");
        else if (transferGroups.Count > 1)
            parts.Add($"{transferGroups.Count} masadan aktarım var");

        return string.Join(" · ", parts);
    }

    /// <summary>Liste side-panel Analiz aktarım ürünleri satırına verilir.</summary>
    public string? GetOrderLineTooltip(string? transferredFromTable)
    {
        // Blank input yields null. An unknown source still gets a tooltip, just without a time,
        // because a missing group passes a null timestamp.
        if (string.IsNullOrWhiteSpace(transferredFromTable))
            return null;

        var group = TransferGroups.FirstOrDefault(g => TableNamesEqual(g.FromTable, transferredFromTable));
        return FormatTransferredOrderTooltip(transferredFromTable, group?.TransferredAt);
    }

    public static string? FormatTransferredOrderTooltip(string? fromTable, DateTimeOffset? transferredAt = null)
    {
        if (string.IsNullOrWhiteSpace(fromTable))
            return null;

        var ablative = TurkishSuffix.WithAblative(fromTable);
        // A null or default timestamp drops the time part.
        if (transferredAt is not { } at || at == default)
            return $"{ablative} aktarıldı";

        return $"{ablative} aktarıldı · {at.ToLocalTime():HH:mm}";
    }

    private static string? FormatTimeSpan(
        DateTimeOffset? start,
        DateTimeOffset? end,
        bool includeEllipsisWhenOpen,
        string openEnd = "…")
    {
        // A null or default start yields an empty string, whatever the end is.
        if (start is not { } s || s == default)
            return "";
        var startLabel = s.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);
        // Both ends use HH:mm in local time with the invariant culture, joined by an en dash.
        if (end is { } e && e != default)
        {
            var endLabel = e.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);
            return startLabel + "–" + endLabel;
        }

        // An open span shows either the start alone or the start, a dash and openEnd.
        if (!includeEllipsisWhenOpen)
            return startLabel;
        return startLabel + "–" + openEnd;
    }

    private static string? ParseFallbackTableName(string? transferredFrom)
    {
        if (string.IsNullOrWhiteSpace(transferredFrom)) return null;
        // Only the first comma-separated entry is used. Text from an opening parenthesis onward is
        // removed unless the parenthesis is the first character. Example: "Masa 3 (12:40), Masa 5"
        // yields "Masa 3", while "(x)" stays as is.
        var first = transferredFrom.Split(',')[0].Trim();
        var paren = first.IndexOf('(');
        var candidate = paren > 0 ? first[..paren].Trim() : first;
        return string.IsNullOrWhiteSpace(candidate) ? null : candidate;
    }

    /// <summary>
    /// Trimmed, ordinal, case-insensitive comparison. Both arguments must be non-null.
    /// </summary>
    private static bool TableNamesEqual(string a, string b)
        => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
}
