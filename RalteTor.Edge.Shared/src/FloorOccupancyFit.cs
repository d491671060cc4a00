namespace RalteTor.Edge.Shared;

/// <summary>Tahtanın çizilmiş biçimi: sütun sayısı ve hücre boyutu.</summary>
/// <param name="Columns">Tablo kaç sütuna bölündü.</param>
/// <param name="CardWidth">Hücre genişliği.</param>
/// <param name="CardHeight">Hücre yüksekliği.</param>
/// <param name="Scrolls">Hücreler alana sığmıyor ve tahta kaydırılıyorsa true.</param>
public readonly record struct FloorFit(int Columns, int CardWidth, int CardHeight, bool Scrolls);

/// <summary>
/// Rozetin yerleşeceği sütun/satır sayısı. Biri 0 ise rozet çizilmez.
/// </summary>
/// <param name="Columns">Rozetin bulunduğu satırdaki sütun sayısı; 0 demek rozet yok.</param>
/// <param name="Rows">Rozetin bulunduğu satır sayısı; 0 demek rozet yok.</param>
public readonly record struct ArmBadgeArrangement(int Columns, int Rows)
{
    /// <summary>Rozet yok — sütun ve satır sayısı 0.</summary>
    public static readonly ArmBadgeArrangement None = new(Columns: 0, Rows: 0);

    /// <summary>Sütun ve satır sayısı pozitifse rozet çizilir.</summary>
    public bool Visible => Columns > 0 && Rows > 0;
}
