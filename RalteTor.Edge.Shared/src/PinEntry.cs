namespace RalteTor.Edge.Shared;

/// <summary>
/// PIN kod-ızgarasının saf karar kuralları. Tam dört haneli PIN ayara göre otomatik
/// gönderilebilir, diğer geçerli uzunluklar OK ile onaylanır. Zamanlayıcı veya UI tipi
/// taşımaz; kurallar doğrudan test edilebilir.
/// </summary>
public static class PinEntry
{
    /// <summary>Otomatik gönderimin tetiklendiği hane sayısı.</summary>
    public const int AutoSubmitLength = 4;

    /// <summary>PIN en fazla altı hane olur.</summary>
    public const int MaxLength = 6;

    /// <summary>Yeni bir tuş kabul edilebilir mi — sınırın altındaysa evet, dolduysa hayır.</summary>
    public static bool CanAppend(int currentLength) => currentLength < MaxLength;

    /// <summary>
    /// Ayar dördüncü hanede otomatik gönderime izin veriyorsa ve PIN tam dört haneyse otomatik gönderilir.
    /// Arayüz her klavye/dokunma olayında çağırır.
    /// </summary>
    public static bool ShouldAutoSubmit(int length, StaffPinLength setting) => StaffPinLengths.AutoSubmitsAtFourth(setting) && length == AutoSubmitLength;

    /// <summary>Mevcut PIN OK tuşuyla gönderilebilir mi — dört ile altı hane arasındaysa evet.</summary>
    public static bool CanSubmit(int length) => length >= AutoSubmitLength && length <= MaxLength;

    /// <summary>
    /// Reddedilen PIN'den sonra haneler korunur mu — yalnızca tam dört hanede otomatik
    /// gönderilmişse evet.
    /// </summary>
    public static bool KeepDigitsAfterRejection(int length, bool autoSubmitted) => autoSubmitted && length == AutoSubmitLength;
}
