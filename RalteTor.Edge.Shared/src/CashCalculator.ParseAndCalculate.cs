namespace RalteTor.Edge.Shared;

/// <summary>
/// Kasa tutarlama hesabı. Tüm para aritmetiği decimal üzerinden yapılır.
/// </summary>
public static class CashCalculator
{
    /// <summary>
    /// Girilen tutar metnini okur. Boş giriş 0 kabul edilir; virgül ya da nokta ondalık ayırıcı
    /// olarak okunur. İkiden fazla ondalık basamak, geçersiz biçim veya negatif değer reddedilir.
    /// </summary>
    public static bool TryParseAmount(string? text, out decimal amount)
    {
        // A blank or whitespace-only entry succeeds with amount 0, so an untouched field counts as
        // zero rather than as an error.
        amount = 0m;
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        string normalized = text.Trim().Replace(',', '.');

        /*
         * Tutarlar en fazla iki ondalık basamak (kuruş) taşır; fazlası yuvarlanmadan reddedilir.
         */
        int separator = normalized.IndexOf('.');
        // Digits after the separator are counted in text before parsing, so "12.345" fails; a
        // second separator such as "1.2.3" is left for TryParse to reject.
        if (separator >= 0 && normalized.Length - separator - 1 > 2)
        {
            return false;
        }

        // AllowDecimalPoint alone rejects signs, thousands groups and surrounding text, so "-5"
        // already fails here; the amount >= 0 check is a second guard.
        return decimal.TryParse(normalized, System.Globalization.NumberStyles.AllowDecimalPoint,
            System.Globalization.CultureInfo.InvariantCulture, out amount) && amount >= 0;
    }

    /// <summary>
    /// Derives the expected drawer cash and, when a count is given, counted minus expected: opening
    /// 100 + sales 500 + collections 50 - purchases 30 - expenses 20 - card 200 = 400; counted 390
    /// gives -10.
    /// </summary>
    public static CashCalculatorResult Calculate(CashCalculatorInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        // Sales is the one amount not checked for a sign; CountedCash is optional, and a null
        // count passes this check.
        if (input.OpeningCash < 0m
            || input.DebtCollections < 0m
            || input.MaterialPurchases < 0m
            || input.OtherExpenses < 0m
            || input.CreditSales < 0m
            || input.CardSales < 0m
            || input.OtherNonCashSales < 0m
            || input.CountedCash is < 0m)
        {
            throw new ArgumentOutOfRangeException(nameof(input), "Tutarlar negatif olamaz.");
        }

        /*
         * Beklenen kasa: açılış kasası, satışlar ve borç tahsilatları eklenir; giderler
         * (malzeme alımları, diğer giderler) ile nakit dışı satışlar (veresiye, kart, diğer) düşülür.
         */
        decimal expected = input.OpeningCash
                           + input.Sales
                           + input.DebtCollections
                           - input.MaterialPurchases
                           - input.OtherExpenses
                           - input.CreditSales
                           - input.CardSales
                           - input.OtherNonCashSales;

        // A null count gives a null difference, so "not counted" stays distinct from "counted and
        // exactly balanced".
        decimal? countedDifference = input.CountedCash.HasValue ? input.CountedCash.Value - expected : null;

        return new CashCalculatorResult(expected, countedDifference);
    }
}
