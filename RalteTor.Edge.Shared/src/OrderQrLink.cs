namespace RalteTor.Edge.Shared;

/// <summary>İşletme / masa QR URL'leri için saf mantık.</summary>
public static class OrderQrLink
{
    /// <summary>İşletme bağlantısı yolu — masa kodu içermez.</summary>
    private const string SmartPath = "go";

    /// <summary>Masaya özel menü yolu.</summary>
    private const string TableMenuPath = "menu";

    /// <summary>Bu uzunluğu aşan URL yoğun QR sayılır.</summary>
    public const int RecommendedMaxLength = 64;

    /// <summary>Bulut adresinden QR bağlantı kökü; https değilse null.</summary>
    public static string? RootOf(string? cloudBaseUrl)
    {
        // Plain http parses but gives null here; RootProblem reports why.
        if (!TryParseCloudAddress(cloudBaseUrl, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            return null;

        return uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
    }

    /// <summary>Bulut adresinin basılamama sebebi; null ise adres basılabilir.</summary>
    public static string? RootProblem(string? cloudBaseUrl)
    {
        if (!TryParseCloudAddress(cloudBaseUrl, out var uri))
            return OrderQrText.CloudAddressMissing;

        // Only parsed http addresses reach this branch, so the host is always present in the
        // message.
        return uri.Scheme != Uri.UriSchemeHttps
            ? OrderQrText.CloudAddressNotHttps(uri.Host)
            : null;
    }

    /// <summary>Bağlantının host'u telefondan açılamıyorsa sebebi; yoksa null.</summary>
    public static string? PrintableHostProblem(string url)
    {
        // Returns the missing-address text for unparsable input so callers need only one null
        // check.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var link) || string.IsNullOrEmpty(link.Host))
            return OrderQrText.CloudAddressMissing;

        // Host kararları terminal noktası kırpılmış, küçük harfli host ile verilir.
        var host = link.IdnHost.TrimEnd('.').ToLowerInvariant();
        // IP literal host'lar basılmaz.
        if (link.HostNameType is UriHostNameType.IPv4 or UriHostNameType.IPv6)
            return OrderQrText.HostIsBareIp(link.Host);

        // Loopback ve localhost adları yereldir.
        if (link.IsLoopback || host == "localhost" || host.EndsWith(".localhost", StringComparison.Ordinal))
            return OrderQrText.HostIsLocal(link.Host);

        // Nokta içermeyen host ve yerel ağ sonekleri yereldir.
        if (!host.Contains('.') || LocalNetworkSuffixes.Any(suffix => host.EndsWith(suffix, StringComparison.Ordinal)))
            return OrderQrText.HostIsLocal(link.Host);

        return null;
    }

    /// <summary>Masa kodu içermeyen işletme bağlantısı.</summary>
    public static string Venue(string root, string slug)
        => $"{root.TrimEnd('/')}/{SmartPath}/{Segment(slug, nameof(slug))}";

    /// <summary>Masaya özel menü bağlantısı.</summary>
    public static string Table(string root, string slug, string tableCode)
        => $"{root.TrimEnd('/')}/{TableMenuPath}/{Segment(slug, nameof(slug))}/{Segment(tableCode, nameof(tableCode))}";

    /// <summary>URL'i protokol öneki olmadan döndürür.</summary>
    public static string WithoutScheme(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var link)
            ? url[(link.Scheme.Length + Uri.SchemeDelimiter.Length)..]
            : url;

    /// <summary>URL'in host'u; geçersizse null.</summary>
    public static string? HostOf(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var link) ? link.Host : null;

    /// <summary>
    /// Trimming and escaping keep a slug or table code as one path segment; blank values throw
    /// instead of producing an empty segment.
    /// </summary>
    private static string Segment(string? value, string parameterName)
    {
        var segment = value?.Trim();
        if (string.IsNullOrEmpty(segment))
            throw new ArgumentException("Bağlantı parçası boş olamaz.", parameterName);

        return Uri.EscapeDataString(segment);
    }

    /// <summary>Bulut adresini http/https ve host'lu mutlak URI olarak çözer.</summary>
    private static bool TryParseCloudAddress(string? cloudBaseUrl, out Uri uri)
    {
        if (Uri.TryCreate(cloudBaseUrl?.Trim(), UriKind.Absolute, out var parsed) &&
            (parsed.Scheme == Uri.UriSchemeHttps || parsed.Scheme == Uri.UriSchemeHttp) &&
            !string.IsNullOrEmpty(parsed.Host))
        {
            uri = parsed;
            return true;
        }

        // Callers read uri only when true is returned.
        uri = null!;
        return false;
    }

    /// <summary>
    /// Matching is done against the lowercased host, so these must stay lowercase with a leading
    /// dot.
    /// </summary>
    private static readonly string[] LocalNetworkSuffixes = [".local", ".lan", ".home", ".internal", ".intranet", ".corp", ".home.arpa"];
}
