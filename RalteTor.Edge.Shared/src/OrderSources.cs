namespace RalteTor.Edge.Shared;

/// <summary>
/// Sipariş kayıt kökeni değerleri.
/// </summary>
public static class OrderSources
{
    public const string Cashier = "cashier";
    public const string Qr = "qr";

    /// <summary>Yalnız açık "qr" başka; null/boş/bilinmeyen = kasiyer.</summary>
    public static bool IsCashier(string? source) =>
        !string.Equals(source?.Trim(), Qr, StringComparison.OrdinalIgnoreCase);
}
