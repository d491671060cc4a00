using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// Resultado de validar una credencial de override. Génerico — vale para descuentos, apertura de sesión anónima, etc.
/// </summary>
public sealed record OverrideResult(
    bool Ok,
    long? UserId,
    string Role,
    bool CanDiscount,
    string? Error = null,
    string? RoleSlug = null,
    IReadOnlyList<string>? Permissions = null,
    bool ViaBusinessPassword = false,
    bool ViaApprovalsOff = false)
{
    /// <summary>Override por la contraseña del negocio (no un cajero): supervisor con todos los permisos, sin cuenta de usuario.</summary>
    public static OverrideResult BusinessPassword()
        => new(true, null, "admin", true, null, "admin", new[] { "*" }, true);

    /// <summary>¿Tiene el cajero este permiso? El admin (y el override por contraseña del negocio) lo tiene todo. Con una lista de permisos no vacía (<c>Permissions</c>) es solo esa lista; con la lista vacía, el conjunto por defecto de su rol; sin lista, ninguno.</summary>
    public bool Can(string permission)
    {
        // The role check runs first, so an admin passes every permission whatever the list holds,
        // including an empty or absent one.
        if (string.Equals(Role, "admin", StringComparison.OrdinalIgnoreCase)) return true;
        if (Permissions is not null)
        {
            // An empty list is not "no permissions". It falls back to the role's default grants,
            // which depend on RoleSlug.
            if (Permissions.Count > 0)
                return Permissions.Contains("*") || Permissions.Contains(permission);
            return RoleDefaults.GrantsByDefault(RoleSlug, permission);
        }
        // With no list at all, only admin gets anything.
        return false;
    }

    /// <summary>
    /// ¿Este cajero puede actuar sobre éste como <b>autoaprobación</b>? El admin siempre. Si vino del operador remoto (<c>Permissions</c>) manda ese permiso; si no, <c>CanDiscount</c>.
    /// </summary>
    public bool CanElevate(string permission)
    {
        if (string.Equals(Role, "admin", StringComparison.OrdinalIgnoreCase)) return true;
        // When a list is present it decides alone, even if CanDiscount is true.
        if (Permissions is not null) return Can(permission);
        // Without a list, every permission resolves to the single CanDiscount flag.
        return CanDiscount;
    }
}
