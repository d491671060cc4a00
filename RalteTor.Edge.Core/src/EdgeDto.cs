namespace RalteTor.Edge.Core
{
    // Stable, JSON-friendly operator commands — domain-oriented (what the admin
    // intends), never database-table/column shaped.
    // Kept library-independent (primitives + PIN) for testability.

    /// <summary>Extend/shorten an active session, optionally with a prepaid adjustment
    /// and a manager PIN.</summary>
    public sealed record TimeLimitChange(
        int? TotalMinutes = null, decimal? TotalAmount = null, bool Unlimited = false,
        decimal? PrepaidDelta = null, string PrepaidMethod = null, string Reason = null,
        string ManagerPin = null, string IdempotencyKey = null);

    /// <summary>Move a session to another table.</summary>
    public sealed record MoveSessionRequest(long TableId, string ManagerPin = null);

    /// <summary>Exchange sessions between two occupied tables; both must match the
    /// caller-expected pairing.</summary>
    public sealed record SwapSessionRequest(long TargetId, long ExpectedSourceTableId, long ExpectedTargetTableId);

    /// <summary>Re-bill the running session under another tariff (from now, or from
    /// arrival when requested).</summary>
    public sealed record ChangeTariffRequest(long TariffId, bool ApplyFromArrival = false);

    /// <summary>Create a customer.</summary>
    public sealed record CreateCustomerRequest(
        string Name, string Phone = null, string Email = null, System.DateTimeOffset? BirthDate = null, string Notes = null);

    /// <summary>Update a customer's profile; <c>Notes</c> is a running free-text.</summary>
    public sealed record UpdateCustomerRequest(
        string Name, string Phone = null, string Email = null, System.DateTimeOffset? BirthDate = null, string Notes = null);

    /// <summary>Cancel an active session.</summary>
    public sealed record CancelSessionRequest(string Reason = null, string ManagerPin = null, string Pin = null)
    {
        public string ManagerPin { get; init; } = ManagerPin ?? Pin;
    }
}
