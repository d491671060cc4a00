using System.Net.Http.Json;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Bulut <c>closedTodayRecords</c> + <c>ClosedModuleActions</c> paritesi — kiralama/servis/rezervasyon/
/// promosyon/kampanya bugünlüklerinden dönen tek-tip "Kapalı" kartı; kartta gösterilecek aksiyon
/// kodları <see cref="Actions"/> içinde taşınır.
/// </summary>
public sealed record ClosedModuleRecord(
    string Module,
    string ModuleLabel,
    long Id,
    string Title,
    string Detail,
    IReadOnlyList<string> Actions);

/// <summary>
/// Kapalı kartı üzerindeki aksiyon kodu ↔ Türkçe etiket paritesi edge ile bulut arasında tek doğruluk yeri
/// — tüm çağırıcı kod bu sabitleri kullanır.
/// </summary>
public static class ClosedModuleActions
{
    // Rental
    public const string RentalReturn = "rental.return";
    /// <summary>
    /// RentalPay and ServicePaid share the same label "Ödendi". The codes stay distinct so the
    /// handler can tell the modules apart.
    /// </summary>
    public const string RentalPay = "rental.pay";
    // Service
    public const string ServiceDeliver = "service.deliver";
    /// <summary>
    /// ServiceCancel and ReservationCancel also share the label "İptal Et", just as the promotion
    /// and campaign deactivations share "Kapat".
    /// </summary>
    public const string ServiceCancel = "service.cancel";
    public const string ServicePaid = "service.paid";
    // Reservation
    public const string ReservationCancel = "reservation.cancel";
    // Promotion / campaign
    public const string PromotionDeactivate = "promotion.deactivate";
    /// <summary>
    /// The code strings are the values sent between edge and cloud. Changing one breaks matching on
    /// the other side, and Label then returns the raw code.
    /// </summary>
    public const string CampaignDeactivate = "campaign.deactivate";

    /// <summary>Aksiyon kodunun Türkçe etiketi; bilinmeyen kod olduğu gibi döner.</summary>
    public static string Label(string action) => action switch
    {
        RentalReturn => "İade Al",
        RentalPay => "Ödendi",
        ServiceDeliver => "Teslim Edildi",
        ServiceCancel => "İptal Et",
        ServicePaid => "Ödendi",
        ReservationCancel => "İptal Et",
        PromotionDeactivate or CampaignDeactivate => "Kapat",
        _ => action,
    };
}

/// <summary>
/// Masaya bağlı müşteri siparişi komutu — yerel masanın bağlı olduğu bulut oturumunu ve müşteri
/// bilgisini de taşır. <c>CloudSessionId</c> bulut oturumu yoksa null.
/// </summary>
public sealed record CustomerOrderCommandPayload(
    long CustomerOrderId,
    string SessionUuid,
    long? CloudSessionId,
    string? TableName,
    string? CustomerName,
    string Note,
    IReadOnlyList<CustomerOrderLinePayload> Items);

/// <summary>
/// UnitPrice is carried per line, and Note defaults to null for lines without a note.
/// </summary>
public sealed record CustomerOrderLinePayload(long CloudProductId, string Name, int Quantity, decimal UnitPrice, string? Note = null);
