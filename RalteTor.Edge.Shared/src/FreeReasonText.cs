namespace RalteTor.Edge.Shared;

/// <summary>
/// Adisyon detayındaki «İkram açıklaması» satırının sunumu.
/// </summary>
public static class FreeReasonText
{
    /// <summary>
    /// Heading text for the row shown when the record is free.
    /// </summary>
    public const string Label = "İkram açıklaması";
    public const string Missing = "—";

    /// <summary>Satır yalnız <c>isFree = true</c> kayıtta belirir.</summary>
    public static bool ShowsOnDetail(bool isFree) => isFree;

    /// <summary>Gerekçe tek satıra indirilir; yoksa «—».</summary>
    public static string Display(string? freeReason) =>
        DisplayText.SingleLine(freeReason) ?? Missing;
}
