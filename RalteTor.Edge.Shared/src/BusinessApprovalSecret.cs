/*
 * Marks a password with a fixed prefix so a value can later be recognised as one. Wrap and
 * TryUnwrap are inverses: TryUnwrap(Wrap(p)) returns true with p.
 */
namespace RalteTor.Edge.Shared;

public static class BusinessApprovalSecret
{
    public const string Prefix = "isletme-onay-sifresi:";
    public const string Label = "işletme onay şifresi";
    public const string OfflineMessage = "İşletme onay şifresi için internet bağlantısı gerekir. İnternet yokken başka bir yetkilinin PIN'i kullanılabilir.";
    public const string LockedMessage = "İşletme onay şifresi çok fazla yanlış denendi. Bir süre sonra tekrar deneyin ya da başka bir yetkilinin PIN'ini kullanın.";

    public static string Wrap(string password) =>
        Prefix + password;

    public static bool TryUnwrap(string value, out string password)
    {
        password = string.Empty;
        // The prefix match is exact and case-sensitive; on failure the out value is left empty.
        if (value is null || !value.StartsWith(Prefix, StringComparison.Ordinal))
            return false;

        password = value[Prefix.Length..];
        return true;
    }
}
