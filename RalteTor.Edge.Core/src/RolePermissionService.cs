using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// Bir rol satırının UI görünümü: yetki anahtarları, henüz gönderilmemiş bir düzenleme
/// (<see cref="RoleView.PendingSync"/>) ve rolü atanmış personel. <see cref="RoleView.IsAdmin"/>
/// sabittir ve her zaman tüm yetkilere sahiptir.
/// </summary>
public sealed record RoleView(
    string Slug,
    string Label,
    bool IsAdmin,
    bool Configured,
    bool PendingSync,
    IReadOnlyList<string> Permissions,
    IReadOnlyList<string> Members,
    IReadOnlyList<long>? ReportCategoryIds = null);

public sealed record RoleReportCategory(long Id, string Name);

/// <summary>
/// Kasayla eşleşmiş rol yetkilerini okuyup düzenler (/roles sayfası).
///
/// Rol yetkileri kasada snapshot satırları olarak tutulur (snapshot_override_credentials). Bu
/// servis rollerin yetkilerini ve atanmış personeli okur, kuyruğa girmiş ama henüz gönderilmemiş
/// rol güncellemelerini gösterir ve yönetici/admin rolüne dokunmadan kalan rollerin
/// düzenlemelerini outbox kuyruğuna geçirir.
/// </summary>
public sealed class RolePermissionService
{
    public const string AdminSlug = "admin";

    /// <summary>Geçerli yetki anahtarları — bulut katalogu ile aynı (PermissionCatalog, Items).</summary>
    private static readonly IReadOnlySet<string> KnownKeys = PermissionCatalog.Items
        .Select(i => i.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);

    private readonly EdgeDbContext _db;

    public RolePermissionService(EdgeDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Rol satırları: admin önce, sonra Türkçe sıraya göre diğerleri — her satırda yapılandırma
    /// bayrağı, gönderilmemiş düzenleme bayrağı ve atanmış personel. Satırlarda bir rol adı
    /// varsa etiket ondan çözülür; yoksa slug'dan türetilen bir etikete düşülür
    /// (<see cref="LabelFor"/>).
    /// </summary>
    public async Task<IReadOnlyList<RoleView>> ListAsync(CancellationToken ct = default)
    {
        // Bekleyen roller önden tek bir set'e alınır — her rol satırı için outbox yeniden okunmaz.
        var creds = await _db.OverrideCredentials
            .OrderBy(c => c.Id)
            .ToListAsync(ct);
        var pending = await PendingSlugsAsync(ct);

        return creds
            .GroupBy(c => NormalizeSlug(c.RoleSlug, c.Role), StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                var slug = g.Key;
                var isAdmin = string.Equals(slug, AdminSlug, StringComparison.OrdinalIgnoreCase);
                // Only the first row (lowest Id) of a group is read for permissions and scope;
                // other rows of the same role are assumed to match.
                var list = ParsePermissions(g.First().PermissionsJson) ?? [];

                // An empty or unreadable list counts as not configured and falls back to the
                // role's defaults.
                var defined = list.Count > 0;
                // Admin always shows every catalog key, whatever is stored.
                var permissions = isAdmin
                    ? KnownKeys.ToList()
                    : defined
                        ? list.Where(KnownKeys.Contains).ToList()
                        : [.. PermissionCatalog.Items
                            .Where(i => RoleDefaults.GrantsByDefault(slug, i.Id))
                            .Select(i => i.Id)];

                return new RoleView(
                    slug,
                    LabelFor(
                        slug,
                        g.Select(c => c.RoleName).FirstOrDefault(name =>
                            !string.IsNullOrWhiteSpace(name))),
                    isAdmin,
                    defined,
                    pending.Contains(slug),
                    permissions,
                    [.. g.Select(c => c.Name).OrderBy(n => n, StringComparer.CurrentCulture)],
                    isAdmin ? null : ReportScope.FromStored(g.First().ReportCategoryScopeJson, out _)
                        .CategoryIds);
            })
            .OrderByDescending(r => r.IsAdmin)
            .ThenBy(r => r.Label, StringComparer.CurrentCulture)
            .ToList();
    }

    /// <summary>Raporlama bölüm seçimi için durum/kasa filtresi uygulanmamış alan listesi.</summary>
    public async Task<IReadOnlyList<RoleReportCategory>> ReportCategoriesAsync(
        CancellationToken ct = default)
    {
        var rows = await _db.TableCategories.AsNoTracking().ToListAsync(ct);

        return rows
            .OrderBy(c => c.SortOrder)
            .ThenBy(c => c.Name, StringComparer.CurrentCulture)
            .Select(c => new RoleReportCategory(c.Id, c.Name))
            .ToList();
    }

    /// <summary>
    /// Bir rolün yetki listesini baştan yazar. Yalnız yönetici düzenler; admin satırı
    /// dokunulamaz (her zaman tüm yetkiler). Değişiklik rol başına TEK
    /// <c>role.permissions.updated</c> outbox kaydına düşer (PayloadJson içinde
    /// <c>roleSlug</c>, <c>permissions</c>, <c>reportCategoryIds</c> ve <c>updatedAt</c>).
    /// </summary>
    /// <remarks>
    /// Listenin tamamı boşaltılamaz: boş yetki listesi bir rolün "yapılandırılmamış" sayılıp
    /// varsayılan yetkilere düşmesi demektir.
    /// </remarks>
    public async Task<RoleView> UpdateAsync(
        bool actorIsAdmin,
        string roleSlug,
        IReadOnlyList<string> permissions,
        IReadOnlyList<long>? reportCategoryIds = null,
        CancellationToken ct = default)
    {
        if (!actorIsAdmin)
            throw new InvalidOperationException("Rol yetkilerini yalnız yönetici düzenleyebilir.");

        var slug = (roleSlug ?? string.Empty).Trim();
        if (slug.Length == 0)
            throw new InvalidOperationException("Rol seçilmedi.");

        if (string.Equals(slug, AdminSlug, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "Yönetici rolü düzenlenemez — tüm yetkilere sahiptir.");

        // Rows are matched the same way ListAsync groups them: case-insensitively, with an empty
        // RoleSlug replaced by Role through NormalizeSlug.
        var rows = (await _db.OverrideCredentials
            .OrderBy(c => c.Id)
            .ToListAsync(ct))
            .Where(c => string.Equals(
                NormalizeSlug(c.RoleSlug, c.Role), slug, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (rows.Count == 0)
            throw new InvalidOperationException("Rol bu kasada bulunamadı.");

        var clean = (permissions ?? [])
            .Select(p => (p ?? string.Empty).Trim())
            .Where(p => p.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var unknown = clean.Where(p => !KnownKeys.Contains(p)).ToList();
        if (unknown.Count > 0)
            throw new InvalidOperationException(
                "Tanınmayan yetki anahtarı: " + string.Join(", ", unknown));

        // The emptiness check runs after the unknown-key check, so a list holding only blanks
        // reaches this error and a list with a bad key reports that key first.
        if (clean.Count == 0)
            throw new InvalidOperationException(
                "Bir rolün tüm yetkilerini kaldıramazsınız: boş liste 'yapılandırılmamış' " +
                "sayılır ve varsayılan yetkilere döner. En az bir yetki bırakın ya da " +
                "rolü bulut panelinden kaldırın.");

        // Katalogdaki sıra — gönderimler ve karşılaştırmalar kararlı kalsın.
        var ordered = PermissionCatalog.Items
            .Select(i => i.Id)
            .Where(k => clean.Contains(k, StringComparer.OrdinalIgnoreCase))
            .ToList();

        // Rows of one role share one scope; the first row is taken as the current value and every
        // row is overwritten with the same JSON below.
        var currentScopeJson = rows[0].ReportCategoryScopeJson;
        IReadOnlyList<long>? scope;
        if (reportCategoryIds is not null)
        {
            var storedCategoryIds = ReportScope
                .FromStored(currentScopeJson, out _)
                .CategoryIds ?? [];
            var knownCategoryIds = (await _db.TableCategories
                .AsNoTracking()
                .Select(c => c.Id)
                .ToListAsync(ct))
                .ToHashSet();
            // An id is accepted if it is a current category or is already in the role's stored
            // scope, so a role keeps a deleted category it already had without blocking the save.
            var unknownIds = reportCategoryIds
                .Where(id => !knownCategoryIds.Contains(id) && !storedCategoryIds.Contains(id))
                .Distinct()
                .ToList();
            if (unknownIds.Count > 0)
                throw new InvalidOperationException(
                    "Tanınmayan bölüm: " + string.Join(", ", unknownIds));

            currentScopeJson = ReportScope.Serialize(reportCategoryIds);
        }

        // The scope is read back from JSON even when it was just built, so the outbox carries what
        // a later ListAsync will read. A null scope means no report-section limit; an empty list
        // means the stored JSON could not be read, which is rejected.
        scope = ReportScope.FromStored(currentScopeJson, out _).CategoryIds;
        if (scope is { Count: 0 })
            throw new InvalidOperationException(
                "Rolün kayıtlı rapor bölüm kısıtı okunamadı; bölümleri yeniden seçip kaydedin.");

        var updatedAt = DateTimeOffset.UtcNow;

        foreach (var r in rows)
        {
            r.PermissionsJson = JsonSerializer.Serialize(ordered);
            // CanDiscount is derived from the new list so the flag and PermissionsJson never
            // disagree on these rows.
            r.CanDiscount = ordered.Contains("session.discount", StringComparer.OrdinalIgnoreCase);
            r.ReportCategoryScopeJson = currentScopeJson;
        }

        // The outbox entry and the row changes are saved by the single SaveChangesAsync below, so
        // either both are stored or neither is.
        OutboxWriter.Enqueue(_db, "role:" + slug, "role.permissions.updated", new
        {
            version = 1,
            roleSlug = slug,
            permissions = ordered,
            reportCategoryIds = scope,
            updatedAt,
        });

        await _db.SaveChangesAsync(ct);

        // The result is rebuilt through ListAsync so PendingSync and the label come out the same
        // way as on the list page.
        var views = await ListAsync(ct);
        return views.First(r => string.Equals(r.Slug, slug, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Henüz gönderilmemiş rol düzenlemesi olan rol slug'ları (outbox'taki bekleyenler).</summary>
    public async Task<IReadOnlySet<string>> PendingSlugsAsync(CancellationToken ct = default)
    {
        // A row that is synced or skipped no longer counts as pending; any other
        // role.permissions.updated row marks its role as pending.
        var rows = await _db.Outbox.Where(o =>
                o.EventType == "role.permissions.updated" &&
                o.SyncedAt == null &&
                o.SkippedAt == null)
            .Select(o => o.PayloadJson)
            .ToListAsync(ct);

        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var json in rows)
        {
            // Payloads that are not JSON or lack a string roleSlug are ignored rather than failing
            // the whole list.
            var slug = ReadSlug(json);
            if (slug is not null) set.Add(slug);
        }

        return set;
    }

    private static string? ReadSlug(string payloadJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(payloadJson);
            return doc.RootElement.TryGetProperty("roleSlug", out var s) &&
                   s.ValueKind == JsonValueKind.String
                ? s.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static IReadOnlyList<string>? ParsePermissions(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            // A JSON null gives null here; a JSON value that is not a string array throws
            // JsonException and is treated as missing.
            return JsonSerializer.Deserialize<List<string>>(json!);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// An empty or whitespace RoleSlug falls back to the Role column.
    /// </summary>
    private static string NormalizeSlug(string? roleSlug, string legacyRole)
        => string.IsNullOrWhiteSpace(roleSlug) ? legacyRole : roleSlug!;

    // Rol adı verilmişse etiket ondan çözülür; yoksa admin ve manager için sabit Türkçe
    // etiketlere, diğer slug'lar için ilk harfi büyütülmüş slug'a düşülür.
    internal static string LabelFor(string slug, string? roleName = null)
        => RalteTor.Edge.Shared.RoleDisplayName.Resolve(roleName,
            slug switch
            {
                AdminSlug => "Yönetici",
                "manager" => "Müdür",
                _ => slug.Length == 0 ? slug : char.ToUpperInvariant(slug[0]) + slug[1..],
            });
}
