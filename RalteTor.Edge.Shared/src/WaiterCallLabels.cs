namespace RalteTor.Edge.Shared;

/// <summary>
/// Etiketin bulut şemasındaki dize değeri ve masaüstü/mobil üzerindeki metinleri.
/// </summary>
public static class WaiterCallLabels
{
    /// <summary>Cloud register'a giden <c>waiterCallLabel</c> değerinin 'Garson' hali.</summary>
    public const string WaiterValue = "waiter";

    /// <summary>Cloud register'a giden <c>waiterCallLabel</c> değerinin 'Personel' hali.</summary>
    public const string StaffValue = "staff";

    /// <summary>Bulut şema değerinden enuma çevirir — eşleşmeyen her değer Garson davranışına düşer.</summary>
    public static WaiterCallLabel FromCloud(string? value) =>
        string.Equals(value, StaffValue, System.StringComparison.Ordinal)
            ? WaiterCallLabel.Staff
            : WaiterCallLabel.Waiter;

    /// <summary>Enumdan bulut şema değerine çevirir.</summary>
    public static string CloudValue(this WaiterCallLabel label) =>
        label == WaiterCallLabel.Staff ? StaffValue : WaiterValue;

    /// <summary>
    /// Çağrı panelindeki rozet metni, büyük harfle — neyin çağrıldığını belirtir.
    /// </summary>
    public static string CallBadge(this WaiterCallLabel label) =>
        label == WaiterCallLabel.Staff ? "PERSONEL ÇAĞRISI" : "GARSON ÇAĞRISI";

    /// <summary>Görüldükten sonraki rozet — "PERSONEL ÇAĞRISI · GÖRÜLDÜ" gibi.</summary>
    public static string SeenBadge(this WaiterCallLabel label) => CallBadge(label) + " · GÖRÜLDÜ";

    /// <summary>
    /// Uygulamanın içindeki popup başlığı; ör. "Masa 4: Garson çağırıyor" veya
    /// "Masa 4: Personel çağırıyor".
    /// </summary>
    public static string PopupHeadline(this WaiterCallLabel label, string tableName) => label == WaiterCallLabel.Staff
        ? tableName + ": Personel çağırıyor"
        : tableName + ": Garson çağırıyor";

    /// <summary>Akıştaki satır için metin.</summary>
    public static string FeedLine(this WaiterCallLabel label, string tableName) =>
        label == WaiterCallLabel.Staff
            ? tableName + ": müşteri personel çağırdı"
            : tableName + ": müşteri garson çağırdı";
}
