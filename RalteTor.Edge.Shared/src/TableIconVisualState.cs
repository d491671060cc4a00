namespace RalteTor.Edge.Shared;

/// <summary>
/// Bir masanın açık/kapalı durumuna ve ikon ayarlarına göre çizilecek ikonu taşır.
/// </summary>
public readonly record struct TableIconVisualState(
    TableIconKind Kind,
    bool IsOpen,
    TableIconVariant Variant,
    string VectorPath,
    string ColorKey,
    string ColorHex);
