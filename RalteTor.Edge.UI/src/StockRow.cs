/*
 * Immutable records for one product's stock, price, barcode and category data, plus a category
 * filter entry.
 */
namespace RalteTor.Edge.UI;

internal sealed record StockRow(
    long ProductId, string Name, decimal Stock, bool TracksStock, bool Low,
    long? CategoryId, string CategoryName, decimal Price, string Barcode,
    decimal MinStock, string PrepStation);

/// <summary>
/// Id is nullable, as is StockRow.CategoryId.
/// </summary>
internal sealed record StockCategoryFilterItem(long? Id, string Name);
