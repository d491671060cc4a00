/*
 * Plain data records passed into and out of UpdateWindowPolicy: the state snapshot Evaluate reads,
 * the window decision it returns, and the verdict for a manual install request.
 */
namespace RalteTor.Edge.Shared;

/// <summary>
/// Now is supplied by the caller, so every time comparison in the policy uses this value.
/// </summary>
public sealed record UpdateWindowInputs(
    bool StagedPackage,
    bool Mandatory,
    bool ServiceReady,
    int OpenLocalSessions,
    int OpenOrders,
    int PendingOutbox,
    TimeSpan UiIdleFor,
    bool ModalOpen,
    bool RelaunchAvailable,
    IReadOnlyList<DateTimeOffset>? MandatoryDeferrals,
    DateTimeOffset? CountdownStartedAt,
    DateTimeOffset Now);

public sealed record UpdateWindowDecision(
    UpdateWindowState State,
    string ReasonCode,
    string Message,
    int SecondsLeft,
    bool CanDefer,
    int? DeferralsLeft);

public sealed record UpdateInstallRequestDecision(
    bool Allowed,
    string Code,
    string Message,
    bool NeedsOpenSessionConsent);
