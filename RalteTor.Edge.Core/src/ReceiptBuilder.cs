/*
 * Turns orders, payments, table sessions, pre-bills, cafe promo data, printer tests and
 * kitchen/bar tickets into plain-text receipt bodies for a fixed-width printer. Each public
 * builder creates a Layout for the requested column count, appends lines to a StringBuilder in
 * printed order, and returns the text. The cafe promo builder instead returns a QrReceipt holding
 * the text above the code, the code itself, and the text below it. Money is formatted with tr-TR
 * "N2". Footer, Stamp, PaymentLabel and BilledMinutes keep the footer, timestamp, payment wording
 * and minute count the same across receipts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// Hesap, önhesap, tanıtım ve istasyon fişlerini yazıcının basabileceği düz metin
/// satırlarına çevirir. Biçimlendirme Türkçe yerel ayarıyla yapılır.
/// </summary>
public static class ReceiptBuilder
{
    /// <summary>
    /// Used by Footer whenever the caller passes no message, or only whitespace.
    /// </summary>
    private const string DefaultFooter = "Teşekkür ederiz";
    /// <summary>
    /// Used for "N2" amounts, dates and ToUpper, so a lowercase 'i' upper-cases to 'İ' rather than
    /// 'I'.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Fatura edilen dakika.
    /// </summary>
    /// <remarks>
    /// Birden fazla tarife dönemi varsa dakikalar dönemlerin toplamıdır; yoksa
    /// <c>ActiveSeconds / 60</c> kullanılır.
    /// </remarks>
    private static int BilledMinutes(SessionView session)
    {
        // Minutes come either from the session's active seconds or from its tariff periods, but
        // never from both.
        var periods = session.Periods;
        if (periods is null || periods.Count <= 1)
        {
            // Integer division truncates, so 179 active seconds bill as 2 minutes. This path also
            // covers a null period list and a single period.
            return session.ActiveSeconds / 60;
        }

        // With two or more periods, the minutes are the period sum, so the "Süre" line matches the
        // per-period rows printed under it.
        return periods.Sum(p => p.Minutes);
    }

    public static string BuildOrderReceipt(
        OrderView order,
        string tableName,
        string? footerMessage = null,
        int columns = PrinterPaper.NarrowColumns,
        ReceiptHeader? header = null)
    {
        var layout = new Layout(columns);
        var sb = new StringBuilder();
        // The business header always comes first; the default name is printed when the header is
        // null.
        layout.AppendHeader(sb, header);
        AppendOrder(sb, layout, "ADİSYON / FİŞ", order, tableName);
        // Status sits between the shared order block and the footer, which is what separates this
        // slip from the payment receipt.
        sb.AppendLine($"Durum : {order.Status}");
        sb.AppendLine(layout.Rule);
        sb.AppendLine(layout.Center(Footer(footerMessage)));
        return sb.ToString();
    }

    /// <summary>An order's title, table, number, time, lines and total, as both order receipts print them.</summary>
    private static void AppendOrder(StringBuilder sb, Layout layout, string title, OrderView order, string? tableName)
    {
        sb.AppendLine(layout.Center(title));
        sb.AppendLine(layout.Rule);
        // TableId 0 marks a counter quick-sale. Otherwise the given table name is printed, falling
        // back to the numeric id when the name is null.
        sb.AppendLine($"Masa : {(order.TableId != 0 ? (tableName ?? order.TableId.ToString()) : "Tezgah (Hızlı Satış)")}");
        sb.AppendLine($"Fiş  : #{order.Id}");
        // The printed time is the moment of printing, not when the order was placed.
        sb.AppendLine($"Tarih: {DateTimeOffset.Now.ToString("dd.MM.yyyy HH:mm", Tr)}");
        sb.AppendLine(layout.Rule);
        foreach (var item in order.Items)
        {
            // Quantity is right-aligned in two characters, so 3 becomes " 3 x Çay". The name is
            // neither wrapped nor clipped.
            sb.AppendLine($"{item.Quantity,2} x {item.Name}");
            // The line total goes on its own right-aligned row with no currency suffix; Right
            // returns over-wide text unchanged.
            sb.AppendLine(layout.Right(item.LineTotal.ToString("N2", Tr)));
        }
        sb.AppendLine(layout.Rule);
        sb.AppendLine(layout.Money("TOPLAM", order.Total));
    }

    /// <summary>
    /// Payment receipt of one order: its lines, the payments taken for it, what remains of the
    /// order and, for a table order, what the whole table still owes.
    /// </summary>
    public static string BuildPaymentReceipt(
        OrderView order,
        string? tableName,
        IReadOnlyList<(long Id, string Method, decimal Amount)> payments,
        decimal paymentsTotal,
        decimal remaining,
        decimal? balanceDue,
        string? footerMessage = null,
        int columns = PrinterPaper.NarrowColumns,
        ReceiptHeader? header = null)
    {
        var layout = new Layout(columns);
        var sb = new StringBuilder();
        layout.AppendHeader(sb, header);
        AppendOrder(sb, layout, "ÖDEME FİŞİ", order, tableName);
        // Each payment gets its own row. A split method such as "cash+card" is labelled "Nakit +
        // Kart".
        foreach (var payment in payments)
            sb.AppendLine(layout.Money(PaymentLabel(payment.Method), payment.Amount));
        sb.AppendLine(layout.Money("ÖDENEN", paymentsTotal));
        // The order's remainder appears only while something is still owed; zero and negative
        // values are skipped.
        if (remaining > 0m) sb.AppendLine(layout.Money("KALAN", remaining));
        // Null omits the table balance. Any supplied value is printed, zero included.
        if (balanceDue is { } due) sb.AppendLine(layout.Money("MASA BAKİYESİ", due));
        sb.AppendLine(layout.Rule);
        sb.AppendLine(layout.Center(Footer(footerMessage)));
        return sb.ToString();
    }

    public static string BuildSessionReceipt(
        SessionView session,
        IReadOnlyList<OrderView> orders,
        decimal timeAmount,
        string? tariffName,
        DateTimeOffset? endedAt,
        string? paymentMethod,
        bool isFree,
        string? freeReason,
        string? footerMessage = null,
        decimal freeAmount = 0m,
        int? pointsEarned = null,
        int? pointsBalanceAfter = null,
        int columns = PrinterPaper.NarrowColumns,
        ReceiptHeader? header = null)
    {
        var layout = new Layout(columns);
        // An empty order list gives a subtotal of 0, and the ADİSYON section is then skipped.
        var ordersSubtotal = orders.Sum(o => o.Total);
        // Rounding is away from zero at two decimals, so a raw 12.345 becomes 12.35.
        var gross = Math.Round(timeAmount + ordersSubtotal + session.TransferredAmount, 2, MidpointRounding.AwayFromZero);
        var discount = Math.Round(session.DiscountAmount, 2, MidpointRounding.AwayFromZero);
        // İkramda müşteriden hiçbir şey istenmez; toplam baştan sıfırdır.
        var total = isFree ? 0m : Math.Max(0m, Math.Round(gross - discount, 2, MidpointRounding.AwayFromZero));
        var paid = Math.Round(session.PaidAmount, 2, MidpointRounding.AwayFromZero);
        // Overpayment clamps to 0, so KALAN is printed only when total exceeds paid. For example,
        // total 100 and paid 40 give 60.
        var due = Math.Max(0m, Math.Round(total - paid, 2, MidpointRounding.AwayFromZero));
        // Dönem dökümündeki dakikalarla aynı sayı.
        var billedMinutes = BilledMinutes(session);

        var sb = new StringBuilder();
        layout.AppendHeader(sb, header);
        sb.AppendLine(layout.Center("HESAP FİŞİ"));
        sb.AppendLine(layout.Center("(MALİ FİŞ DEĞİLDİR)"));
        sb.AppendLine(layout.Rule);
        // The id fallback uses invariant culture so no digit grouping is applied.
        sb.AppendLine($"Masa : {session.TableName ?? session.TableId.ToString(CultureInfo.InvariantCulture)}");
        sb.AppendLine($"Fiş  : #{session.Id}");
        if (!string.IsNullOrWhiteSpace(session.CustomerName))
        {
            sb.AppendLine($"Müşt.: {session.CustomerName}");
        }
        sb.AppendLine(layout.Rule);
        // Arrival time is preferred over the start time when both exist.
        sb.AppendLine($"Başlangıç: { Stamp(session.ArrivedAt ?? session.StartedAt) }");
        sb.AppendLine($"Bitiş    : { (endedAt.HasValue ? Stamp(endedAt.Value) : "-") }");
        sb.AppendLine($"Süre     : {billedMinutes} dk");
        sb.AppendLine($"Tarife   : {tariffName ?? "Tarifesiz"}");
        sb.AppendLine(layout.Rule);
        // The opening-fee share is taken out of timeAmount, so "Açılış Ücreti" plus "Süre ücreti"
        // always add up to timeAmount.
        var openingFeeShare = SessionBillBreakdown.OpeningFeeWithin(timeAmount, session.OpeningFee);
        if (openingFeeShare > 0m)
        {
            sb.AppendLine(layout.Money("Açılış Ücreti", openingFeeShare));
        }
        sb.AppendLine(layout.Money("Süre ücreti", timeAmount - openingFeeShare));
        // Period rows are shown under the same "more than one period" rule that BilledMinutes
        // uses, so the listed minutes add up to the printed duration.
        if (session.Periods is { Count: > 1 } periods)
        {
            foreach (var period in session.Periods)
            {
                // AppendMoney wraps long tariff names onto several lines instead of cutting them.
                layout.AppendMoney(sb, $"  {period.TariffName} ({period.Minutes} dk)", period.Amount);
            }
        }

        if (orders.Count > 0)
        {
            sb.AppendLine(layout.Rule);
            sb.AppendLine("ADİSYON");
            // Items from all orders are flattened into one list, with no per-order grouping.
            foreach (var item in orders.SelectMany(o => o.Items))
            {
                sb.AppendLine($"{item.Quantity,2} x {item.Name}");
                // The second row is indented and shows quantity × unit price; the line total has
                // an empty suffix, so it has no " TL".
                sb.AppendLine(layout.Money($"     {item.Quantity} x {item.UnitPrice.ToString("N2", Tr)}", item.LineTotal, ""));
            }
            sb.AppendLine(layout.Money("Adisyon toplamı", ordersSubtotal));
        }

        // A transfer row appears only for a positive amount. The source is added in parentheses
        // when it is given.
        if (session.TransferredAmount > 0m)
        {
            layout.AppendMoney(sb, "Devir" + (string.IsNullOrWhiteSpace(session.TransferredFrom) ? "" : $" ({session.TransferredFrom})"), session.TransferredAmount);
        }

        sb.AppendLine(layout.Rule);
        // Without a discount, only TOPLAM is printed. With one, gross and the negated discount
        // come first, so the reader sees how the total was reached.
        if (discount > 0m)
        {
            sb.AppendLine(layout.Money("ARA TOPLAM", gross));
            sb.AppendLine(layout.Money("İSKONTO", -discount));
        }
        sb.AppendLine(layout.Money("TOPLAM", total));
        // The free banner follows TOPLAM, which isFree has already forced to 0.
        if (isFree)
        {
            sb.AppendLine(layout.Rule);
            sb.AppendLine(layout.Center("*** ÜCRETSİZ (İKRAM) ***"));
            sb.AppendLine(layout.Center("Bu hesaptan ücret alınmadı"));
            if (!string.IsNullOrWhiteSpace(freeReason))
            {
                sb.AppendLine($"İkram nedeni: {freeReason}");
            }
        }

        sb.AppendLine(layout.Rule);
        sb.AppendLine($"Ödeme: {PaymentLabel(paymentMethod)}");
        // A partial complimentary amount splits the payment block into the amount collected and
        // the amount given free. Otherwise a single "Ödenen" row is printed.
        if (freeAmount > 0m)
        {
            sb.AppendLine(layout.Money("Tahsil edilen", paid));
            sb.AppendLine(layout.Money("İkram", freeAmount));
            if (!string.IsNullOrWhiteSpace(freeReason))
            {
                sb.AppendLine($"İkram nedeni: {freeReason}");
            }
        }
        else
        {
            sb.AppendLine(layout.Money("Ödenen", paid));
        }
        if (due > 0m)
        {
            sb.AppendLine(layout.Money("KALAN", due));
        }

        // An explicit pointsEarned argument overrides the value stored on the session.
        var earned = pointsEarned ?? session.PointsEarned;
        // Points are shown only for an identified customer, by id or by name, and only when more
        // than zero were earned.
        var loyaltyCustomer = session.CustomerId.HasValue || !string.IsNullOrWhiteSpace(session.CustomerName);
        if (loyaltyCustomer && earned.HasValue && earned.Value > 0)
        {
            // The balance falls back to the argument, then the session, then the earned points
            // themselves.
            var balance = pointsBalanceAfter ?? session.PointsBalanceAfter ?? earned.Value;
            sb.AppendLine($"Kazanılan puan: +{earned.Value}  Toplam: {balance}");
        }
        sb.AppendLine(layout.Rule);
        sb.AppendLine(layout.Center(Footer(footerMessage)));
        return sb.ToString();
    }

    /// <summary>
    /// A custom message is trimmed before centring; a blank one is replaced by the default text.
    /// </summary>
    private static string Footer(string? message)
        => string.IsNullOrWhiteSpace(message) ? DefaultFooter : message.Trim();

    /// <summary>
    /// Kafe tanıtım fişi: üst metin, kafe kodu (QR olarak basılır) ve alt metin.
    /// <paramref name="brand"/> başlıktaki uygulama adını belirler.
    /// </summary>
    public static QrReceipt BuildCafeLoyaltyReceipt(
        ReceiptHeader header,
        string cafeCode,
        string? footerMessage = null,
        int columns = PrinterPaper.NarrowColumns,
        Shared.BrandIdentity? brand = null)
    {
        // Without a brand, the platform identity supplies the app name used in the headline and
        // the first step.
        var appName = (brand ?? Shared.BrandIdentity.Platform).AppName;
        // A customer-card payload is rejected before the blank-code check.
        if (Shared.CafePosterText.IsCustomerCardPayload(cafeCode))
        {
            throw new InvalidOperationException(
                "Müşteri kartı QR kodu kafe tanıtım fişine basılamaz.");
        }

        if (string.IsNullOrWhiteSpace(cafeCode))
        {
            throw new ArgumentException(
                "Kafe kodu olmadan kafe QR fişi basılamaz.",
                nameof(cafeCode));
        }

        var layout = new Layout(columns);
        // The trimmed code is used both for the "Kafe Kodu" line and as the QR payload, so the two
        // always match.
        var code = cafeCode.Trim();

        // The text is built as two separate blocks because QrReceipt takes the text above the code
        // and the text below it as separate values.
        var top = new StringBuilder();
        layout.AppendHeader(top, header);
        layout.AppendCentered(top, Shared.CafePosterText.Headline(appName));
        top.AppendLine(layout.Rule);

        var bottom = new StringBuilder();
        layout.AppendCentered(bottom, "Kafe Kodu: " + code);
        bottom.AppendLine(layout.Rule);
        // Steps are word-wrapped to the paper width. Steps 2 and 3 are fixed text; step 1 comes
        // from CafePosterText.
        foreach (var step in new[]
        {
            Shared.CafePosterText.Step1(appName),
            "2) 'Kafeni Seç' ekranında " +
            "'QR Kodu Okut'a bas ve bu kodu okut " +
            "(ya da üstteki kafe kodunu elle yaz).",
            "3) Telefon numaranla giriş yap; hesap öderken 'Müşteri Kartım' QR'ını kasaya göster.",
        })
        {
            foreach (var line in layout.Wrap(step))
            {
                bottom.AppendLine(line);
            }
        }

        bottom.AppendLine(layout.Rule);
        bottom.AppendLine(layout.Center(Footer(footerMessage)));
        return new QrReceipt(top.ToString(), code, bottom.ToString());
    }

    /// <summary>
    /// Hesap kapanmadan basılan <b>önhesap</b> fişi; mali değeri yoktur.
    /// Dakika, ürünler, aktarılan masalar, indirim, ödenen ve ödenecek tutar
    /// verilen hesap dökümünden gösterilir. Üzerinde QR ya da barkod yoktur.
    /// </summary>
    public static string BuildPreBill(
        SessionView session,
        SessionBillBreakdown bill,
        DateTimeOffset printedAt,
        ReceiptHeader? header = null,
        string? footerMessage = null,
        int columns = PrinterPaper.NarrowColumns,
        IReadOnlyList<DiscountPreviewLine>? discountLines = null)
    {
        var layout = new Layout(columns);
        var sb = new StringBuilder();
        layout.AppendHeader(sb, header);
        sb.AppendLine(layout.Center("ADİSYON"));
        sb.AppendLine(layout.Center("ÖN HESAP - MALİ DEĞERİ YOKTUR"));
        sb.AppendLine(layout.Rule);
        // The table name comes from the bill breakdown, not from the session.
        sb.AppendLine($"Masa   : {bill.TableName}");
        sb.AppendLine($"Açılış : {Stamp(session.ArrivedAt ?? session.StartedAt)}");
        // The tariff falls back from the session's tariff to the last period's tariff, then to
        // "Tarifesiz".
        sb.AppendLine($"Tarife : {session.TariffName ?? bill.TimePeriods.LastOrDefault()?.TariffName ?? "Tarifesiz"}");
        if (!string.IsNullOrWhiteSpace(session.CustomerName))
        {
            sb.AppendLine($"Müşteri: {session.CustomerName}");
        }
        sb.AppendLine(layout.Rule);

        if (bill.OpeningFee > 0m)
        {
            sb.AppendLine(layout.Money("Açılış Ücreti", bill.OpeningFee));
        }

        // The minute count uses the same BilledMinutes rule as the final session receipt, so both
        // slips show the same duration.
        sb.AppendLine(layout.Money($"Süre ücreti ({BilledMinutes(session)} dk)", bill.TimeChargeSubtotal));
        if (bill.TimePeriods.Count > 1)
        {
            foreach (var period in bill.TimePeriods)
            {
                layout.AppendMoney(sb, $"  {period.TariffName} ({period.Minutes} dk)", period.Amount);
            }
        }

        // Each transferred table gets a block: its subtotal row, then its time rows and order
        // lines beneath it.
        foreach (var group in bill.TransferGroups)
        {
            sb.AppendLine(layout.Rule);
            layout.AppendMoney(sb, "Aktarılan: " + group.FromTable, group.GroupSubtotal);
            foreach (var t in group.TimeRows)
            {
                sb.AppendLine(layout.Money($"  {t.TariffName} ({t.Minutes} dk)", t.Amount));
            }

            foreach (var it in group.OrderLines)
            {
                // Order lines have an empty suffix, so they show no " TL", matching the final
                // receipt's item rows.
                sb.AppendLine(layout.Money($"{it.Quantity,2} x {it.Name}", it.LineTotal, ""));
            }
        }

        if (bill.OwnOrderLines.Count > 0)
        {
            sb.AppendLine(layout.Rule);
            sb.AppendLine("ÜRÜNLER");
            foreach (var line in bill.OwnOrderLines)
            {
                sb.AppendLine(layout.Money($"{line.Quantity,2} x {line.Name}", line.LineTotal, ""));
            }

            sb.AppendLine(layout.Money("Ürünler toplamı", bill.OwnOrdersSubtotal));
        }

        sb.AppendLine(layout.Rule);
        // TOPLAM here is the gross amount before discount; the discount and payments are
        // subtracted in the rows below.
        sb.AppendLine(layout.Money("TOPLAM", bill.GrossTotal));
        // Itemised discount lines are used only when some are given and the bill's effective
        // discount is positive. A zero effective discount prints no discount at all, even if lines
        // were supplied.
        if (discountLines is { Count: > 0 } && bill.EffectiveDiscount > 0m)
        {
            foreach (var line in discountLines)
            {
                layout.AppendMoney(sb, line.Label, -line.Amount);
            }
        }
        else if (bill.EffectiveDiscount > 0m)
        {
            sb.AppendLine(layout.Money("İndirim", -bill.EffectiveDiscount));
        }

        // Payments are shown as negative amounts. The label mentions prepayment when any prepaid
        // amount exists.
        if (bill.PaidSoFar > 0m)
        {
            sb.AppendLine(layout.Money(
                bill.PrepaidAmount > 0m ? "Ödenen / peşin" : "Ödenen",
                -bill.PaidSoFar));
        }
        // ÖDENECEK is always printed, even when it is zero.
        sb.AppendLine(layout.Money("ÖDENECEK", bill.RemainingToPay));
        sb.AppendLine(layout.Rule);
        sb.AppendLine($"Yazdırma: {Stamp(printedAt)}");
        sb.AppendLine(layout.Center(Footer(footerMessage)));
        return sb.ToString();
    }

    /// <summary>
    /// Yazıcının gerçek baskı genişliğini gösteren test fişi. Rakam satırı verilen genişlikte
    /// basılır; tek satıra sığmıyorsa kağıt genişliği ayarı yazıcıya uymuyordur.
    /// </summary>
    public static string BuildTestReceipt(
        ReceiptHeader header,
        string target,
        int widthMm,
        DateTimeOffset printedAt,
        Shared.BrandIdentity? brand = null)
    {
        // White-label brands get a neutral title; otherwise the platform name is used.
        var title = (brand ?? Shared.BrandIdentity.Platform).WhiteLabel ? "Test fişi" : "TorsaZo test fişi";
        // Layout raises a too-small column count to its minimum, so the "Kağıt" line reports the
        // width actually used, not the raw conversion.
        var layout = new Layout(PrinterPaper.Columns(widthMm));
        // The ruler repeats 1–9 then 0, one digit per column. At 32 columns it ends "…9012", so a
        // wrapped ruler shows the real printable width.
        var ruler = new string(Enumerable.Range(1, layout.Width).Select(i => (char)('0' + (i % 10))).ToArray());
        var sb = new StringBuilder();
        sb.AppendLine(layout.Center(title));
        // Here the title is printed above the business header, unlike the other receipts.
        layout.AppendHeader(sb, header);
        sb.AppendLine(layout.Rule);
        sb.AppendLine($"Tarih  : {Stamp(printedAt)}");
        sb.AppendLine($"Yazıcı : {target}");
        sb.AppendLine($"Kağıt  : {widthMm} mm ({layout.Width} karakter)");
        sb.AppendLine(layout.Rule);
        sb.AppendLine(ruler);
        sb.AppendLine("Üstteki rakam satırı tek satıra sığmalı.");
        sb.AppendLine("Türkçe: çğıöşü ÇĞİÖŞÜ");
        sb.AppendLine(layout.Rule);
        sb.AppendLine(layout.Center("Yazıcı hazır"));
        return sb.ToString();
    }

    /// <summary>
    /// Mutfak/bar istasyon fişi: o istasyona giden kalemler + (varsa) sipariş notu.
    /// Fiyat yok — bu fiş müşteriye değil, sipariş alan/hazırlayan için.
    /// </summary>
    public static string BuildStationTicket(StationTicket ticket, int columns)
    {
        var layout = new Layout(columns);
        var sb = new StringBuilder();
        sb.AppendLine(layout.Rule);
        // The station label is upper-cased with Turkish rules, then followed by " SİPARİŞİ".
        sb.AppendLine(layout.Center($"{PrinterRoles.StationLabel(ticket.Role).ToUpper(Tr)} SİPARİŞİ"));
        // The reprint banner tells the kitchen this ticket is not a new order.
        if (ticket.Reprint)
        {
            sb.AppendLine(layout.Center("*** TEKRAR BASKI ***"));
        }
        sb.AppendLine(layout.Rule);
        sb.AppendLine($"Masa   : {ticket.Subject}");
        if (ticket.OrderId is { } orderId)
        {
            sb.AppendLine($"Adisyon: #{orderId}");
        }
        sb.AppendLine($"Saat   : {Stamp(ticket.CreatedAt)}");
        if (!string.IsNullOrWhiteSpace(ticket.AddedBy))
        {
            sb.AppendLine($"Ekleyen: {ticket.AddedBy.Trim()}");
        }
        sb.AppendLine(layout.Rule);
        foreach (var line in ticket.Lines)
        {
            // Each item is word-wrapped. Its note follows on indented wrapped lines, and only when
            // the note is not blank.
            foreach (var wrapped in layout.Wrap($"{line.Quantity} x {line.Name}"))
            {
                sb.AppendLine(wrapped);
            }
            if (!string.IsNullOrWhiteSpace(line.Note))
            {
                foreach (var wrapped in layout.Wrap("   Not: " + line.Note.Trim()))
                {
                    sb.AppendLine(wrapped);
                }
            }
        }
        sb.AppendLine(layout.Rule);
        // The order note and its closing rule appear only when the note is not blank.
        if (!string.IsNullOrWhiteSpace(ticket.OrderNote))
        {
            foreach (var wrapped in layout.Wrap("Sipariş notu: " + ticket.OrderNote.Trim()))
            {
                sb.AppendLine(wrapped);
            }

            sb.AppendLine(layout.Rule);
        }

        return sb.ToString();
    }

    /// <summary>
    /// İstasyon yazıcısının gerçek baskı genişliğini ve Türkçe karakter desteğini gösterir.
    /// </summary>
    public static string BuildStationTestTicket(string role, string target, int widthMm, DateTimeOffset printedAt)
    {
        var stationLabel = PrinterRoles.StationLabel(role);
        var layout = new Layout(PrinterPaper.Columns(widthMm));
        // This is the same digit ruler as BuildTestReceipt, sized to the clamped width.
        var ruler = new string(Enumerable.Range(1, layout.Width).Select(i => (char)('0' + (i % 10))).ToArray());
        var sb = new StringBuilder();
        sb.AppendLine(layout.Rule);
        sb.AppendLine(layout.Center($"{stationLabel.ToUpper(Tr)} YAZICISI - DENEME"));
        sb.AppendLine(layout.Rule);
        sb.AppendLine($"Tarih  : {Stamp(printedAt)}");
        sb.AppendLine($"Yazıcı : {target}");
        sb.AppendLine($"Kağıt  : {widthMm} mm ({layout.Width} karakter)");
        sb.AppendLine(layout.Rule);
        sb.AppendLine(ruler);
        sb.AppendLine("Türkçe: çğıöşü ÇĞİÖŞÜ");
        sb.AppendLine(layout.Rule);
        sb.AppendLine(layout.Center($"{stationLabel} sipariş fişleri buraya basılacak"));
        return sb.ToString();
    }

    /// <summary>
    /// The moment is converted to the machine's local time first, so a UTC value prints in the
    /// local clock.
    /// </summary>
    private static string Stamp(DateTimeOffset moment)
        => moment.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Tr);

    /// <summary>
    /// Ödeme yolu kodunu fişte okunur etikete çevirir.
    /// Bölünmüş ödemede "cash+card+balance" yazılır, fişte yan yana açılır.
    /// </summary>
    private static string PaymentLabel(string? method)
    {
        // Unknown codes are printed as they are.
        static string One(string code) => code switch
        {
            "cash" => "Nakit",
            "card" => "Kart",
            "balance" => "Müşteri bakiyesi",
            _ => code,
        };

        if (string.IsNullOrWhiteSpace(method))
        {
            return "Belirtilmedi";
        }

        // Parts are split on '+', trimmed, and empty ones dropped, so "cash + card" gives "Nakit +
        // Kart". A value made only of '+' signs yields an empty label.
        var parts = method.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return string.Join(" + ", parts.Select(One));
    }
}

/// <summary>
/// Verilen baskı genişliğine göre satır kurma yardımcıları. Genişlik en az 32 karakterdir.
/// </summary>
internal sealed class Layout
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Any width below PrinterPaper.NarrowColumns is raised to it, so every helper can rely on at
    /// least that many columns.
    /// </summary>
    public Layout(int width) => Width = Math.Max(PrinterPaper.NarrowColumns, width);

    public int Width { get; }

    public string Rule => new('-', Width);

    /// <summary>
    /// Text is clipped to the width, then left-padded by half the spare space, rounded down. At
    /// width 32, a 9-character text gets 11 spaces and no right padding.
    /// </summary>
    public string Center(string text)
    {
        var clipped = text.Length > Width ? text[..Width] : text;
        return new string(' ', (Width - clipped.Length) / 2) + clipped;
    }

    /// <summary>
    /// Text as wide as the line or wider is returned unchanged, never cut.
    /// </summary>
    public string Right(string text)
        => text.Length >= Width ? text : text.PadLeft(Width);

    /// <summary>
    /// Etiket solda, tutar sağa yaslanır. Yer kalmazsa ikisi arasına tek boşluk konur;
    /// etiket fazlaysa sayıyı silmek yerine sığan parçasını alır, sayı her koşulda okunur.
    /// </summary>
    public string Money(string label, decimal amount, string suffix = " TL")
    {
        // One column is reserved for a separating space before the label is clipped. At width 32,
        // "TOPLAM" with 1234.5 gives the tail "1.234,50 TL" (11 characters), so 15 spaces are
        // inserted.
        var tail = amount.ToString("N2", Tr) + suffix;
        var maxLabel = Math.Max(0, Width - tail.Length - 1);
        var head = label.Length > maxLabel ? label[..maxLabel] : label;
        // At least one space is always inserted. If the tail alone exceeds the width, the label is
        // empty and the line runs over.
        return head + new string(' ', Math.Max(1, Width - head.Length - tail.Length)) + tail;
    }

    /// <summary>
    /// Etiket ve tutar tek satıra sığıyorsa tek satır basılır; sığmıyorsa etiket
    /// kelime sınırlarından bölünür ve tutar ayrı satırda sağa yaslanır.
    /// </summary>
    public void AppendMoney(StringBuilder sb, string label, decimal amount)
    {
        // The fit test uses the same tail and separating space as Money, so a label that passes is
        // never clipped there.
        var tail = amount.ToString("N2", Tr) + " TL";
        if (label.Length + 1 + tail.Length <= Width)
        {
            sb.AppendLine(Money(label, amount));
            return;
        }

        // When it does not fit, the label is wrapped on its own lines and the amount follows,
        // right-aligned, on a separate line.
        foreach (var part in Wrap(label))
        {
            sb.AppendLine(part);
        }

        sb.AppendLine(tail.PadLeft(Width));
    }

    public void AppendHeader(StringBuilder sb, ReceiptHeader? header)
    {
        // A missing or blank business name falls back to "RalteTor".
        AppendCentered(sb, string.IsNullOrWhiteSpace(header?.BusinessName) ? "RalteTor" : header!.BusinessName.Trim());
        // Çok satırlı adresin her satırı ortalı basılır.
        foreach (var line in (header?.Address ?? "").Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            AppendCentered(sb, line);
        }

        if (!string.IsNullOrWhiteSpace(header?.Phone))
        {
            AppendCentered(sb, "Tel: " + header!.Phone.Trim());
        }
    }

    public void AppendCentered(StringBuilder sb, string text)
    {
        foreach (var line in Wrap(text))
        {
            // A line wider than Width can only be a single unbreakable word from Wrap; it is
            // printed whole rather than clipped by Center.
            sb.AppendLine(line.Length > Width ? line : Center(line));
        }
    }

    /// <summary>Metni kelime sınırlarından satırlara böler; kelimeyi bölmez.</summary>
    public IEnumerable<string> Wrap(string text)
    {
        // Words are split on spaces only, so runs of spaces collapse. Empty or all-space text
        // yields no lines. A word longer than Width gets a line of its own.
        var line = new StringBuilder();
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // At width 32, a 28-character line followed by a 4-letter word needs 33 columns, so
            // the line is emitted first.
            if (line.Length > 0 && line.Length + 1 + word.Length > Width)
            {
                yield return line.ToString();
                line.Clear();
            }

            if (line.Length > 0)
            {
                line.Append(' ');
            }

            line.Append(word);
        }

        // The final partial line is flushed here. The method is a lazy iterator and runs only when
        // enumerated.
        if (line.Length > 0)
        {
            yield return line.ToString();
        }
    }
}
