namespace RalteTor.Edge.Core;

using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

/// <summary>
/// Bir yerel yoneticinin erisim kapsaminin masa ve oturum tarafindaki kolu.
///
/// Istek yolundaki masa, oturum ya da siparisin masasini bulur ve o masanin bolumunun
/// yoneticinin kapsaminda olup olmadigini soyler.
/// </summary>
public sealed class TableSectionGuard(EdgeDbContext db, RemoteSessionStore remoteSessions)
{
    /// <summary>Reddedilen istekte istemciye donen kod.</summary>
    public const string Code = "SECTION_SCOPE";

    /// <summary>Reddedilen istegin mesaji.</summary>
    public const string DeniedMessage = "Bu masa yetkili olduğunuz bölümde değil.";

    /// <summary>
    /// Yol masa kimligi tasimiyorsa true doner; aksi halde masanin bolumu kapsamda olmali.
    /// </summary>
    public async Task<bool> CoversPathAsync(ReportScope scope, PathString path, CancellationToken ct)
    {
        // An unrestricted scope skips the path lookup entirely, so no database read happens for
        // full-scope staff.
        if (!scope.IsRestricted) return true;

        var tableId = await TableIdFromPathAsync(path, ct);
        // A path that yields no table id passes; only a resolved table can be denied.
        return tableId is not { } id || await CoversTableAsync(scope, id, ct);
    }

    /// <summary>Verilen masanin kategorisi kapsamda mi.</summary>
    public async Task<bool> CoversTableAsync(ReportScope scope, long tableId, CancellationToken ct)
    {
        // Ids of zero or below are treated as unknown and allowed rather than looked up.
        if (!scope.IsRestricted || tableId <= 0) return true;

        var categoryId = await db.Tables.AsNoTracking()
            .Where(table => table.Id == tableId)
            .Select(table => table.CategoryId)
            .FirstOrDefaultAsync(ct);
        // A missing table and a table with no category both reach Allows as a null category, so
        // the outcome rests on how Allows treats null.
        return scope.Allows(categoryId);
    }

    /// <summary>Oturumun masasinin kategorisi kapsamda mi; yoksa tanimsiz oturum kapsam sayilir.</summary>
    public async Task<bool> CoversSessionAsync(ReportScope scope, long sessionId, CancellationToken ct)
    {
        if (!scope.IsRestricted) return true;

        var tableId = await db.Sessions.AsNoTracking()
            .Where(session => session.Id == sessionId)
            .Select(session => (long?)session.TableId)
            .FirstOrDefaultAsync(ct);
        // A session id that matches no row resolves to no table and is let through.
        return tableId is not { } id || await CoversTableAsync(scope, id, ct);
    }

    /// <summary>
    /// Kisitli kapsamdaki masalarin kimlikleri; tam kapsam icin null doner.
    /// </summary>
    public async Task<HashSet<long>?> CoveredTableIdsAsync(ReportScope scope, CancellationToken ct)
    {
        // A null category list means full scope, and callers read the null result as "no
        // filtering".
        if (scope.CategoryIds is not { } categoryIds) return null;

        var ids = await db.Tables.AsNoTracking()
            .Where(table => table.CategoryId != null && categoryIds.Contains(table.CategoryId.Value))
            .Select(table => table.Id)
            .ToListAsync(ct);
        // With an empty category list this yields an empty set, so every table is excluded.
        return ids.ToHashSet();
    }

    private async Task<long?> TableIdFromPathAsync(PathString path, CancellationToken ct)
    {
        // Empty entries are dropped, so doubled or trailing slashes do not shift the segment
        // positions checked below.
        var segments = path.Value?.Split('/', StringSplitOptions.RemoveEmptyEntries) ?? [];
        if (segments.Length < 4
            || !string.Equals(segments[0], "api", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(segments[1], "local", StringComparison.OrdinalIgnoreCase))
            return null;

        var resource = segments[2].ToLowerInvariant();
        // The remote branch runs before the numeric parse because its fourth segment is the
        // literal "remote", not an id.
        if (resource == "sessions"
            && string.Equals(segments[3], "remote", StringComparison.OrdinalIgnoreCase))
            // Uzak oturumlar yerel oturum tablosunda yoktur; masalari uzak oturum deposundan okunur.
            return segments.Length >= 5 && long.TryParse(segments[4], out var remoteSessionId)
                ? remoteSessions.TableOf(remoteSessionId)
                : null;

        // A non-numeric id segment means the path names no single table.
        if (!long.TryParse(segments[3], out var id)) return null;

        return resource switch
        {
            "sessions" => await db.Sessions.AsNoTracking()
                .Where(session => session.Id == id)
                .Select(session => (long?)session.TableId)
                .FirstOrDefaultAsync(ct),
            "orders" => await db.Orders.AsNoTracking()
                .Where(order => order.Id == id)
                .Select(order => order.TableId)
                .FirstOrDefaultAsync(ct),
            "tables" when segments.Length >= 5 && TableOperationSuffixes.Contains(segments[4]) => id,
            _ => null
        };
    }

    private static readonly HashSet<string> TableOperationSuffixes = new(StringComparer.OrdinalIgnoreCase)
    {
        "status",
        "release-reservation",
        "history"
    };
}
