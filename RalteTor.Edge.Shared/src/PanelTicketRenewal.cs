/*
 * Helpers for panel ticket renewal. They decide when to auto-renew, check that a URL shares the
 * panel's scheme and host, and detect an invalid-ticket JSON message.
 */
using System.Text.Json;

namespace RalteTor.Edge.Shared;

public static class PanelTicketRenewal
{
    public const string TicketInvalidType = "playcafe.panel-ticket-invalid";

    private static readonly TimeSpan MinimumInterval = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Never renews in direct path mode. Otherwise it renews when no earlier renewal is recorded or
    /// at least 60 seconds have passed, so a renewal 59 seconds ago returns false.
    /// </summary>
    public static bool ShouldAutoRenew(DateTimeOffset? lastAutoRenewAt, DateTimeOffset now, bool directPathMode)
        => !directPathMode && (lastAutoRenewAt is not { } at || now - at >= MinimumInterval);

    /// <summary>
    /// Only scheme and host are compared, case-insensitively, so port and path are ignored. Either
    /// string failing to parse as an absolute URI gives false.
    /// </summary>
    public static bool IsPanelOrigin(string source, string baseUrl)
        => Uri.TryCreate(source, UriKind.Absolute, out var sourceUri)
           && Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri)
           && string.Equals(sourceUri.Scheme, baseUri.Scheme, StringComparison.OrdinalIgnoreCase)
           && string.Equals(sourceUri.Host, baseUri.Host, StringComparison.OrdinalIgnoreCase);

    public static bool IsTicketInvalidMessage(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        // Malformed JSON, a non-object root, or a missing or non-string type all return false
        // instead of throwing.
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("type", out var type)
                && type.ValueKind == JsonValueKind.String
                && type.GetString() == TicketInvalidType;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
