#nullable enable
namespace RalteTor.Edge.Shared;

/// <summary>
/// Whether the paired account may ask the Brain for the kitchen board.
///
/// Polling needs the signed-in member's kitchen or bar permission. A refusal latches the gate,
/// and it stays closed until the next login resets it with that member's permissions.
/// </summary>
public sealed class KitchenRequestGate
{
    /// <summary>
    /// Never null: the constructor and Reset both substitute Legacy(), which grants nothing unless
    /// the role is "admin".
    /// </summary>
    private StationPermissions _permissions;

    public KitchenRequestGate(StationPermissions? permissions = null)
    {
        // With no argument the gate starts closed for polling, since Legacy() has no role and so
        // no kitchen access.
        _permissions = permissions ?? StationPermissions.Legacy();
    }

    /// <summary>
    /// The signed-in member's grant as last decoded from the login — the basis the display loop
    /// is allowed to poll on.
    /// </summary>
    public StationPermissions Permissions => _permissions;

    /// <summary>The kitchen refused this account during the current session.</summary>
    public bool ForbiddenInSession { get; private set; }

    /// <summary>
    /// Whether a poll may be issued at all.
    /// </summary>
    public bool CanRequest => !ForbiddenInSession && _permissions.CanAccessKitchen();

    /// <summary>
    /// Applies a successful login: the new member's grant decides access from now on, and any
    /// earlier refusal is dropped.
    /// </summary>
    public void Reset(StationPermissions permissions)
    {
        // Swapping the grant and clearing the latch together means a new member is never blocked
        // by the previous member's refusal.
        _permissions = permissions ?? StationPermissions.Legacy();
        ForbiddenInSession = false;
    }

    /// <summary>
    /// Records a 403 and reports whether this is the latch moment. One latch stops polling entirely
    /// within a session; further refusals must not be counted again.
    /// </summary>
    public bool TryLatchForbidden()
    {
        // Repeated 403s return false so callers that count or log on the latch moment do so once
        // per session.
        if (ForbiddenInSession)
            return false;
        // Stays set until Reset; CanRequest stays false even if permissions would otherwise allow
        // polling.
        ForbiddenInSession = true;
        return true;
    }
}
