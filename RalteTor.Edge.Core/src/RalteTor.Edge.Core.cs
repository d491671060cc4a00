namespace RalteTor.Edge.Core;

/// <summary>
/// View מרענן של מכשיר (כולל האם מושכר כרגע ולמי).
/// </summary>
public sealed record DeviceView(
    long Id,
    string DeviceNo,
    string Name,
    string Type,
    string Status,
    long? ActiveRentalId,
    string? CustomerName);

/// <summary>
/// View של השכרה (הלקוח שוכר והמכשיר שהושכר, כולל דקות שנותרו למכשירים בזמן).
/// </summary>
public sealed record RentalView(
    long Id,
    long DeviceId,
    string DeviceName,
    string CustomerName,
    DateTimeOffset RentedAt,
    DateTimeOffset? ReturnedAt,
    decimal Amount,
    string Status,
    int? MinutesLeft,
    bool Overdue,
    decimal ExtraFee,
    bool IsPaid,
    string? PaymentMethod,
    string? RenterPhone = null,
    string? RenterIdNumber = null);
