namespace RalteTor.Edge.Shared;

/// <summary>Who allowed an update install. The default (Idle) is no person's consent.</summary>
public enum UpdateInstallConsent
{
    Idle, Cashier,
    IdleWindow = Idle, Automatic = Idle, Immediate = Cashier, UserRequested = Cashier,
}
