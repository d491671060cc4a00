/*
 * Decides which permissions a role gets by default: a role whose slug is in the manager list
 * receives every permission, and any other role gets only the staff baseline set.
 */
namespace RalteTor.Edge.Shared;

/// <summary>
/// Varsayılan rol yetkileri: yönetici düzeyindeki roller her yetkiyi alır,
/// diğerleri yalnız temel personel yetkilerini.
/// </summary>
public static class RoleDefaults
{
    /// <summary>
    /// A null or blank slug is never manager tier; matching ignores case but not surrounding
    /// spaces.
    /// </summary>
    public static bool IsManagerTier(string? roleSlug) =>
        !string.IsNullOrWhiteSpace(roleSlug) && ManagerSlugs.Contains(roleSlug);

    public static bool GrantsByDefault(string? roleSlug, string permission) =>
        IsManagerTier(roleSlug) || StaffBaseline.Contains(permission);

    public static readonly IReadOnlySet<string> StaffBaseline = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "session.operate",
        "session.close",
        "session.discount",
        "session.transfer",
        "session.time_limit",
        "order.remove",
        "kitchen.view",
        "bar.view",
        "printer.view",
        "session.message_customer",
        "rental.manage",
    };

    /// <summary>
    /// Both ASCII and Turkish-letter spellings are listed because ordinal comparison treats u and ü
    /// as different letters.
    /// </summary>
    private static readonly IReadOnlySet<string> ManagerSlugs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "manager",
        "mudur",
        "müdür",
        "yonetici",
        "yönetici",
        "patron",
        "sahip",
        "owner",
        "isletmeci",
        "işletmeci",
        "sef",
        "şef",
        "sorumlu",
        "amir",
        "sube-muduru",
        "şube-müdürü",
    };
}
