using System.Collections.Generic;

namespace RalteTor.Edge.Shared;

/// <summary>Bildirim listesi sonucu: okunmamış sayı + öğeler.</summary>
public sealed record SupportCloudNotificationsResult(
    bool Ok,
    int UnreadCount,
    IReadOnlyList<SupportCloudNotification> Items,
    string? Error = null);
