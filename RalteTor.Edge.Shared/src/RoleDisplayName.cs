namespace RalteTor.Edge.Shared;

/// <summary>
/// Rol adının görünen biçiminin TEK tanımı — salt dize.
/// </summary>
public static class RoleDisplayName
{
    /// <summary>
    /// Rol adını tek satır olarak verir; kullanılabilir ad yoksa <paramref name="fallback"/>.
    /// </summary>
    public static string Resolve(string? roleName, string fallback) =>
        DisplayText.SingleLine(roleName) ?? fallback;

    /// <summary>
    /// Eski rol anahtarlarının görünen adı; bilinmeyen anahtar olduğu gibi döner.
    /// </summary>
    public static string ForLegacyRole(string? role) =>
        role switch
        {
            "admin" => "Yönetici",
            "manager" => "Müdür",
            _ => role,
        };

    /// <summary>
    /// Rol adını tek satıra indirir.
    /// </summary>
    public static string? Normalize(string? roleName) =>
        DisplayText.SingleLine(roleName);
}
