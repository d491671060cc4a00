/*
 * Inventory record of one gamepad, with its asset code, model, status, optional table assignment
 * and last count time.
 */
namespace RalteTor.Edge.Data;

public class LocalGamepadAsset
{
    public long Id { get; set; }
    public string AssetCode { get; set; } = "";
    /// <summary>
    /// Nullable, so an unassigned gamepad stores null here.
    /// </summary>
    public long? AssignedTableId { get; set; }
    public string? Condition { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? LastCountedAt { get; set; }
    public string LocalUuid { get; set; } = Guid.NewGuid().ToString("N");
    public string Model { get; set; } = "";
    public string? Notes { get; set; }
    public string Status { get; set; } = "";
    public DateTimeOffset UpdatedAt { get; set; }
}
