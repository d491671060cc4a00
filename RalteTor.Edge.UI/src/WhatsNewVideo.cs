namespace RalteTor.Edge.UI;

/// <summary>
/// Which addresses the What's New video player may load: the video itself only over HTTPS
/// (absolute, without user info), and frames the video page embeds only over HTTPS or as
/// about:blank/about:srcdoc.
/// </summary>
internal static class WhatsNewVideo
{
    public static bool TryGetPlayableUri(string? url, out Uri? uri)
    {
        uri = null;
        if (string.IsNullOrWhiteSpace(url)
            || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var parsed)
            || parsed.Scheme != Uri.UriSchemeHttps
            || !string.IsNullOrEmpty(parsed.UserInfo))
            return false;
        uri = parsed;
        return true;
    }

    public static bool IsAllowedFrame(string? url) =>
        url is "about:blank" or "about:srcdoc" || TryGetPlayableUri(url, out _);
}
