using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;

namespace RalteTor.Edge.Core;

/// <summary>
/// The port the Agent's local API listens on, resolved from the standard ASP.NET Core
/// url configuration ("Urls", then "ASPNETCORE_URLS"). Falls back to <see cref="Default"/>
/// when no valid port is found.
/// </summary>
public static partial class LocalApiPort
{
    public const int Default = 9477;

    public static int Resolve(IConfiguration configuration)
    {
        // "Urls" wins when both are set; "ASPNETCORE_URLS" is read only if "Urls" is missing.
        var raw = configuration["Urls"] ?? configuration["ASPNETCORE_URLS"];
        if (string.IsNullOrWhiteSpace(raw))
        {
            return Default;
        }

        foreach (var part in raw.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var match = PortPattern().Match(part);
            // Five digits can exceed 65535 or be zero, so the range is checked after parsing.
            if (match.Success && int.TryParse(match.Groups[1].Value, out var port) && port is > 0 and <= 65535)
            {
                return port;
            }
        }

        return Default;
    }

    [GeneratedRegex(@":(\d{1,5})/?$")]
    private static partial Regex PortPattern();
}
