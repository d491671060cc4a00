namespace RalteTor.Edge.Shared;

/// <summary>
/// Beklemede ödeme onayı özet şeridinin içerik kararı: gösterilecek metin, uyarı renginde
/// gösterilip gösterilmeyeceği ve şeridin görünürlüğü. Saf değer; yerleşim arayüz katmanındadır.
/// </summary>
public readonly record struct PendingPaymentChipView(string Text, bool Warning, bool Visible)
{
    /// <summary>Beklemede ödeme yok — şerit gizlenir.</summary>
    public static PendingPaymentChipView Hidden { get; } = new("", false, false);
}
