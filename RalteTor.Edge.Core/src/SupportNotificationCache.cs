using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// Short-lived, credential-keyed copy of the last successful notification list.
/// </summary>
public sealed class SupportNotificationCache
{
    /// <summary>
    /// Fresh returns an entry only while it is younger than this; Last ignores the age.
    /// </summary>
    public static readonly TimeSpan Freshness = TimeSpan.FromSeconds(30);
    /// <summary>
    /// All calls without a credential share this one entry.
    /// </summary>
    private const long AnonymousKey = -1;

    private readonly object _gate = new();
    private readonly Dictionary<long, Entry> _entries = new();

    /// <summary>Last successful list for this credential, whatever its age.</summary>
    public SupportNotificationsView? Last(long? credentialId)
    {
        lock (_gate)
            return _entries.TryGetValue(KeyOf(credentialId), out var entry) ? entry.View : null;
    }

    /// <summary>The cached list only while it is younger than <see cref="Freshness"/>.</summary>
    public SupportNotificationsView? Fresh(long? credentialId, DateTimeOffset now)
    {
        lock (_gate)
            return _entries.TryGetValue(KeyOf(credentialId), out var entry) && now - entry.FetchedAt < Freshness
                ? entry.View
                : null;
    }

    public void Store(long? credentialId, SupportNotificationsView view, DateTimeOffset now)
    {
        lock (_gate)
            _entries[KeyOf(credentialId)] = new Entry(view, now);
    }

    /// <summary>
    /// Drops one ticket's rows. Without a given unread count, the cached count is reduced by the
    /// number of removed rows.
    /// </summary>
    public void MarkTicketRead(long? credentialId, long ticketId, int? unreadCount)
    {
        lock (_gate)
        {
            var key = KeyOf(credentialId);
            // A credential with nothing cached is left uncached rather than given an empty list.
            if (!_entries.TryGetValue(key, out var entry))
                return;
            var view = entry.View;
            var remaining = view.Items.Where(item => item.TicketId != ticketId).ToList();
            // FetchedAt is kept, so marking a ticket read does not extend freshness.
            _entries[key] = entry with
            {
                View = view with
                {
                    Items = remaining,
                    UnreadCount = unreadCount ?? Math.Max(0, view.UnreadCount - (view.Items.Count - remaining.Count)),
                },
            };
        }
    }

    private static long KeyOf(long? credentialId) => credentialId ?? AnonymousKey;

    private sealed record Entry(SupportNotificationsView View, DateTimeOffset FetchedAt);
}
