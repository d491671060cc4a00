using System.Globalization;
using System.Linq;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Saf checkout hesabı — hem yerel (edge) hem bulut RaltetorWebShell hesap ekranı bu metottan
/// etkilenir; kasa ekranlarının ortak doğruluk kaynağı. Tesis DB'si, HTTPS veya UI thread
/// bağımlılığı yok.
/// </summary>
public static class CheckoutMath
{
    /// <summary>Saat girdisi en fazla 4 hane + 1 ayraç — web/native HTML maxlength'i burada da reddedilir.</summary>
    public const int MaxTimeInputLength = 5;

    /// <summary>
    /// Built once and reused so that the N2 amounts in settlement texts always use Turkish
    /// separators, whatever culture the host runs under.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Oyun+ürün brütünden düşülecek indirim = iskonto sonrası net borç − çekim hedefi. Negatif
    /// girdi sıfıra kenetlenir; sonuç 0 ile kalan borç arasında kalır.
    /// </summary>
    public static decimal DiscountForCollection(decimal discountedTotal, decimal alreadyPaid, decimal collectionTarget)
    {
        // A negative paid amount counts as zero, and overpayment floors the debt at zero. For
        // example, a total of 100 with 30 paid leaves 70.
        var afterDiscount = Math.Max(0m, discountedTotal - Math.Max(0m, alreadyPaid));
        // The discount is the debt minus the target, rounded half away from zero and kept between
        // 0 and the debt. For example, a debt of 70 with a target of 50 gives 20, and a target
        // above 70 gives 0.
        return Math.Clamp(Math.Round(afterDiscount - Math.Max(0m, collectionTarget), 2, MidpointRounding.AwayFromZero), 0m, afterDiscount);
    }

    /// <summary>
    /// Net tutardaki fazla peşinat nakit olarak iade edilecek fazla; negatif ya da yoksa sıfır.
    /// </summary>
    public static decimal OverpaymentRefund(decimal net, decimal paidSoFar)
    {
        // Net is rounded first so the refund compares against the same two-decimal amount the
        // customer sees.
        var settleable = Math.Round(net, 2, MidpointRounding.AwayFromZero);
        // Example: net 99.995 becomes 100.00, so a payment of 120 gives 20.00 back. Underpayment
        // gives a negative diff, which becomes 0 below.
        var diff = Math.Round(paidSoFar - settleable, 2, MidpointRounding.AwayFromZero);
        return diff > 0m ? diff : 0m;
    }

    /// <summary>
    /// Ödeme Al yüzeyindeki durum/etiket/yardım/buton metni — web ve edge Tablet bu şablonu
    /// tüketir; iki sistem arasında parite bozulmasın diye tek doğruluk yeri.
    /// </summary>
    public static CheckoutSettlementText SettlementText(decimal net, decimal paidSoFar)
    {
        // A refund takes precedence. The first flag is true only when the bill can be closed
        // without a further payment.
        var refund = OverpaymentRefund(net, paidSoFar);
        if (refund > 0m)
            return new CheckoutSettlementText(true, "Müşteriye iade", refund,
                $"Peşin fazlası {refund.ToString("N2", Tr)} ₺ müşteriye geri verilecek.",
                $"Kapat · {refund.ToString("N2", Tr)} ₺ iade et");

        // This path only runs with no overpayment, so remaining is never negative here. The Max is
        // only a floor.
        var remaining = Math.Max(0m, Math.Round(net - paidSoFar, 2, MidpointRounding.AwayFromZero));
        // Nothing is owed and something was paid, so the bill closes directly. With nothing paid
        // and a zero net, the flow falls through to the normal payment button.
        if (remaining <= 0m && paidSoFar > 0m)
            return new CheckoutSettlementText(true, "Kalan", 0m,
                "Kalan yok — hesap doğrudan kapatılabilir.",
                "Kapat (kalan yok)");

        // An empty help text means the screen shows no hint in the normal "take payment" state.
        return new CheckoutSettlementText(false, "Kalan", remaining, "", "Ödeme Al · Onayla");
    }

    /// <summary>
    /// Tek başına tutar öncelik (amount dolu birakilmisa), yoksa yüzde; her halukarda bakiyeye
    /// kenetlenir.
    /// </summary>
    public static decimal FlatDiscount(decimal gross, decimal? amount, decimal? percent = null)
    {
        // A given amount wins even when a percent is also set. The percent result is rounded to 2
        // decimals with the default midpoint mode, not AwayFromZero. For example, 250 at 10% gives
        // 25.00.
        var d = amount is null ? (percent is null ? 0m : Math.Round(gross * percent.Value / 100m, 2)) : amount.Value;
        // The result is capped at the gross, so the discount never makes the total negative. A
        // negative gross gives a discount of 0.
        return Math.Clamp(d, 0m, Math.Max(0m, gross));
    }

    /// <summary>
    /// Varsayılan tarife listede varsa onun sırası; yoksa ilk satır; liste boşsa -1.
    /// </summary>
    public static int PreselectIndex(IReadOnlyList<long> tariffIds, long? defaultTariffId)
    {
        // An unknown or absent default falls back to the first row. An empty list returns -1 so
        // the caller selects nothing.
        if (defaultTariffId is { } id)
            for (var i = 0; i < tariffIds.Count; i++)
                if (tariffIds[i] == id) return i;
        return tariffIds.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// Generic kisayol — farkli tarife satiri tipleri icin PreselectIndex'in generic olurunu verir;
    /// davranis: varsayilan tarife → <paramref name="nameSelector"/>'in verdigi metne gore 2 kol →
    /// 1 kol/"standart" → 3 kol altindaki ilk satir → liste sirasi.
    /// </summary>
    public static int PreselectTariffIndex<T>(
        IReadOnlyList<T> tariffs,
        Func<T, long> idSelector,
        Func<T, string?> nameSelector,
        long? defaultTariffId)
    {
        // -1 on an empty or null list matches PreselectIndex's "no selection" value.
        if (tariffs is null || tariffs.Count == 0) return -1;
        if (defaultTariffId is { } id)
            for (var i = 0; i < tariffs.Count; i++)
                if (idSelector(tariffs[i]) == id) return i;
        // When no default matches, a 2-arm tariff is preferred over every other rule below.
        for (var i = 0; i < tariffs.Count; i++)
            if (WebTableMetrics.ParseArmCount(nameSelector(tariffs[i])) == 2) return i;
        for (var i = 0; i < tariffs.Count; i++)
        {
            var n = nameSelector(tariffs[i]);
            // A 1-arm count or a name containing "standart" in any case is the second choice. A
            // null name is not matched here.
            if (WebTableMetrics.ParseArmCount(n) == 1 || n?.Contains("standart", StringComparison.OrdinalIgnoreCase) == true)
                return i;
        }
        for (var i = 0; i < tariffs.Count; i++)
            if (WebTableMetrics.ParseArmCount(nameSelector(tariffs[i])) is not >= 3) return i;
        return 0;
    }

    /// <summary>
    /// Saat yazı kutusu etrafında kullanılan karakter testi; yalnızca rakam + ':' alır.
    /// </summary>
    public static bool IsAllowedTimeChar(char c) => char.IsDigit(c) || c == ':';

    /// <summary>
    /// Saat giriş kutusunun tuş maskesi: yalnız rakamları alır (en fazla 4 hane) ve ilk iki
    /// haneden sonra ':' ayracını koyar. <c>previous</c> önceki kutu değeridir; ayraç geri
    /// silindiğinde ayraçtan önceki hane de silinir.
    /// </summary>
    public static string FormatTimeInput(string input, string? previous = null)
    {
        if (string.IsNullOrEmpty(input)) return "";
        // When the user deletes the colon, the hour's second digit goes with it. For example,
        // "12:3" to "123" becomes "13", so the colon is not retyped at once.
        if (previous != null && IsColonMidBackspace(input, previous))
            input = previous.Remove(1, 2);
        // Non-digits are dropped and at most 4 digits are kept, so the result never exceeds
        // MaxTimeInputLength.
        var digits = new string(input.Where(char.IsDigit).Take(4).ToArray());
        if (digits.Length == 0) return "";
        if (digits.Length == 1) return digits;
        if (digits.Length == 2)
        {
            // Two digits get an automatic colon when the user typed one, or when the box held
            // fewer than 2 digits before, which means the user is typing forward. When deleting
            // back to two digits, the colon is not re-added.
            if (input.Contains(':')) return digits + ":";
            if (previous != null && previous.Count(char.IsDigit) < 2) return digits + ":";
            return digits;
        }
        // Example: "1230" becomes "12:30" and "123" becomes "12:3".
        return digits[..2] + ":" + digits[2..];
    }

    /// <summary>
    /// Önceki değer <c>HH:M</c> ya da <c>HH:MM</c> iken girdinin, ondan yalnız ayracı silinmiş hâli
    /// olup olmadığını söyler.
    /// </summary>
    public static bool IsColonMidBackspace(string input, string previous)
    {
        if (string.IsNullOrEmpty(input) || string.IsNullOrEmpty(previous)) return false;
        // Only a colon at index 2 with 1–2 minute digits counts. Other shapes are never treated as
        // a colon deletion.
        if (previous.Length is not (4 or 5) || previous[2] != ':') return false;
        if (input.Contains(':')) return false;
        var restored = previous.Remove(2, 1);
        return string.Equals(input, restored, StringComparison.Ordinal);
    }

    /// <summary>
    /// Ücretsiz kapanış operatör+müşteri mesajları aynı aritmetiği kullanmak zorunda —
    /// ödeme alınmışsa kalan ikram mesajı, değilse tüm hesap ikram mesajı. Bulut web ile edge
    /// yerel Tablet bu formattan çalışır.
    /// </summary>
    public static (string Operator, string Receipt) FormatFreeCloseMessages(
        string tableName,
        decimal grossTotal,
        decimal paidSoFar,
        string? receiptNote = null)
    {
        // Overpayment never yields a negative complimentary amount.
        var outstanding = Math.Max(0m, grossTotal - paidSoFar);
        var operatorMessage = paidSoFar > 0m
            ? $"{tableName} hesabının kalanı ikram edildi"
            : $"{tableName} ücretsiz kapatıldı";
        var receipt = paidSoFar > 0m
            ? $"{operatorMessage} [ Tahsil edilen: ₺{paidSoFar:N2} · İkram: ₺{outstanding:N2} ]"
            : grossTotal > 0m
                ? $"{operatorMessage} [ İkram: ₺{grossTotal:N2} ]"
                : operatorMessage;
        // The note is appended right after the period. A null note leaves only the period.
        return (operatorMessage + "." + receiptNote, receipt);
    }
}
