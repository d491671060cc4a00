using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using RalteTor.Edge.Sync;

namespace RalteTor.Edge.Core;

/// <summary>
/// Bir masadaki seansın gönderim sonucu.
/// <see cref="WithoutApp"/>: bulut isteği kabul etti (ya da "müşteri yok"
/// doğrulama yanıtı döndü) ama hiçbir alıcıya ulaşılmadı; bu durum gerçek
/// bir hatadan ayrı sayılır.
/// </summary>
public sealed record CustomerMessageBroadcastTable(
    long SessionId,
    string TableName,
    bool Sent,
    int RecipientsCount,
    string? Error,
    bool WithoutApp);

/// <summary>
/// Toplu gönderimin özeti: gönderilen, alıcısız kalan ve başarısız masa
/// sayıları, toplam alıcı ve push ile erişilebilen cihaz sayısı.
/// </summary>
public sealed record CustomerMessageBroadcastResult(
    int TablesSent,
    int TablesWithoutApp,
    int TablesFailed,
    int RecipientsCount,
    int PushReachableCount,
    bool StaleGeneration,
    bool Offline,
    IReadOnlyList<CustomerMessageBroadcastTable> Tables
);

/// <summary>
/// "Aktif müşterilere mesaj" özelliği için: açık ya da devam eden her yerel
/// seans için bulut istemcisi üzerinden sırayla mesaj gönderir. Masa adı
/// bulunamazsa "Masa #id" kullanılır.
/// </summary>
public sealed class CustomerMessageBroadcastService
{
    private readonly EdgeDbContext _db;
    private readonly ICloudClient _cloud;

    public CustomerMessageBroadcastService(EdgeDbContext db, ICloudClient cloud)
    {
        _db = db;
        _cloud = cloud;
    }

    /// <summary>
    /// Tüm açık yerel seanslara sırayla gönderim yapar; nesil bayatlamışsa
    /// ya da bulut çevrimdışıysa kalan masalar denenmez.
    /// </summary>
    public async Task<CustomerMessageBroadcastResult> BroadcastAsync(
        string template, string title, string body, string idempotencyKey, CancellationToken ct = default)
    {
        // Yalnızca LocalUuid'si olan açık / devam eden seansları al.
        var active = await _db.Sessions
                .Where(s => (s.Status == SessionState.Open || s.Status == SessionState.Ongoing)
                            && s.LocalUuid != null && s.LocalUuid != "")
                .OrderBy(s => s.Id)
                .Select(s => new { s.Id, s.TableId, s.LocalUuid })
                .ToListAsync(ct);

        // Masa adlarını tek sorguda çek.
        var tableIds = active.Select(s => s.TableId).Distinct().ToList();
        // When there are no active sessions, tableIds is empty, this yields an empty dictionary,
        // the loop never runs and every count in the result is zero.
        var tableNames = await _db.Tables
            .Where(t => tableIds.Contains(t.Id))
            .ToDictionaryAsync(t => t.Id, t => t.Name, ct);

        var rows = new List<CustomerMessageBroadcastTable>();
        var staleGeneration = false;
        var offline = false;
        var pushReachableTotal = 0;
        foreach (var s in active)
        {
            // A session whose table has no row here still gets a row in the result, labelled with
            // the fallback name.
            var tableName = tableNames.GetValueOrDefault(s.TableId) ?? $"Masa #{s.TableId}";
            // The idempotency key is made per session, e.g. "k1:abc" for key "k1" and uuid "abc",
            // so repeating a broadcast with the same key does not send twice to a table.
            var result = await _cloud.SendCustomerMessageAsync(
                new CustomerMessageRequestDto(
                    s.LocalUuid!,
                    template,
                    title,
                    body,
                    $"{idempotencyKey}:{s.LocalUuid}"),
                ct);

            // Nesil bayatlamışsa ya da bulut çevrimdışıysa gönderim burada durur.
            if (result.StaleGeneration || string.Equals(result.Error, "offline", StringComparison.Ordinal))
            {
                // When the reply is both stale and offline, only staleGeneration is set.
                if (result.StaleGeneration)
                {
                    staleGeneration = true;
                }
                else
                {
                    offline = true;
                }

                // The stopping table counts as failed, since it is neither Sent nor WithoutApp.
                // Later sessions get no row, so the totals cover only the tables actually tried.
                rows.Add(new CustomerMessageBroadcastTable(s.Id, tableName, false, 0, result.Error, false));
                break;
            }

            // Gerçek başarı = en az bir alıcıya ulaşıldı.
            var sentOnMasa = result.Ok && result.RecipientsCount > 0;

            // Kabul edildi ya da "müşteri yok" yanıtı geldi ama alıcı yok.
            var withoutApp = !sentOnMasa && (result.Ok || IsNoRecipient(result));
            // Push reach is summed only for tables that reached at least one recipient.
            pushReachableTotal += sentOnMasa ? result.PushReachableCount : 0;

            // An accepted reply with zero recipients carries a null error. A "no customer"
            // validation reply keeps its error text but counts as WithoutApp, not as failed.
            rows.Add(new CustomerMessageBroadcastTable(s.Id, tableName, sentOnMasa,
                sentOnMasa ? result.RecipientsCount : 0, result.Ok ? null : result.Error, withoutApp));
        }

        // A table is failed exactly when it is neither sent nor without app, so the three table
        // counts add up to rows.Count.
        return new CustomerMessageBroadcastResult(
            rows.Count(t => t.Sent),
            rows.Count(t => t.WithoutApp),
            rows.Count(t => !t.Sent && !t.WithoutApp),
            rows.Sum(t => t.RecipientsCount),
            pushReachableTotal,
            staleGeneration,
            offline,
            rows);
    }

    // "müşteri yok" içeren doğrulama yanıtı hata değil, alıcısız gönderim sayılır.
    private static bool IsNoRecipient(CustomerMessageResult result)
    {
        // The error code must match exactly, while the message match ignores case. A null message
        // counts as not matching.
        return string.Equals(result.Error, "validation", StringComparison.Ordinal)
               && (result.Message?.Contains("müşteri yok", StringComparison.OrdinalIgnoreCase) ?? false);
    }
}
