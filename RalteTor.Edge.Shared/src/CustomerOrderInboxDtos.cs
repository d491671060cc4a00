using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Müşteri istek kutusu listeleme cevabı: bekleyen sayısı, aktif istekler,
/// son otomatik açılışlar, teslim edilenler ve garson çağrı etiketi.
/// </summary>
public sealed record CustomerInboxListResponse(
    int PendingCount,
    IReadOnlyList<CustomerInboxItemDto> Items,
    IReadOnlyList<CustomerInboxAutoOpenNoticeDto> RecentAutoOpens,
    IReadOnlyList<CustomerInboxItemDto> Delivered,
    IReadOnlyList<CustomerInboxAutoOpenNoticeDto>? RecentCustomerJoins = null,
    string? WaiterCallLabel = null)
{
    /// <summary>
    /// Parses the raw cloud string on every access; the result is not cached.
    /// </summary>
    public WaiterCallLabel CallLabel => WaiterCallLabels.FromCloud(WaiterCallLabel);
}

/// <summary>
/// İstek red body'si; gerekçe opsiyoneldir.
/// </summary>
public sealed record CustomerInboxRejectRequest(string? Reason);

/// <summary>
/// İstek onay body'si. Bütün alanlar opsiyonel; oyuncu sayısı varsayılan olarak 1'dir.
/// </summary>
public sealed record CustomerInboxOpenRequest(
    long? TariffId = null,
    int? PlannedMinutes = null,
    int PlayerCount = 1);

/// <summary>
/// Turnuva katılım isteği onay body'si; seçilen ödeme yöntemini taşır.
/// </summary>
public sealed record CustomerInboxTournamentApproveRequest(string PaymentMethod);

/// <summary>
/// Müşteri istek kartlarının popup'a düşüp düşmeyeceğini belirleyen saf politika.
/// </summary>
public static class CustomerRequestPopupPolicy
{
    /// <summary>
    /// Bekleyen ve popup'a düşmesi gereken istek mi.
    /// waiter/table_open/tournament_join her zaman; order yalnızca received aşamasında.
    /// </summary>
    public static bool IsEligible(CustomerInboxItemDto? item) =>
        item is not null
        && string.Equals(item.Status, "pending", System.StringComparison.Ordinal)
        && (string.Equals(item.Kind, "waiter", System.StringComparison.Ordinal)
            || string.Equals(item.Kind, "table_open", System.StringComparison.Ordinal)
            || string.Equals(item.Kind, "tournament_join", System.StringComparison.Ordinal)
            || (string.Equals(item.Kind, "order", System.StringComparison.Ordinal)
                && string.Equals(item.Stage, "received", System.StringComparison.Ordinal)));

    /// <summary>
    /// Uygun istekleri oluşturulma zamanı ve Id sırasıyla dolaşır; gösterildi kümesine
    /// yeni eklenenleri döndürür, böylece daha önce gösterilenler tekrar açılmaz.
    /// </summary>
    public static IReadOnlyList<CustomerInboxItemDto> SelectNewPopupItems(
        IEnumerable<CustomerInboxItemDto> items,
        ISet<long> shownIds)
    {
        // Both arguments are required. An empty item list is allowed and yields an empty result.
        System.ArgumentNullException.ThrowIfNull(items);
        System.ArgumentNullException.ThrowIfNull(shownIds);
        var selected = new List<CustomerInboxItemDto>();
        // Sorting by CreatedAt and then Id gives a stable popup order even when two requests share
        // the same timestamp.
        foreach (var item in items
                     .Where(IsEligible)
                     .OrderBy(static x => x.CreatedAt)
                     .ThenBy(static x => x.Id))
        {
            // Add returns false for an Id already in the set, so each request pops up at most once
            // for as long as the caller keeps the same set. The set is mutated here, which is how
            // the caller records what was shown.
            if (shownIds.Add(item.Id))
            {
                selected.Add(item);
            }
        }

        return selected;
    }

    /// <summary>Listede hâlâ popup'a uygun olan isteklerin Id'leri.</summary>
    public static HashSet<long> ActivePopupIds(IEnumerable<CustomerInboxItemDto> items)
    {
        System.ArgumentNullException.ThrowIfNull(items);
        // Ids of items that are no longer eligible are missing from this set. The caller can
        // intersect its shown set with it to forget requests that have left the pending state.
        return items.Where(IsEligible).Select(static x => x.Id).ToHashSet();
    }

    /// <summary>
    /// Onay/red cevabı isteğin artık sonuçlandığını mı gösteriyor:
    /// 404/409 ya da bilinen mesajlardan birini içeren 400.
    /// </summary>
    public static bool IsAlreadyResolvedHttpError(int statusCode, string? errorMessage)
    {
        // 404 and 409 are treated as already resolved whatever the message, so the caller can drop
        // the card instead of showing an error.
        if (statusCode is 404 or 409)
        {
            return true;
        }

        // A 400 counts only when its message contains one of these phrases, compared
        // case-insensitively; a null, empty or whitespace message with 400 is never treated as
        // resolved. The phrases are matched as substrings, so changing the server's wording breaks
        // this check.
        return statusCode == 400 &&
               !string.IsNullOrWhiteSpace(errorMessage) &&
               (errorMessage.Contains("zaten kapatılmış", System.StringComparison.OrdinalIgnoreCase) ||
                errorMessage.Contains("zaten sonuçlandırılmış", System.StringComparison.OrdinalIgnoreCase) ||
                errorMessage.Contains("zaten tamamlanmış", System.StringComparison.OrdinalIgnoreCase) ||
                errorMessage.Contains("artık açık değil", System.StringComparison.OrdinalIgnoreCase) ||
                errorMessage.Contains("Oturum kasada bulunamadı", System.StringComparison.OrdinalIgnoreCase) ||
                errorMessage.Contains("isteğinin süresi doldu", System.StringComparison.OrdinalIgnoreCase) ||
                errorMessage.Contains("İstek süresi doldu", System.StringComparison.OrdinalIgnoreCase) ||
                errorMessage.Contains("Turnuva kaydı kapandı", System.StringComparison.OrdinalIgnoreCase) ||
                errorMessage.Contains("Turnuva bulunamadı", System.StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>
/// Müşteri kayıt listesindeki bir öğe. CreatedAt boş olabilir.
/// </summary>
public sealed record CustomerSignupItem(
    long CustomerId,
    string Name,
    string PhoneMasked,
    bool Snoozed,
    System.DateTimeOffset? CreatedAt);

/// <summary>
/// Müşteri kayıtları bulut sorgusunun sonucu.
/// </summary>
public sealed record CustomerSignupCloudResult(
    bool Ok,
    int UnreadCount,
    int PendingCount,
    IReadOnlyList<CustomerSignupItem> Items,
    string? Error = null);
