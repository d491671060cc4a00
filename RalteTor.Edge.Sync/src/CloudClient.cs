using System.Net.Http.Json;
using System.Text.Json;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Sync;

/// <summary>
/// Contract between the till and the cloud back office. Members with a body answer "unsupported" or
/// "offline" instead of calling anything, so an implementation that leaves them out still builds
/// and its callers see an ordinary failure result rather than an exception.
/// </summary>
public interface ICloudClient
{
    /// <summary>
    /// Pairing by request; UnpairedCloudClient throws HttpRequestException here, so callers must
    /// handle transport-style failures even before a cloud address exists.
    /// </summary>
    Task<PairResult> PairAsync(PairRequest request, CancellationToken ct = default);
    /// <summary>
    /// Takes the cloud base address explicitly, so this call can work before the till has any
    /// stored cloud address.
    /// </summary>
    Task<AccountPairResult> PairWithAccountAsync(string baseUrl, string email, string password, string deviceName, CancellationToken ct = default);
    /// <summary>
    /// sinceETag is the tag of the settings the till already holds, which lets the cloud answer
    /// with only newer configuration.
    /// </summary>
    Task<ConfigPullResult> PullConfigAsync(string sinceETag, CancellationToken ct = default);
    /// <summary>
    /// Returns one ingest result per pushed event; callers should match results to events rather
    /// than assume the whole batch succeeded.
    /// </summary>
    Task<IReadOnlyList<EventIngestResult>> PushEventsAsync(IReadOnlyList<EdgeEventDto> events, CancellationToken ct = default);
    /// <summary>
    /// cursor is the position of the last command already taken, so each pull continues from there.
    /// </summary>
    Task<IReadOnlyList<EdgeCommandDto>> PullCommandsAsync(long cursor, CancellationToken ct = default);
    /// <summary>
    /// Unlike the other sync calls, the unpaired client answers with a failed result here instead
    /// of throwing, so a heartbeat loop keeps running while unpaired.
    /// </summary>
    Task<HeartbeatResult> HeartbeatAsync(EdgeHeartbeatDto heartbeat, CancellationToken ct = default);
    /// <summary>
    /// The unpaired client completes this without doing anything, so unpairing twice is harmless.
    /// </summary>
    Task UnpairAsync(CancellationToken ct = default);

    // Web-app session management: active sessions, remote close, reconnect.
    Task<IReadOnlyList<RemoteSessionDto>> GetActiveSessionsAsync(CancellationToken ct = default);
    // `Default` implementation: an older cloud client that pre-dates remote close reports it as
    // unsupported instead of failing the whole build.
    Task<RemoteCloseResult> CloseSessionAsync(long cloudSessionId, RemoteCloseCommand command, CancellationToken ct = default)
        => Task.FromResult(new RemoteCloseResult(
            false, null, false, "unsupported", 0, null,
            "Bu bulut istemcisi web hesabı kapatmayı desteklemiyor."));

    // Web-app session adoption: take over (or resume) a local session.
    // `Default` = unsupported for older test spies.
    Task<RemoteAdoptResult> AdoptSessionAsync(long cloudSessionId, string localUuid, CancellationToken ct = default)
        => Task.FromResult(new RemoteAdoptResult(false, null, "unsupported", "Bu bulut istemcisi devralmayı desteklemiyor.", 0));

    // Web cancel: finish a non-revenue session with no money movement.
    // `Default` = unsupported for older test spies.
    Task<RemoteCancelResult> CancelSessionAsync(long cloudSessionId, string? reason, long? credentialId, string requestId, CancellationToken ct = default)
        => Task.FromResult(new RemoteCancelResult(false, null, false, "unsupported", 0, null, null));

    // Customer creation forwarded to the cloud.
    Task<CustomerDto> CreateCustomerAsync(string name, string? phone, CancellationToken ct = default);

    // Forwarded customer creation with the profile draft. Default implementation: an older
    // client that only implements the (name, phone) overload still builds and simply loses
    // the extra facts.
    Task<CustomerDto> CreateCustomerAsync(CustomerProfileDraft draft, CancellationToken ct = default)
        => CreateCustomerAsync(draft.Name, draft.Phone, ct);

    // Data reset.
    Task<DataResetPendingResult> GetPendingDataResetAsync(CancellationToken ct = default)
        => Task.FromResult(new DataResetPendingResult(false, false, null, null, null, 0, 0, "unsupported"));

    /// <summary>
    /// idempotencyKey lets a repeated start after an unknown transport outcome be recognised as the
    /// same reset request. The default reports it as unsupported, with no reset id.
    /// </summary>
    Task<DataResetStartResult> StartDataResetAsync(string email, string password, bool resetCustomerWallets, string idempotencyKey, CancellationToken ct = default)
        => Task.FromResult(new DataResetStartResult(false, null, null, false, 0, "unsupported", "Bu bulut istemcisi veri sıfırlamayı desteklemiyor.", null));

    /// <summary>
    /// Reports the final state and per-table deleted counts of a reset back to the cloud; the
    /// default answers false, meaning not acknowledged.
    /// </summary>
    Task<bool> AckDataResetAsync(string resetId, string state, string? resultCode, string? resultMessage, IReadOnlyDictionary<string, int>? deletedCounts, CancellationToken ct = default)
        => Task.FromResult(false);

    // PRE-LOCAL-COMMIT remote tariff mutation. The caller MUST commit the local tariff change
    // ONLY when the outcome is Success.
    Task<TariffMutationResult> MutateTariffAsync(TariffMutationRequestDto request, CancellationToken ct = default);

    // PRE-LOCAL-COMMIT remote catalog item mutation — the same contract as MutateTariffAsync:
    // the caller MUST commit the local catalog change ONLY when the outcome is Success.
    Task<CatalogMutationResult> MutateCatalogAsync(CatalogMutationRequestDto request, CancellationToken ct = default);

    // Parent-panel ticket request: answers whether the matching web ticket was created, so the
    // caller can set its Synced/Pending status.
    Task<PanelTicketResult> RequestPanelTicketAsync(long userId, CancellationToken ct = default);

    // Targeted customer notification. `Default` = offline for older test spies — the caller
    // treats that as its normal failure path.
    Task<CustomerMessageResult> SendCustomerMessageAsync(CustomerMessageRequestDto request, CancellationToken ct = default)
        => Task.FromResult(new CustomerMessageResult(false, null, 0, 0, null, false, "offline",
            "Bulut bağlantısı yok.", StaleGeneration: false));

    // Default = not checkable/offline for older test spies.
    Task<AppBroadcastAudienceResult> GetAppBroadcastAudienceAsync(string audience, CancellationToken ct = default)
        => Task.FromResult(new AppBroadcastAudienceResult(false, 0, false, "offline",
            "Bulut bağlantısı yok."));

    // Send the current audience through the cloud — the cloud outcome is the truth. Default
    // = offline for older test spies (the caller treats it as its normal failure path).
    Task<AppBroadcastResult> SendAppBroadcastAsync(AppBroadcastRequestDto request, CancellationToken ct = default)
        => Task.FromResult(new AppBroadcastResult(false, null, 0, false, "offline",
            "Bulut bağlantısı yok.", StaleGeneration: false));

    // Message templates — read-only from the kasa.
    Task<MessageTemplatesResult> GetMessageTemplatesAsync(CancellationToken ct = default)
        => Task.FromResult(new MessageTemplatesResult(false, Array.Empty<MessageTemplateDto>(), "offline",
            "Bulut bağlantısı yok.", StaleGeneration: false));

    // Save template drafts to the cloud (the truth), returning the refreshed list.
    Task<MessageTemplatesResult> SaveMessageTemplatesAsync(IReadOnlyList<MessageTemplateUpdateDto> updates, CancellationToken ct = default)
        => Task.FromResult(new MessageTemplatesResult(false, Array.Empty<MessageTemplateDto>(), "offline",
            "Bulut bağlantısı yok.", StaleGeneration: false));

    // Support tickets. Default implementations are offline for test spies.
    Task<SupportCloudListResult> GetSupportTicketsAsync(long? credentialId, CancellationToken ct = default)
        => Task.FromResult(new SupportCloudListResult(false, Array.Empty<SupportCloudTicket>(), "offline", null));

    /// <summary>
    /// Single-ticket fetch; the default returns no ticket and the "offline" code, just like the
    /// list call.
    /// </summary>
    Task<SupportCloudDetailResult> GetSupportTicketAsync(long ticketId, long? credentialId, CancellationToken ct = default)
        => Task.FromResult(new SupportCloudDetailResult(false, null, "offline", null));

    /// <summary>
    /// idempotencyKey keeps a retried reply from being posted twice. Attachments may also be sent
    /// one at a time through UploadSupportAttachmentAsync after the reply exists.
    /// </summary>
    Task<SupportCloudReplyResult> ReplySupportTicketAsync(long ticketId, string body, string idempotencyKey, long? credentialId, IReadOnlyList<SupportAttachmentPayload>? attachments, CancellationToken ct = default)
        => Task.FromResult(new SupportCloudReplyResult(false, "offline", null, false));

    // Upload one image attachment of a just-created reply.
    Task<SupportCloudUploadResult> UploadSupportAttachmentAsync(long ticketId, SupportAttachmentPayload attachment, long? credentialId, CancellationToken ct = default)
        => Task.FromResult(new SupportCloudUploadResult(false, false, null, "offline", null, null, null, null));

    // Fetch server-owned attachment bytes on demand.
    Task<SupportCloudImageResult> GetSupportAttachmentAsync(long ticketId, long attachmentId, bool thumbnail, long? credentialId, CancellationToken ct = default)
        => Task.FromResult(new SupportCloudImageResult(false, null, null, "offline", null));

    // Hub badge source: a count-only query.
    Task<SupportCloudNotificationsResult> GetSupportNotificationsAsync(long? credentialId, CancellationToken ct = default)
        => Task.FromResult(new SupportCloudNotificationsResult(false, 0, Array.Empty<SupportCloudNotification>(), "offline"));

    // Opening a ticket marks the customer's inbound unread as read server-side.
    Task<SupportCloudReadResult> MarkSupportTicketReadAsync(long ticketId, long? credentialId, CancellationToken ct = default)
        => Task.FromResult(new SupportCloudReadResult(false, null, "offline"));

    /// <summary>
    /// The default answers "offline" without contacting anything, so the caller keeps its rating
    /// pending.
    /// </summary>
    Task<SupportCloudRateResult> RateSupportTicketAsync(long ticketId, int rating, string? comment, long? credentialId, CancellationToken ct = default)
        => Task.FromResult(new SupportCloudRateResult(false, "offline", null, null, null, null));

    // Signup approvals. `GetCustomerSignupsAsync` lists the signup queue;
    // `DecideCustomerSignupAsync` approves/rejects ONE item.
    Task<CustomerSignupCloudResult> GetCustomerSignupsAsync(CancellationToken ct = default)
        => Task.FromResult(new CustomerSignupCloudResult(false, 0, 0, Array.Empty<CustomerSignupItem>(), "offline"));

    /// <summary>
    /// decision is passed through as a plain string; the default makes no decision and reports
    /// "offline".
    /// </summary>
    Task<CustomerSignupDecisionCloudResult> DecideCustomerSignupAsync(long customerId, string decision, CancellationToken ct = default)
        => Task.FromResult(new CustomerSignupDecisionCloudResult(false, null, null, "offline"));

    // READ-ONLY remote resolve. Default: unsupported for older test spies.
    Task<CustomerResolveResult> ResolveCustomerAsync(string code, CancellationToken ct = default)
        => Task.FromResult(new CustomerResolveResult(false, null, 0, "unsupported"));

    // PRE-LOCAL-COMMIT remote program-settings mutation.
    // Default: unsupported/not-committed for older test spies.
    Task<ProgramSettingsMutationResult> MutateProgramSettingsAsync(ProgramSettingsMutationDto request, CancellationToken ct = default)
        => Task.FromResult(new ProgramSettingsMutationResult(ProgramSettingsOutcome.Unsupported, 0, "unsupported",
            "Bu bulut istemcisi kasadan ayar değiştirmeyi desteklemiyor.", null, null, null, null));

    // Customer-app approval code. Default: unsupported for older test spies.
    Task<ApprovalCodeSetResult> SetApprovalCodeAsync(ApprovalCodeSetRequest request, CancellationToken ct = default)
        => Task.FromResult(new ApprovalCodeSetResult(false, 0, "unsupported", "Bu bulut istemcisi onay kodu belirlemeyi desteklemiyor.", null, null));

    // QR/code customer verification. Default: the offline outcome (no committing/real-state
    // claim) for older test spies.
    Task<CustomerVerifyResultDto> VerifyCustomerAsync(CustomerVerifyQrRequestDto request, CancellationToken ct = default)
        => Task.FromResult(new CustomerVerifyResultDto(false, 0, null, null, null, null, null, null, null,
            "offline", "Bulut bağlantısı yok.", null, null));

    // Loyalty-points settings. Default: offline for older test spies.
    Task<LoyaltyPolicyUpdateResultDto> UpdateLoyaltyPolicyAsync(LoyaltyPolicyUpdateDto request, CancellationToken ct = default)
        => Task.FromResult(new LoyaltyPolicyUpdateResultDto(false, 0, "offline",
            "Bulut bağlantısı yok.", null, null, null, null, null));

    // Operator-approved web verification. Default: the offline outcome (no committing/real-state
    // claim) for older test spies.
    Task<CustomerVerifyResultDto> VerifyCustomerApprovalAsync(CustomerVerifyApprovalRequestDto request, CancellationToken ct = default)
        => Task.FromResult(new CustomerVerifyResultDto(false, 0, null, null, null, null, null, null, null,
            "offline", "Bulut bağlantısı yok.", null, null));

    // Release notes. Default: unsupported for older test spies.
    Task<ReleaseNotesCloudResult> GetReleaseNotesAsync(CancellationToken ct = default)
        => Task.FromResult(new ReleaseNotesCloudResult(false, Array.Empty<ReleaseNoteDto>(), "unsupported"));

    // Business approval outcome check. Default: the "unknown" outcome (NEVER a committing claim)
    // for older test spies.
    Task<BusinessApprovalOutcome> VerifyBusinessApprovalAsync(string? password, CancellationToken ct = default)
        => Task.FromResult(BusinessApprovalOutcome.Unknown);
}

#pragma warning disable MA0048
/// <summary>
/// Used while the till has no cloud address. Read and sync calls throw HttpRequestException
/// carrying Reason. Mutations and messages return an "offline" or "unpaired" result, so a
/// pre-local-commit caller never commits. Members not written here fall back to the interface
/// defaults.
/// </summary>
public sealed class UnpairedCloudClient : ICloudClient
{
    /// <summary>
    /// Kept only so account pairing can reach a given base address before the till has an edge
    /// identity.
    /// </summary>
    private readonly HttpClient _http;
    private const string Reason = "Kasa buluta eşleşmemiş (bulut adresi yapılandırılmamış).";

    public UnpairedCloudClient(HttpClient http)
    {
        _http = http;
    }

    /// <summary>
    /// A blank or whitespace base address gives the "offline" result without any HTTP call. Any
    /// other value is handed to a new HttpCloudClient over the same HttpClient.
    /// </summary>
    public Task<AccountPairResult> PairWithAccountAsync(string baseUrl, string email, string password, string deviceName, CancellationToken ct = default)
        // With an explicit base the pair call is reachable BEFORE any edge identity exists;
        // when it is blank this client answers offline.
        => string.IsNullOrWhiteSpace(baseUrl)
            ? Task.FromResult(new AccountPairResult(false, 0, "offline", null, 0, null, 0, null, 0))
            : new HttpCloudClient(_http).PairWithAccountAsync(baseUrl, email, password, deviceName, ct);

    public Task<PairResult> PairAsync(PairRequest request, CancellationToken ct = default)
        => throw new HttpRequestException(Reason);

    public Task<ConfigPullResult> PullConfigAsync(string sinceETag, CancellationToken ct = default)
        => throw new HttpRequestException(Reason);

    public Task<IReadOnlyList<EventIngestResult>> PushEventsAsync(IReadOnlyList<EdgeEventDto> events, CancellationToken ct = default)
        => throw new HttpRequestException(Reason);

    public Task<IReadOnlyList<EdgeCommandDto>> PullCommandsAsync(long cursor, CancellationToken ct = default)
        => throw new HttpRequestException(Reason);

    /// <summary>
    /// Returns a failed heartbeat result instead of throwing, so periodic heartbeats do not raise
    /// exceptions while unpaired.
    /// </summary>
    public Task<HeartbeatResult> HeartbeatAsync(EdgeHeartbeatDto heartbeat, CancellationToken ct = default)
        => Task.FromResult(new HeartbeatResult(false, null));

    public Task UnpairAsync(CancellationToken ct = default) => Task.CompletedTask;

    public Task<IReadOnlyList<RemoteSessionDto>> GetActiveSessionsAsync(CancellationToken ct = default)
        => throw new HttpRequestException(Reason);

    /// <summary>
    /// The "unpaired" code sets this apart from the interface default's "unsupported", which
    /// callers may show differently.
    /// </summary>
    public Task<RemoteCloseResult> CloseSessionAsync(long cloudSessionId, RemoteCloseCommand command, CancellationToken ct = default)
        => Task.FromResult(new RemoteCloseResult(
            false, null, false, "unpaired", 0, null, null, null,
            null, null, null, null, null, false, null, null,
            null));

    /// <summary>
    /// Throws like the sync reads. The draft overload from the interface default also reaches this
    /// throw.
    /// </summary>
    public Task<CustomerDto> CreateCustomerAsync(string name, string? phone, CancellationToken ct = default)
        => throw new HttpRequestException(Reason);

    // Honest tank: never contacts any backend.
    public Task<TariffMutationResult> MutateTariffAsync(TariffMutationRequestDto request, CancellationToken ct = default)
        => Task.FromResult(new TariffMutationResult(
            TariffMutationOutcome.Offline, 0, "unpaired", Reason, null, null));

    // Exact same honest-tank contract as MutateTariffAsync.
    public Task<CatalogMutationResult> MutateCatalogAsync(CatalogMutationRequestDto request, CancellationToken ct = default)
        => Task.FromResult(new CatalogMutationResult(
            CatalogMutationOutcome.Offline, 0, "unpaired", Reason, null, null));

    // Honest tank: no cloud contact while unpaired.
    public Task<PanelTicketResult> RequestPanelTicketAsync(long userId, CancellationToken ct = default)
        => Task.FromResult(new PanelTicketResult(false, null, "offline"));

    /// <summary>
    /// An explicit StaleGeneration of false tells the caller the message surely was not
    /// sent, so it is safe to retry later.
    /// </summary>
    public Task<CustomerMessageResult> SendCustomerMessageAsync(CustomerMessageRequestDto request, CancellationToken ct = default)
        => Task.FromResult(new CustomerMessageResult(false, null, 0, 0, null, false, "offline",
            Reason, StaleGeneration: false));

    public Task<AppBroadcastAudienceResult> GetAppBroadcastAudienceAsync(string audience, CancellationToken ct = default)
        => Task.FromResult(new AppBroadcastAudienceResult(false, 0, false, "offline", Reason));

    public Task<AppBroadcastResult> SendAppBroadcastAsync(AppBroadcastRequestDto request, CancellationToken ct = default)
        => Task.FromResult(new AppBroadcastResult(false, null, 0, false, "offline",
            Reason, StaleGeneration: false));

    public Task<MessageTemplatesResult> GetMessageTemplatesAsync(CancellationToken ct = default)
        => Task.FromResult(new MessageTemplatesResult(false, Array.Empty<MessageTemplateDto>(), "offline",
            Reason, StaleGeneration: false));

    public Task<MessageTemplatesResult> SaveMessageTemplatesAsync(IReadOnlyList<MessageTemplateUpdateDto> updates, CancellationToken ct = default)
        => Task.FromResult(new MessageTemplatesResult(false, Array.Empty<MessageTemplateDto>(), "offline",
            Reason, StaleGeneration: false));

    // Honest tank: mirrors the other mutation methods — no cloud contact while unpaired.
    public Task<ProgramSettingsMutationResult> MutateProgramSettingsAsync(ProgramSettingsMutationDto request, CancellationToken ct = default)
        => Task.FromResult(new ProgramSettingsMutationResult(
            ProgramSettingsOutcome.Offline, 0, "unpaired", Reason, null, null, null, null));

    /// <summary>
    /// Answers "offline" here, not the interface default's "unsupported", so the caller sees a
    /// connectivity state rather than a missing feature.
    /// </summary>
    public Task<ApprovalCodeSetResult> SetApprovalCodeAsync(ApprovalCodeSetRequest request, CancellationToken ct = default)
        => Task.FromResult(new ApprovalCodeSetResult(false, 0, "offline", Reason, null));

    /// <summary>
    /// Carries Reason as the message, so the caller can show why the rating was not sent.
    /// </summary>
    public Task<SupportCloudRateResult> RateSupportTicketAsync(long ticketId, int rating, string? comment, long? credentialId, CancellationToken ct = default)
        => Task.FromResult(new SupportCloudRateResult(false, "offline", Reason, null, null, null));
}
#pragma warning restore MA0048

/// <summary>
/// Raised when the cloud rejects the till's edge generation after a data reset. Generation may be
/// null when none was reported.
/// </summary>
public sealed class StaleGenerationException(string resetId, long? generation, string? message = null)
    : Exception(message ?? $"Stale edge generation (reset_id={resetId}, generation={generation}).")
{
    public string ResetId { get; } = resetId;
    public long? Generation { get; } = generation;
}
