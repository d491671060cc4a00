namespace RalteTor.Edge.Core;

/// <summary>
/// Yerel veri sıfırlama isteğinin uygulama sonucu.
/// </summary>
/// <param name="State">Uygulama sonucu.</param>
/// <param name="Generation">Bu denemenin ait olduğu sıfırlama üretimi.</param>
/// <param name="ResultCode">Sonuç kodu (isteğe bağlı).</param>
/// <param name="ResultMessage">Sonuç mesajı (isteğe bağlı).</param>
/// <param name="DeletedCounts">Tablo başına silinen satır sayıları (isteğe bağlı).</param>
public sealed record LocalDataResetOutcome(
    LocalDataResetState State,
    long Generation,
    string? ResultCode = null,
    string? ResultMessage = null,
    IReadOnlyDictionary<string, int>? DeletedCounts = null)
{
    /// <summary>
    /// Onay (ACK) için durum metni: <c>applied</c>, <c>blocked</c> veya <c>failed</c>.
    /// </summary>
    public string AckState => State switch
    {
        LocalDataResetState.Applied or LocalDataResetState.AlreadyApplied => "applied",
        LocalDataResetState.Blocked => "blocked",
        _ => "failed",
    };
}
