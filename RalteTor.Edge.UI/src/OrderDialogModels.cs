using System.ComponentModel;

namespace RalteTor.Edge.UI;

/// <summary>A product tile in OrderDialog; NameFontSize is fitted to the name by the dialog.</summary>
public sealed record ProductOption(long Id, string Name, decimal Price, long? CategoryId,
    string? Barcode = null, string? CategoryName = null, bool IsIngredient = false, bool SoldOut = false)
{
    public double NameFontSize { get; init; } = 14;
}

/// <summary>A category tab in OrderDialog.</summary>
public sealed record CategoryOption(long Id, string Name, int SortOrder);

/// <summary>A confirmed order line; ProductId is null for a manual line.</summary>
public sealed record OrderItemDraft(long? ProductId, string Name, int Quantity, decimal? UnitPrice);

/// <summary>A line of OrderDialog's cart; Quantity changes are shown at once.</summary>
public sealed class CartLine : INotifyPropertyChanged
{
    private int _quantity;

    public long? ProductId { get; init; }
    public string Name { get; init; } = "";
    public decimal UnitPrice { get; init; }

    public int Quantity
    {
        get => _quantity;
        set
        {
            if (_quantity == value) return;
            _quantity = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Quantity)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
