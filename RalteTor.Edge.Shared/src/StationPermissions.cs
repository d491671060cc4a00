using System.Text.Json;

namespace RalteTor.Edge.Shared;

/// <summary>
/// The signed-in staff member's effective permissions, decoded from the login response.
///
/// Administrators hold everything. Everyone else is checked against the permission set:
///
///   - <b>Stores that have not run the permission-roles migration</b> send no <c>roleSlug</c>/
///     <c>permissions</c> at all. <see cref="IsAdmin"/>, <see cref="Mirrored"/> and an empty permission
///     set are kept apart, so <see cref="Can"/> denies everything that is not mirrored.
///
///   - <b>A mirrored but empty permission set</b> falls back to the defaults of the role slug
///     ("waiter", "kitchen", ...).
/// </summary>
public sealed class StationPermissions
{
    /// <summary>
    /// Compared case-insensitively, so "Orders.Void" and "orders.void" grant the same thing;
    /// duplicates collapse.
    /// </summary>
    private readonly HashSet<string> _permissions;
    /// <summary>
    /// Kept only for the slug-default fallback in Can when a mirrored list arrives empty.
    /// </summary>
    private readonly string? _roleSlug;

    /// <summary>Administrators hold every permission regardless of the list.</summary>
    public bool IsAdmin { get; }

    /// <summary>True when the server computed the set with the migration applied.</summary>
    public bool Mirrored { get; }

    /// <summary>
    /// The report categories visible in reports and on attention badges. Administrators see all of them.
    /// </summary>
    public ReportScope ReportScope { get; }

    private StationPermissions(bool isAdmin, bool mirrored, IEnumerable<string> permissions,
        string? roleSlug, ReportScope? reportScope = null)
    {
        IsAdmin = isAdmin;
        Mirrored = mirrored;
        _permissions = new HashSet<string>(permissions, StringComparer.OrdinalIgnoreCase);
        _roleSlug = roleSlug;
        // An administrator's scope is forced unrestricted even if the response carried category
        // ids; a null scope also means unrestricted.
        ReportScope = isAdmin ? ReportScope.Unrestricted : reportScope ?? ReportScope.Unrestricted;
    }

    /// <summary>
    /// Synthesized for sessions without permission data and pairings saved before roles existed.
    /// Only the "admin" role is granted anything.
    /// </summary>
    public static StationPermissions Legacy(string? role = null) =>
        new(isAdmin: string.Equals(role, "admin", StringComparison.OrdinalIgnoreCase),
            mirrored: false, permissions: [], roleSlug: role);

    public static StationPermissions FromLogin(JsonElement body)
    {
        // A roleSlug present as JSON null yields null here; a non-string value would make
        // GetString throw.
        var role = body.TryGetProperty("roleSlug", out var rs) ? rs.GetString() : null;
        // Only a literal JSON true counts; "true" as a string or 1 leaves isAdmin false.
        bool isAdmin = body.TryGetProperty("isAdmin", out var ia) && ia.ValueKind == JsonValueKind.True;
        // The slug check covers responses without the isAdmin flag.
        if (!isAdmin && string.Equals(role, "admin", StringComparison.OrdinalIgnoreCase))
            isAdmin = true;

        // Missing or non-boolean means not mirrored, which makes Can deny everything to
        // non-administrators.
        bool mirrored = body.TryGetProperty("permissionsMirrored", out var pm)
            && pm.ValueKind == JsonValueKind.True;

        // Null and empty entries are dropped, so ["", null] becomes an empty set and triggers the
        // slug fallback when mirrored.
        IEnumerable<string> perms = body.TryGetProperty("permissions", out var p) && p.ValueKind == JsonValueKind.Array
            ? p.EnumerateArray().Select(e => e.GetString() ?? "").Where(s => s.Length > 0)
            : [];

        // The categories reports/badges are filtered to. Absent → unrestricted.
        var reportScope = body.TryGetProperty("reportCategoryIds", out var rc)
                          && rc.ValueKind == JsonValueKind.Array
            ? ReportScope.FromStored(rc.GetRawText(), out _)
            : ReportScope.Unrestricted;

        // The permission sequence is lazy and is enumerated here into the HashSet, while the
        // JsonElement is still valid.
        return new StationPermissions(isAdmin, mirrored, perms, role, reportScope);
    }

    /// <summary>
    /// Whether the signed-in member may do <paramref name="permission"/>.
    /// This only shapes the UI so a member never sees controls they cannot use.
    /// </summary>
    public bool Can(string permission)
    {
        // Administrators bypass both the mirrored check and the list, so "*" is never needed for
        // them.
        if (IsAdmin)
            return true;

        if (Mirrored)
        {
            // An empty mirrored list means "no baseline", not a deliberately stripped role;
            // fall back to the slug defaults so a till isn't left permissionless.
            if (_permissions.Count > 0)
                return _permissions.Contains("*") || _permissions.Contains(permission);
            // Example: mirrored with [] and roleSlug "kitchen" answers from that role's defaults
            // rather than denying.
            return RoleDefaults.GrantsByDefault(_roleSlug, permission);
        }

        // Not mirrored: nothing beyond administrators is granted.
        return false;
    }

    /// <summary>The kitchen/bar display: either production board qualifies the station as a display.</summary>
    public bool CanAccessKitchen() => Can("kitchen.view") || Can("bar.view");

    /// <summary>Whether any of the permissions that open the recently closed list is held.</summary>
    public bool CanSeeRecentClosed() => RecentClosedPermission.AnyOf.Any(Can);

    /// <summary>
    /// Venue-wide reporting needs both the permission and an unrestricted report scope.
    /// </summary>
    public bool CanSeeVenueWideReports() => Can("reports.view") && !ReportScope.IsRestricted;
}
