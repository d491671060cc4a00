using System.Collections.Generic;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Bildirim sekmesinin saf görünümü: bulut uygunluğu + okunmamış sayı + liste.
/// Bulut erişilemezse <see cref="Unavailable"/>.
/// </summary>
public sealed record SupportNotificationsView(
    bool CloudAvailable,
    int UnreadCount,
    IReadOnlyList<SupportCloudNotification> Items)
{
    /// <summary>
    /// Shared instance with an empty item list, so callers can return it for any cloud failure
    /// without allocating; its zero unread count hides the badge.
    /// </summary>
    public static SupportNotificationsView Unavailable { get; } =
        new(false, 0, System.Array.Empty<SupportCloudNotification>());
}
