/*
 * Chooses between the platform brand and a tenant's white-label name, and derives display strings
 * from that choice. Resolve returns the shared Platform instance when white-labelling is off or
 * the tenant name is blank, so any white-label identity it builds has a trimmed, non-blank name.
 */
using System.Globalization;

namespace RalteTor.Edge.Shared;

public sealed record BrandIdentity(bool WhiteLabel, string Name)
{
    public const string PlatformName = "TorsaZo";

    public const string PlatformProductName = "TorsaZo Edge";

    public const string InfrastructureLabel = "Altyapı";

    public static BrandIdentity Platform { get; } = new(false, PlatformName);

    public static BrandIdentity Resolve(bool whiteLabel, string? tenantName)
    {
        if (!whiteLabel || string.IsNullOrWhiteSpace(tenantName))
            return Platform;

        return new BrandIdentity(true, tenantName.Trim());
    }

    public string ProductName => WhiteLabel ? Name : PlatformProductName;

    public string WindowTitle(string? section) =>
        string.IsNullOrWhiteSpace(section) ? ProductName : $"{ProductName} · {section}";

    public string AppName => Name;

    /// <summary>
    /// Upper-cases the first character with Turkish culture rules, so 'i' becomes 'İ' rather than
    /// 'I'; an empty name yields "?".
    /// </summary>
    public string Monogram =>
        Name.Length == 0
            ? "?"
            : Name[..1].ToUpper(CultureInfo.GetCultureInfo("tr-TR"));

    /// <summary>
    /// Only white-label identities name the underlying platform; the platform identity returns
    /// null.
    /// </summary>
    public string? InfrastructureNotice =>
        WhiteLabel ? $"{InfrastructureLabel}: {PlatformName}" : null;

    public string SupportTeamDative => WhiteLabel ? "destek ekibine" : "TorsaZo ekibine";

    public string SupportHotlineDative => WhiteLabel ? "destek hattına" : "TorsaZo destek hattına";
}
