/*
 * Two display records: one for picking a customer, one for a checkout discount line.
 */
namespace RalteTor.Edge.UI;

/// <summary>Müşteri seçimi için liste öğesi.</summary>
public sealed record CustomerOption(long Id, string Name, decimal Balance, int Points = 0)
{
    /// <summary>
    /// Id 0 shows only the name; other customers add the balance without decimals and their points.
    /// </summary>
    public string Display => Id == 0 ? Name : $"{Name} (₺{Balance:N0} · {Points}p)";
}

public sealed record CheckoutDiscountLine(string Type, decimal Amount, string Label);
