/*
 * Picks the newest release for a channel from a JSON manifest and checks a downloaded package
 * against that release. ParseManifest turns text into a manifest or null, and Check filters
 * releases by channel, well-formedness and a parseable version. It takes the highest by SemVer
 * ordering and compares that with the running version. VerifyPackage then runs the length, SHA-256
 * and signature checks in that order. SemVer parses tolerant version strings and orders them, with
 * pre-release identifiers compared field by field.
 */
using System.Text.Json;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// Güncelleme denetimi. Kanal bazlı manifestten en yeni yayını seçer ve indirilen paketi
/// uzunluk, SHA-256 özeti ve imzayla doğrular. Geçersiz girdi süreci sonlandırmaz:
/// sonuçlar <see cref="UpdateCheckResult"/> ya da <c>false</c>/<c>null</c> olarak döner.
/// </summary>
public sealed class UpdateService
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property matching and allow numbers written as
    /// strings.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Asgari prodüksiyon hattı: imzasız paketin kabulü YOK.</summary>
    public UpdateService(IUpdateSignatureVerifier signatureVerifier)
    {
        this.signatureVerifier = signatureVerifier;
    }

    private readonly IUpdateSignatureVerifier signatureVerifier;

    /// <summary>
    /// Returns null for blank text, malformed JSON, JSON "null", or a manifest without a releases
    /// list; only JsonException is caught.
    /// </summary>
    public static UpdateManifest? ParseManifest(string manifestJson)
    {
        if (string.IsNullOrWhiteSpace(manifestJson))
        {
            return null;
        }

        try
        {
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(manifestJson, Json);
            return manifest?.Releases is null ? null : manifest;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Manifest + mevcut sürüm + kanal → karar. Kanal büyük/küçük harfe duyarsızdır.
    /// </summary>
    public UpdateCheckResult Check(UpdateManifest? manifest, string currentVersion, string channel)
    {
        // Blank becomes "stable" and " Beta " becomes "beta"; the normalized name is what the
        // result reports.
        channel = string.IsNullOrWhiteSpace(channel) ? "stable" : channel.Trim().ToLowerInvariant();
        // May be null; it is checked only after a candidate is found, so an empty manifest or
        // channel reports that reason first.
        var current = SemVer.Parse(currentVersion);

        if (manifest?.Releases is not { Count: > 0 })
        {
            return new UpdateCheckResult(false, currentVersion, channel, null, false, "Manifest boş veya geçersiz", null);
        }

        // Ranks by SemVer.CompareTo, so "1.10.0" beats "1.2.0" and "v1.10.0-rc.1"; among equal
        // versions the stable sort keeps the first in manifest order.
        var candidate = manifest.Releases
            .Where(r => string.Equals(r.Channel, channel, StringComparison.OrdinalIgnoreCase))
            .Where(r => IsWellFormed(r) && SemVer.Parse(r.Version) is not null)
            .OrderByDescending(r => SemVer.Parse(r.Version)!)
            .FirstOrDefault();

        if (candidate is null)
        {
            return new UpdateCheckResult(false, currentVersion, channel, null, false,
                $"'{channel}' kanalında yayın yok", null);
        }

        if (current is null)
        {
            return new UpdateCheckResult(false, currentVersion, channel, candidate.Version, candidate.Mandatory,
                "Mevcut sürüm çözümlenemedi — otomatik güncelleme atlandı", null);
        }

        var candidateVersion = SemVer.Parse(candidate.Version)!;
        // Equal or older means no update, e.g. current 1.2.0 against candidate 1.2.0-rc.1 compares
        // as -1.
        if (candidateVersion.CompareTo(current) <= 0)
        {
            return new UpdateCheckResult(false, currentVersion, channel, candidate.Version, candidate.Mandatory,
                "Güncel sürüm en yeni", null);
        }

        // Only this result carries the release itself.
        return new UpdateCheckResult(true, currentVersion, channel, candidate.Version, candidate.Mandatory,
            "Güncelleme mevcut", candidate);
    }

    /// <summary>Hazırlanan paket → UZUNLUK + ÖZET + İMZA doğrulaması.</summary>
    public bool VerifyPackage(byte[] packageBytes, UpdateRelease release)
    {
        // Cheap checks run first and the signature is verified only after length and hash pass; an
        // empty package fails even when SizeBytes is 0.
        if (packageBytes.Length == 0 || release.SizeBytes != packageBytes.Length)
        {
            return false;
        }

        if (!ChecksumMatches(packageBytes, release.Sha256))
        {
            return false;
        }

        return signatureVerifier.Verify(packageBytes, release.Signature);
    }

    /// <summary>Hex SHA-256 özet eşleşmesi (büyük/küçük harfe duyarsız).</summary>
    public static bool ChecksumMatches(byte[] bytes, string expectedHex)
    {
        if (string.IsNullOrWhiteSpace(expectedHex))
        {
            return false;
        }

        // ToHexString yields uppercase hex, so the comparison ignores case, and the expected value
        // is trimmed first.
        var actual = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
        return string.Equals(actual, expectedHex.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Signature and size are not checked here; VerifyPackage rejects those later.
    /// </summary>
    private static bool IsWellFormed(UpdateRelease r) =>
        !string.IsNullOrWhiteSpace(r.Version)
        && !string.IsNullOrWhiteSpace(r.Url)
        && !string.IsNullOrWhiteSpace(r.Sha256);
}

/// <summary>
/// Anlamsal sürüm (<c>major.minor.patch(-ön-sürüm)</c>). Karşılaştırma: ön-sürümü olmayan,
/// aynı taban sürümden yeni sayılır; ön-sürümlü sürümlerde noktalı tanımlayıcılar soldan
/// sırayla karşılaştırılır (sayısal dizgeler sayı sayılır). Çözümlenemeyen sürüm dizgesi
/// çökertmez, <c>null</c> döner.
/// </summary>
public sealed record SemVer(int Major, int Minor, int Patch, IReadOnlyList<string> PreRelease) : IComparable<SemVer>
{
    /// <summary>
    /// Baştaki <c>v</c> ya da <c>release-v</c> önekini ve <c>+</c> sonrasını atar; dört
    /// bileşenli sürümde dördüncü bileşen yok sayılır.
    /// </summary>
    public static SemVer? Parse(string? v)
    {
        if (string.IsNullOrWhiteSpace(v))
        {
            return null;
        }

        var s = v.Trim();

        const string releasePrefix = "release-v";
        // "release-v1.2" becomes "1.2"; a single 'v' is dropped only before a digit, so "vx" stays
        // and fails later.
        if (s.StartsWith(releasePrefix, StringComparison.OrdinalIgnoreCase))
        {
            s = s[releasePrefix.Length..];
        }
        else if (s.Length > 1 && (s[0] == 'V' || s[0] == 'v') && char.IsAsciiDigit(s[1]))
        {
            s = s[1..];
        }

        var plus = s.IndexOf('+');
        // Build metadata is cut before the dash split, so "1.0.0-rc.1+sha.5" gives pre-release
        // ["rc", "1"].
        if (plus >= 0) s = s[..plus];

        var preRelease = Array.Empty<string>();
        // Only the first dash splits, so "1.0.0-rc-2" keeps "rc-2" as one identifier; "1.0.0-" and
        // "1.0.0-rc..1" return null.
        var dash = s.IndexOf('-');
        if (dash >= 0)
        {
            var ids = s[(dash + 1)..];
            s = s[..dash];
            if (ids.Length == 0) return null;
            preRelease = ids.Split('.');
            if (preRelease.Any(string.IsNullOrEmpty)) return null;
        }

        var components = s.Split('.');
        if (components.Length == 4 && int.TryParse(components[3], out var build) && build >= 0)
        {
            components = components[..3];
        }

        if (components.Length is < 1 or > 3)
        {
            return null;
        }

        // Missing parts default to 0, so "2" parses as 2.0.0 and "2.5" as 2.5.0.
        if (!int.TryParse(components.ElementAtOrDefault(0) ?? "0", out var major) || major < 0) return null;
        if (!int.TryParse(components.ElementAtOrDefault(1) ?? "0", out var minor) || minor < 0) return null;
        if (!int.TryParse(components.ElementAtOrDefault(2) ?? "0", out var patch) || patch < 0) return null;

        return new SemVer(major, minor, patch, preRelease);
    }

    public int CompareTo(SemVer? other)
    {
        // Any instance sorts above null.
        if (other is null) return 1;

        var c = Major.CompareTo(other.Major);
        if (c != 0) return c;
        c = Minor.CompareTo(other.Minor);
        if (c != 0) return c;
        c = Patch.CompareTo(other.Patch);
        if (c != 0) return c;

        // Ön-sürümü olmayan, aynı taban sürümün ön-sürümlüsünden yenidir.
        if (PreRelease.Count == 0 && other.PreRelease.Count == 0) return 0;
        // A release outranks its pre-release, e.g. 1.0.0 > 1.0.0-rc.1.
        if (PreRelease.Count == 0) return 1;
        if (other.PreRelease.Count == 0) return -1;

        var len = Math.Min(PreRelease.Count, other.PreRelease.Count);
        for (var i = 0; i < len; i++)
        {
            var a = PreRelease[i];
            var b = other.PreRelease[i];
            var aNumeric = int.TryParse(a, out var an);
            var bNumeric = int.TryParse(b, out var bn);

            // Numeric identifiers compare as numbers ("rc.2" < "rc.10"), numeric sorts before
            // alphanumeric, and text compares ordinally ("alpha" < "beta").
            var compare = (aNumeric, bNumeric) switch
            {
                (true, true) => an.CompareTo(bn),
                (true, false) => -1,
                (false, true) => 1,
                _ => string.CompareOrdinal(a, b),
            };

            if (compare != 0) return compare;
        }

        // When all shared identifiers match, the longer list wins: "rc.1" < "rc.1.1".
        return PreRelease.Count.CompareTo(other.PreRelease.Count);
    }
}
