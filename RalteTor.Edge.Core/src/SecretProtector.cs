using System.Security.Cryptography;
using System.Text;

namespace RalteTor.Edge.Core;

/// <summary>
/// Korunan sırrın (Edge↔Cloud kimlik bilgileri) DİSKTE durma biçimi:
/// <list type="bullet">
/// <item>Tehdit DİSK SIZINTISIDIR — DB/appsettings/yedek/disk görüntüsü ele geçirilirse
/// sır düz okunuyordu. DPAPI bunu kapatır: ciphertext makineye özeldir.</item>
/// <item>DPAPI yalnız Windows'ta çalışır; Windows dışında korumada
/// <b>düz metin geri dönülür</b> — bilinçli fallback.</item>
/// <item>Okumada düz değer (eski kurulum) geçerlidir → <b>dokunulmaz, sessiz migrasyon</b>:
/// mevcut kurulumlar kırılmaz.</item>
/// <item>Yazmada: önek + Base64(ciphertext). Makine değiştirilince eski ciphertext OKUNAMAZ —
/// <see cref="Unprotect(string?)"/> <c>null</c> döndürür (bağlantı düşmüş sayılır; tekrar bağlanmak gerekir).</item>
/// </list>
/// </summary>
public static class SecretProtector
{
    /// <summary>
    /// Stored values are told apart from legacy plain text only by this prefix, so changing it
    /// would make every existing ciphertext be returned as plain text.
    /// </summary>
    private const string Prefix = "dpapi:v1:";
    /// <summary>
    /// The entropy string must stay byte-identical, because ciphertext made with one value cannot
    /// be unprotected with another.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RalteTor.Edge.SecretProtector.v1");

    /// <summary>Saklanan değer korunmuş biçimde mi (düz yazı değil)?</summary>
    public static bool IsProtected(string? value) => value?.StartsWith(Prefix, StringComparison.Ordinal) == true;

    /// <summary>Entropi: amaç verilirse ona özgü, verilmezse temel entropi.
    /// İki çerçeve birbirinin ciphertext'ini açamaz.</summary>
    private static byte[] EntropyFor(string? purpose) =>
        string.IsNullOrEmpty(purpose) ? Entropy : Encoding.UTF8.GetBytes("RalteTor.Edge.SecretProtector.v1:" + purpose);

    /// <summary>Düz metni DPAPI ile korur. Windows dışında <b>düz metni aynen döndürür</b>
    /// (DPAPI yok).</summary>
    public static string? Protect(string? plaintext) => Protect(plaintext, purpose: null);

    /// <summary>Amaca bağlı entropiyle korur; Windows dışında düz metni aynen döndürür.</summary>
    public static string? Protect(string? plaintext, string? purpose)
    {
        // On non-Windows the value is stored unprefixed, so Unprotect later returns it unchanged
        // as legacy plain text.
        if (!OperatingSystem.IsWindows()) return plaintext;//DPAPI yok — belgeli fallback
        // LocalMachine scope lets any account on the same machine decrypt the value, but no other
        // machine can. A null plaintext reaching this line throws.
        var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(plaintext!), EntropyFor(purpose), DataProtectionScope.LocalMachine);
        return Prefix + Convert.ToBase64String(cipher);
    }

    /// <summary>
    /// Without a purpose, only values protected without a purpose (base entropy) can be decrypted.
    /// </summary>
    public static string? Unprotect(string? stored) => Unprotect(stored, purpose: null);

    /// <summary>
    /// Saklanan ciphertext'i düze çözer. Düz yazı (önek yok) → aynen (sessiz migrasyon);
    /// Windows dışı → <c>null</c>; DPAPI çözemez (makine değişmiş/veri bozuk) → <c>null</c> (çağıran
    /// "kimlik yok" akışına düşer → yeniden eşleştirme istenir).
    /// </summary>
    public static string? Unprotect(string? stored, string? purpose)
    {
        // Null and empty values pass through unchanged, so an unset secret stays unset.
        if (string.IsNullOrEmpty(stored)) return stored;
        if (!IsProtected(stored)) return stored;//düz metin (eski kurulum) — olduğu gibi
        // A prefixed value cannot be decrypted without DPAPI; it is treated as no credential, not
        // returned as ciphertext.
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // The range slice removes exactly the prefix; bad Base64 raises FormatException and is
            // handled below.
            var cipher = Convert.FromBase64String(stored[Prefix.Length..]);
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(cipher, EntropyFor(purpose), DataProtectionScope.LocalMachine));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return null;//BAŞKA MAKİNENİN ciphertext'i / bozuk önek → çözülemez
        }
    }
}
