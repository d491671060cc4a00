/*
 * Copy of one product with price, cost, tax rate, stock settings, category links by id and public
 * id, a revision and the last synced JSON.
 */
namespace RalteTor.Edge.Data;

public class SnapshotProduct
{
    public long Id { get; set; }
    public string? Barcode { get; set; }
    public long? CategoryId { get; set; }
    public string? CategoryPublicId { get; set; }
    public decimal? Cost { get; set; }
    public string? Description { get; set; }
    public bool IsActive { get; set; }
    public bool IsIngredient { get; set; }
    public string? LastSyncedJson { get; set; }
    /// <summary>
    /// MinStock and Stock are decimals, so they can hold fractional quantities.
    /// </summary>
    public decimal MinStock { get; set; }
    public string Name { get; set; } = "";
    public string? PrepStation { get; set; }
    public decimal Price { get; set; }
    public string? PublicId { get; set; }
    public int Revision { get; set; }
    public int SortOrder { get; set; }
    public decimal Stock { get; set; }
    public DateTimeOffset SyncedAt { get; set; }
    public decimal? TaxRate { get; set; }
    /// <summary>
    /// A flag that sits next to the Stock value.
    /// </summary>
    public bool TracksStock { get; set; }
    public string Unit { get; set; } = "";
}
