namespace RalteTor.Edge.Core;

/// <summary>Mağaza görünümü (fiyat ve resim bağlantısı dahil).</summary>
public sealed record GameView(
    long Id,
    string Name,
    string Platform,
    decimal BuyPrice,
    decimal SellPrice,
    string Barcode,
    string ImageUrl);

/// <summary>Oyun takas kalemi girdisi.</summary>
public sealed record GameExchangeItemInput(
    string Direction,
    string? Name = null,
    long? GameId = null,
    decimal? UnitPrice = null,
    int Quantity = 1);
