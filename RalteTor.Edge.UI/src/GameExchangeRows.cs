/*
 * View models for a game exchange form and its history. GameOptionVm is a catalogue entry;
 * ExchangeLineVm is one editable line that keeps name, price and quantity as text and derives
 * GameId, UnitPrice, Quantity and LineTotal when read. Each edit raises PropertyChanged for
 * bindings and Changed so the owner can recompute totals. Picking a game fills name and price by
 * Direction, and typing a different name drops the pick. ExchangeRowVm and ExchangeDetailItemVm
 * are read-only rows formatted through static helpers on GameExchangeWindow.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using MessageBox = System.Windows.MessageBox;
using ControlOrientation = System.Windows.Controls.Orientation;

namespace RalteTor.Edge.UI;

/// <summary>Katalogdaki bir oyunun seçimde gösterilen hali.</summary>
public sealed class GameOptionVm
{
    public long Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? Platform { get; init; }
    /// <summary>Müşteri oyunu verdiğinde kullanılan alış fiyatı.</summary>
    public decimal BuyPrice { get; init; }
    public decimal SellPrice { get; init; }
    /// <summary>
    /// A blank platform is left out, giving just the buy and sell parts joined by " · ".
    /// </summary>
    public string Tooltip => string.Join(" · ", new[]
    {
        string.IsNullOrWhiteSpace(Platform) ? null : Platform,
        "Alış " + GameExchangeWindow.Money(BuyPrice),
        "Satış " + GameExchangeWindow.Money(SellPrice),
    }.Where(part => part is not null));
}

/// <summary>Takas defterinin bir satır-bir item girişinde formda tutulan hali.</summary>
public sealed class ExchangeLineVm : INotifyPropertyChanged
{
    /// <summary>
    /// Only "given" is compared against; any other value prices a picked game at SellPrice.
    /// </summary>
    public string Direction { get; init; } = "given";
    public IReadOnlyList<GameOptionVm> Catalogue { get; init; } = [];

    private GameOptionVm? _selectedGame;
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>Oyun, ad, fiyat ya da miktar değişince tetiklenir.</summary>
    public event EventHandler? Changed;
    public GameOptionVm? SelectedGame
    {
        get => _selectedGame;
        set
        {
            // Equality is by reference, so a different but equal instance still refills name and
            // price.
            if (ReferenceEquals(_selectedGame, value)) return;
            _selectedGame = value;
            // Setting null only clears the pick; the typed name and price stay.
            if (value is not null)
            {
                // Fields are written directly so the Name setter's clearing check does not run and
                // Changed fires once.
                _name = value.Name;
                // "0.##" keeps at most two decimals: 140 becomes "140" and 149.90 becomes "149,9"
                // in a comma culture.
                _unitPriceText = PriceFor(value).ToString("0.##", CultureInfo.CurrentCulture);
                Raise(nameof(Name));
                Raise(nameof(UnitPriceText));
            }
            Raise(nameof(SelectedGame));
            Raise(nameof(GameTooltip));
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    private string _name = string.Empty;
    public string Name
    {
        get => _name;
        set
        {
            if (_name == value) return;
            _name = value ?? string.Empty;
            // Kullanıcı kutucuğa elle yazmaya başlayınca seçili eski oyun artık bayat sayılır — yanlış ID
            // kaydedilmesin.
            if (_selectedGame is not null &&
                !string.Equals(_selectedGame.Name, _name, StringComparison.CurrentCulture))
            {
                // The name comparison is case-sensitive, so retyping "abc" for a selected "ABC"
                // also drops the pick.
                _selectedGame = null;
                Raise(nameof(SelectedGame));
                Raise(nameof(GameTooltip));
            }
            Raise(nameof(Name));
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    private string _unitPriceText = "0";
    /// <summary>Metin olarak tutulur — kullanıcı "140," gibi ara değerleri silmeden düzelsin diye.</summary>
    public string UnitPriceText
    {
        get => _unitPriceText;
        set
        {
            if (_unitPriceText == value) return;
            // Null is stored as empty text, which UnitPrice reads as 0.
            _unitPriceText = value ?? string.Empty;
            Raise(nameof(UnitPriceText));
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    private string _quantityText = "1";
    public string QuantityText
    {
        get => _quantityText;
        set
        {
            if (_quantityText == value) return;
            _quantityText = value ?? string.Empty;
            Raise(nameof(QuantityText));
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public string GameTooltip => _selectedGame?.Tooltip ?? "Katalogda yoksa oyun adını yazıp fiyatı elle girin.";
    /// <summary>
    /// Null for hand-typed lines that match no catalogue entry.
    /// </summary>
    public long? GameId => _selectedGame?.Id;
    public decimal UnitPrice => ParseMoney(_unitPriceText);
    /// <summary>
    /// Non-numeric, zero or negative text reads as 0: "2" gives 2, "-1" and "abc" give 0, which
    /// makes IsComplete false.
    /// </summary>
    public int Quantity =>
        int.TryParse(_quantityText, NumberStyles.Integer, CultureInfo.CurrentCulture, out var quantity) && quantity > 0
            ? quantity : 0;
    public decimal LineTotal => UnitPrice * Quantity;
    /// <summary>
    /// A price of zero passes, and so does unparseable price text, since it reads as 0.
    /// </summary>
    public bool IsComplete => !string.IsNullOrWhiteSpace(_name) && Quantity > 0 && UnitPrice >= 0m;

    private decimal PriceFor(GameOptionVm game) =>
        Direction == "given" ? game.BuyPrice : game.SellPrice;

    private static decimal ParseMoney(string text)
    {
        // Blank text means a price of zero.
        if (string.IsNullOrWhiteSpace(text)) return 0m;
        // Önce geçerli kültürle okunur; olmazsa virgül noktaya çevrilip değişmez kültürle denenir.
        if (decimal.TryParse(text, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var value)) return value;
        // The first parse accepts no group separator, so "140.5" in a comma culture reaches here
        // and is read with the dot as the decimal mark.
        if (decimal.TryParse(text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var invariant))
            return invariant;
        // The last try allows group separators: in a culture with dot grouping and comma decimals,
        // "1.400,50" fails both earlier tries and reads as 1400.50; anything still unreadable
        // becomes 0.
        return decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out var grouped)
            ? grouped : 0m;
    }

    /// <summary>
    /// Every call here passes an explicit nameof, so the caller-name default is not relied on.
    /// </summary>
    private void Raise([CallerMemberName] string? property = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}

/// <summary>Geçmiş listesinin bir satırı.</summary>
public sealed class ExchangeRowVm
{
    public long Id { get; init; }
    public string ExchangeNo { get; init; } = string.Empty;
    public string? CustomerName { get; init; }
    public string? CustomerPhone { get; init; }
    /// <summary>Takasın net tutarı; işaretine göre başlık ve renk seçilir.</summary>
    public decimal NetAmount { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    /// <summary>Buluta henüz gönderilmemiş kayıt.</summary>
    public bool PendingCloud { get; init; }

    /// <summary>
    /// The date is shown in local time, and blank name or phone parts are left out.
    /// </summary>
    public string SubtitleText => string.Join(" · ", new[]
    {
        CreatedAt.ToLocalTime().ToString("dd.MM.yy HH:mm", CultureInfo.CurrentCulture),
        string.IsNullOrWhiteSpace(CustomerName) ? null : CustomerName,
        string.IsNullOrWhiteSpace(CustomerPhone) ? null : CustomerPhone,
    }.Where(part => part is not null));

    /// <summary>
    /// The absolute value is shown; the sign is carried by the caption and brush.
    /// </summary>
    public string NetText => GameExchangeWindow.Money(Math.Abs(NetAmount));
    public string NetCaptionText => GameExchangeWindow.NetCaptionFor(NetAmount);
    public Brush NetBrush => GameExchangeWindow.NetBrushFor(NetAmount);
    public Visibility PendingVisibility => PendingCloud ? Visibility.Visible : Visibility.Collapsed;
}

/// <summary>Defterin bir item satırı (detay panelinde okuma).</summary>
public sealed class ExchangeDetailItemVm
{
    public string Direction { get; init; } = "given";
    public string Name { get; init; } = string.Empty;
    public decimal UnitPrice { get; init; }
    public int Quantity { get; init; }
    public decimal LineTotal { get; init; }

    /// <summary>
    /// Any direction other than "given" reads as an item the customer took.
    /// </summary>
    public string DirectionText =>
        Direction == "given" ? "Müşterinin verdiği" : "Müşterinin aldığı";
    /// <summary>
    /// LineTotal is the stored value and is not recomputed, e.g. "2 × " with the unit price, then
    /// the stored total.
    /// </summary>
    public string LineText =>
        $"{Quantity} × {GameExchangeWindow.Money(UnitPrice)} = {GameExchangeWindow.Money(LineTotal)}";
}
