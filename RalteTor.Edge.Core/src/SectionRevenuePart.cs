namespace RalteTor.Edge.Core;

/// <summary>
/// Bir hedef seansa katkıda bulunmuş tek bir bölüm.
/// </summary>
/// <param name="TargetSessionId">Hedef seansın kimliği.</param>
/// <param name="OriginSessionId">Bölümün asıl doğduğu seans kimliği.</param>
/// <param name="IsTransferred">Bu bölüm kaynak seanstan hedefe transfer edilmiş mi?</param>
/// <param name="Game">Bölüm oyun tutarı.</param>
/// <param name="Orders">Bölüm sipariş tutarı.</param>
/// <param name="Discount">Bölüme uygulanan iskonto.</param>
/// <param name="Net">Bölümün net cirosu.</param>
public sealed record SectionRevenuePart(
    long TargetSessionId,
    long OriginSessionId,
    bool IsTransferred,
    decimal Game,
    decimal Orders,
    decimal Discount,
    decimal Net);
