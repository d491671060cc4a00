namespace RalteTor.Edge.Core;

/// <summary>
/// Servis durum gecmisi satiri.
/// </summary>
/// <param name="Id">Gecmis olayinin kimligi.</param>
/// <param name="Status">Bu adimdaki hedef durum.</param>
/// <param name="StatusLabel">UI'da gosterilecek Turkce etiket.</param>
/// <param name="Note">Opsiyonel adim notu.</param>
/// <param name="StaffName">Adimi kaydeden personel gorunen adi; bilinmiyorsa null.</param>
/// <param name="CreatedAt">Adimin zaman damgasi.</param>
public sealed record DeviceServiceEventView(
    long Id,
    string Status,
    string StatusLabel,
    string? Note,
    string? StaffName,
    System.DateTimeOffset CreatedAt);

/// <summary>
/// Cihaz servis kaydi istemci/API goruntusu. Para tutarlari TL.
/// </summary>
/// <param name="Id">Kayit kimligi.</param>
/// <param name="ServiceNo">Servis takip numarası.</param>
/// <param name="TrackingToken">Musteri takip anahtari; henuz yoksa null.</param>
/// <param name="CustomerName">Musteri adi; bos olabilir.</param>
/// <param name="CustomerPhone">Musteri telefonu; bos olabilir.</param>
/// <param name="DeviceType">Cihaz turu (telefon, tablet vb.); bos olabilir.</param>
/// <param name="DeviceName">Cihaz adi; bos olabilir.</param>
/// <param name="SerialNumber">Seri numarası; bos olabilir.</param>
/// <param name="Problem">Ariza / problem özeti.</param>
/// <param name="Status">Canonical durum (<see cref="DeviceServiceStatus"/>).</param>
/// <param name="StatusLabel">UI icin Turkce durum etiketi.</param>
/// <param name="EstimatedCost">TL tahmini ucret; henuz girilmemisse null.</param>
/// <param name="FinalCost">TL son ucret; henuz girilmemisse null.</param>
/// <param name="IsPaid">Odeme alindi mi.</param>
/// <param name="ReceivedAt">Cihazin teslim alindigi zaman.</param>
/// <param name="ReadyAt">Hazir olma zamani; yoksa null.</param>
/// <param name="DeliveredAt">Teslim zamani; yoksa null.</param>
/// <param name="Notes">Ek notlar; bos olabilir.</param>
/// <param name="StaffName">Ekleyen personel gorunen adi; bilinmiyorsa null.</param>
/// <param name="CreatedAt">Kaydin zaman damgasi.</param>
/// <param name="PendingCloud">Henuz buluta dogrulanmamis kayit mı.</param>
/// <param name="Events">Opsiyonel servis durum gecmisi.</param>
public sealed record DeviceServiceView(
    long Id,
    string ServiceNo,
    string? TrackingToken,
    string? CustomerName,
    string? CustomerPhone,
    string? DeviceType,
    string? DeviceName,
    string? SerialNumber,
    string Problem,
    string Status,
    string StatusLabel,
    decimal? EstimatedCost,
    decimal? FinalCost,
    bool IsPaid,
    System.DateTimeOffset ReceivedAt,
    System.DateTimeOffset? ReadyAt,
    System.DateTimeOffset? DeliveredAt,
    string? Notes,
    string? StaffName,
    System.DateTimeOffset CreatedAt,
    bool PendingCloud,
    System.Collections.Generic.IReadOnlyList<DeviceServiceEventView>? Events = null);
