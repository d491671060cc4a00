using RalteTor.Edge.Data;

namespace RalteTor.Edge.Core;

/// <summary>
/// Single source of truth for the currently acting staff member.
/// It is populated from the active station session, from a cloud sender,
/// from the system itself, or temporarily by <see cref="PushActor"/>, which
/// adopts a given identity for the duration of the operation and restores
/// the previous one afterwards.
/// </summary>
public sealed class StationContext
{
    public long? CredentialId { get; private set; }
    public string? UserName { get; private set; }
    public string? RoleSlug { get; private set; }
    public bool SeesAllSupportTickets { get; private set; }

    /// <summary>
    /// A missing or blank name shows as a dash, so ledger rows always get a non-empty user name.
    /// </summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(UserName) ? UserName! : "—";

    /// <summary>
    /// Temporarily takes over the acting identity (for the duration of the
    /// returned scope, then restores the previous identity).
    /// </summary>
    public IDisposable PushActor(string userName)
    {
        // The whole tuple is captured before any field is cleared, so the scope can restore the
        // exact prior identity, including a credential and the ticket-visibility flag.
        var saved = (CredentialId, UserName, RoleSlug, SeesAllSupportTickets);
        // A pushed actor carries only a name: no credential, no role and no view of all support
        // tickets.
        CredentialId = null;
        UserName = userName;
        RoleSlug = null;
        SeesAllSupportTickets = false;
        return new ActorScope(this, saved.CredentialId, saved.UserName, saved.RoleSlug, saved.SeesAllSupportTickets);
    }

    private sealed class ActorScope(
        StationContext target,
        long? credentialId, string? userName, string? roleSlug, bool seesAllSupportTickets) : IDisposable
    {
        private bool _disposed;
        public void Dispose()
        {
            // Disposing twice restores only once, so a second Dispose cannot overwrite an identity
            // adopted after the first.
            if (_disposed) return;
            _disposed = true;
            target.CredentialId = credentialId;
            target.UserName = userName;
            target.RoleSlug = roleSlug;
            target.SeesAllSupportTickets = seesAllSupportTickets;
        }
    }

    public void Adopt(StationSession session)
    {
        CredentialId = session.CredentialId;
        UserName = session.Name;
        RoleSlug = session.RoleSlug;
        // Either the staff.manage permission or an owner role, compared ignoring case, is enough
        // to see every support ticket.
        SeesAllSupportTickets = session.HasPermission("staff.manage")
            || string.Equals(session.RoleSlug, "owner", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Adopts the cloud sender as the actor for operations that don't carry a
    /// local station session.
    /// </summary>
    public void AdoptCloud(string? requestedByName, long? cloudUserId)
    {
        CredentialId = cloudUserId;
        // A blank or whitespace name gives plain "Bulut"; otherwise the trimmed name is prefixed,
        // e.g. "  Ayşe " becomes "Bulut: Ayşe".
        UserName = string.IsNullOrWhiteSpace(requestedByName) ? "Bulut" : $"Bulut: {requestedByName!.Trim()}";
        RoleSlug = null;
        SeesAllSupportTickets = false;
    }

    /// <summary>
    /// Attributes work done without any credential or cloud actor to the system.
    /// </summary>
    public void AdoptSystem()
    {
        CredentialId = null;
        UserName = "Sistem";
        RoleSlug = null;
        SeesAllSupportTickets = false;
    }
}
