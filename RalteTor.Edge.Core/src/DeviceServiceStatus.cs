namespace RalteTor.Edge.Core;

/// <summary>
/// Cihaz tamir servisi takip durumlari.
/// </summary>
public static class DeviceServiceStatus
{
    /// <summary>Cihaz teslim alindi; henuz incelenmedi.</summary>
    public const string Received = "received";

    /// <summary>Cihaz serviste calisiliyor.</summary>
    public const string InService = "in_service";

    /// <summary>Cihaz dis serviste.</summary>
    public const string External = "external";

    /// <summary>Servis tamamlandi; musteriye teslime hazir.</summary>
    public const string Ready = "ready";

    /// <summary>Musteriye teslim edildi.</summary>
    public const string Delivered = "delivered";

    /// <summary>Servis iptal edildi.</summary>
    public const string Cancelled = "cancelled";

    /// <summary>Gecerli durum listesi.</summary>
    public static readonly string[] All =
    {
        Received,
        InService,
        External,
        Ready,
        Delivered,
        Cancelled
    };

    /// <summary>Durum gecerli mi kontrolu.</summary>
    public static bool IsKnown(string? status)
    {
        // Matching is exact and case-sensitive, so "Ready" is not known; null is rejected here
        // because IndexOf would find no null entry anyway.
        return status is not null && System.Array.IndexOf(All, status) >= 0;
    }

    /// <summary>Durum aktif servis mi (teslim edilmemis ve iptal edilmemis).</summary>
    public static bool IsOpen(string status)
    {
        // Any string other than the two closed statuses counts as open, including unknown ones.
        return status != Delivered && status != Cancelled;
    }

    /// <summary>Turkce gosterim etiketi.</summary>
    public static string Label(string status)
    {
        // Unknown values fall back to the raw status text, so the label is never empty for a
        // non-empty status.
        return status switch
        {
            Received => "Teslim Alındı",
            InService => "Serviste",
            External => "Dış Serviste",
            Ready => "Teslime Hazır",
            Delivered => "Teslim Edildi",
            Cancelled => "İptal",
            _ => status
        };
    }
}
