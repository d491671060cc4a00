/*
 * Holds one device rental and its return, with the amount, extra fee, payment state and the
 * renter's contact fields.
 */
namespace RalteTor.Edge.Data;

public class LocalDeviceRental
{
    public long Id { get; set; }
    public decimal Amount { get; set; }
    public long? CloudId { get; set; }
    public string? CustomerName { get; set; }
    public long DeviceId { get; set; }
    public DateTimeOffset? DueAt { get; set; }
    public decimal ExtraFee { get; set; }
    public bool IsPaid { get; set; }
    public string LocalUuid { get; set; } = Guid.NewGuid().ToString("N");
    public string? PaymentMethod { get; set; }
    public DateTimeOffset RentedAt { get; set; }
    public string? RenterIdNumber { get; set; }
    public string? RenterPhone { get; set; }
    public string? ReturnCondition { get; set; }
    /// <summary>
    /// ReturnedAt and DueAt are nullable, while RentedAt is not, so every rental has a start time.
    /// </summary>
    public DateTimeOffset? ReturnedAt { get; set; }
    public string Status { get; set; } = "";
    public SyncStatus SyncStatus { get; set; }
}
