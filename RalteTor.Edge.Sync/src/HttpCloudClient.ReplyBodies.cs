/*
 * Declares private nested records that give the client's cloud replies a typed shape for pairing,
 * reset fencing, data resets, customer lookup and program replies.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Sync;

public sealed partial class HttpCloudClient : ICloudClient
{
    private sealed partial record AccountPairBody(string EdgeToken, long TenantId, string TenantName, long DeviceId, string DeviceName, long BranchId);
    private sealed record AccountPairError(string Message);
    private sealed partial record FenceBody(string? ResetId, long? ResetGeneration, string? Message);
    private sealed record DataResetStartBody(bool Success, string ResetId, long? Generation, bool AlreadyRunning, string? Message, IReadOnlyList<DataResetBlocker> Blockers);
    /// <summary>
    /// CurrentGeneration and DeviceGeneration are non-nullable, unlike the other numeric members.
    /// </summary>
    private sealed record DataResetPendingBody(bool Pending, string? ResetId, long? Generation, bool? ResetCustomerWallets, long CurrentGeneration, long DeviceGeneration);
    /// <summary>
    /// Wraps the customer in a single Customer property.
    /// </summary>
    private sealed record CustomerResolveEnvelope(CustomerDto Customer);
    /// <summary>
    /// Besides the non-nullable Code, every member is nullable.
    /// </summary>
    private sealed record ProgramReply(string Code, string? Message, int? Revision, string? ProgramJson, int? CurrentRevision, string? CurrentJson, int? RetryAfterSeconds, int? RemainingAttempts);
}
