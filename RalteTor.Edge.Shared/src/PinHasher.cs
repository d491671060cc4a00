using System.Security.Cryptography;
using System.Text;

namespace RalteTor.Edge.Shared;

/// <summary>
/// PIN'in tuzlanıp karma (hash) hesabı — PBKDF2-SHA256. Düz PIN saklanmaz; tuz ve karma
/// Base64 dize olarak tutulur.
/// </summary>
public static class PinHasher
{
    /// <summary>PBKDF2 yineleme sayısı.</summary>
    private const int Iterations = 100_000;

    /// <summary>Karma uzunluğu — 32 bayt.</summary>
    private const int KeyBytes = 32;

    /// <summary>PIN'i verilen tuzla PBKDF2-SHA256 ile türetir — sonuç 32 bayt.</summary>
    public static byte[] Hash(string pin, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), salt, Iterations, HashAlgorithmName.SHA256, KeyBytes);

    /// <summary>Base64 sürümü: tuzu baytlara çözer, karmayı hesaplar ve sonucu Base64 döndürür.</summary>
    public static string HashB64(string pin, string saltB64) => Convert.ToBase64String(Hash(pin, Convert.FromBase64String(saltB64)));

    /// <summary>Girilen PIN doğru mu — aynı tuzla hesaplanan karma, kayıtlı karmayla sabit zamanlı karşılaştırılır.</summary>
    public static bool Verify(string pin, string saltB64, string hashB64)
        => CryptographicOperations.FixedTimeEquals(Hash(pin, Convert.FromBase64String(saltB64)), Convert.FromBase64String(hashB64));

    /// <summary>Yeni rastgele 16 baytlık tuz, Base64.</summary>
    public static string NewSaltB64() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
}
