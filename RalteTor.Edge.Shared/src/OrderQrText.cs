/*
 * Holds the user-facing texts for QR cards and print checks: headlines and hints chosen by card
 * kind, fixed notices, and messages that embed a host name for OrderQrLink's cloud-address and
 * host checks.
 */
namespace RalteTor.Edge.Shared;

/// <summary>QR kartları ve yazdırma denetimi metinleri.</summary>
public static class OrderQrText
{
    public const string PosterHeadline = "Uygulamayı indirmek için okutun";

    /// <summary>
    /// OrderQrLink returns this when the address cannot be parsed into an absolute URI with a host.
    /// </summary>
    public const string CloudAddressMissing = "Bu kasada bulut adresi tanımlı değil; QR bağlantısı kurulamaz. Kasa buluta bağlandıktan sonra tekrar deneyin.";

    /// <summary>
    /// Kinds other than Join and Order fall back to the poster headline.
    /// </summary>
    public static string CardHeadline(OrderQrCardKind kind) => kind switch
    {
        OrderQrCardKind.Join => "Masaya katılmak için okutun",
        OrderQrCardKind.Order => "Sipariş vermek için okutun",
        _ => PosterHeadline,
    };

    /// <summary>
    /// White-label mode gives null, so callers get no signature text.
    /// </summary>
    public static string? Signature(bool whiteLabel) => whiteLabel ? null : "TorsaZo ile";

    public static IReadOnlyList<string> Steps { get; } = ["QR’ı okutun", "Uygulamayı indirin", "Masadaki QR ile katılın"];

    /// <summary>
    /// Unlike CardHeadline, other kinds give null instead of a fallback.
    /// </summary>
    public static string CardHint(OrderQrCardKind kind) => kind switch
    {
        OrderQrCardKind.Join => "Uygulamadaki QR okuyucuyla okutun",
        OrderQrCardKind.Order => "Telefon kameranızla okutun, üyelik gerekmez",
        _ => null!,
    };

    public const string JokerCardHint = "Kapalıyken kart masasız (joker) basılır: QR işletme bağlantısını taşır, masa kodu içermez.";

    /// <summary>
    /// Starts with a space so it can be appended directly after a table name.
    /// </summary>
    public const string UnsyncedTableSuffix = " (kasada yeni, buluta henüz eşitlenmedi)";

    public static string CloudAddressNotHttps(string host) =>
        $"Kasanın bulut adresi ({host}) güvenli bağlantı (https) kullanmıyor; telefonlar bu QR'ı açamaz, QR basılmaz. Bulut adresinin doğru olduğunu destek ekibiyle kontrol edin.";

    /// <summary>
    /// The host is inserted into the message as given.
    /// </summary>
    public static string HostIsBareIp(string host) =>
        $"QR bağlantısı bir IP adresine gidiyor ({host}); müşterinin telefonu bu adresi açamaz, QR basılmaz. Kasanın bulut adresini destek ekibiyle kontrol edin.";

    public static string HostIsLocal(string host) =>
        $"QR bağlantısı yerel bir adrese gidiyor ({host}); müşterinin telefonu bu adresi açamaz, QR basılmaz. Kasanın bulut adresini destek ekibiyle kontrol edin.";
}
