namespace RalteTor.Edge.Shared;

/// <summary>How the cloud answered one tariff mutation.</summary>
public enum TariffMutationOutcome
{
    Accepted, AlreadyApplied, Conflict, Rejected, Unauthorized, Retryable, Offline,
    DuplicatePublicId = AlreadyApplied, RevisionConflict = Conflict, PermanentReject = Rejected,
    Transient = Retryable,
}
