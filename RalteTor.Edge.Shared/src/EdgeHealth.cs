using System;
using System.Collections.Generic;

namespace RalteTor.Edge.Shared
{
    /// <summary>
    /// Heartbeat payload enviado pelo Edge.
    ///
    /// `Consoles` / `ConsolesTruncated`: snapshot dos consoles pareados no Edge;
    /// `ConsolesTruncated` indica quantas entradas ficaram de fora do snapshot.
    ///
    /// `Update` / `SkippedOutboxDetails`: telemetria do updater e dos itens do
    /// outbox descartados, agregados por grupo.
    ///
    /// `LoyaltyPolicyVersionAck`: versão da política de fidelidade confirmada
    /// pelo Edge (nulo quando não reportada).
    /// </summary>
    public sealed record EdgeHeartbeatDto(
        string EdgeVersion,
        int PendingOutbox,
        int SkippedOutbox,
        int RecentErrors,
        long DiskFreeMb,
        DateTimeOffset LocalTime,
        IReadOnlyList<ConsoleSnapshotDto>? Consoles = null,
        int ConsolesTruncated = 0,
        EdgeUpdateStateDto? Update = null,
        IReadOnlyList<OutboxSkippedGroupDto>? SkippedOutboxDetails = null,
        int? LoyaltyPolicyVersionAck = null);

    /// <summary>
    /// Um grupo (EventType, Reason) do outbox descartado do Edge, na forma
    /// agregada.
    /// </summary>
    public sealed record OutboxSkippedGroupDto(
        string EventType,
        string Reason,
        int Count,
        DateTimeOffset FirstAt,
        DateTimeOffset LastAt);

    /// <summary>
    /// Snapshot de um console pareado no Edge.
    ///
    /// <para><c>HasWakeCredential</c>: console com credencial de wake.
    /// <c>AutomationEnabled</c>: console com automação ligada no Edge.</para>
    ///
    /// <para><c>WakeOnSessionStart</c>: toggle de ligar o console na abertura
    /// de sessão.</para>
    ///
    /// <para><c>LastCommandKind</c> / <c>LastCommandState</c> /
    /// <c>LastCommandAt</c>: último comando enviado ao console, quando houver.</para>
    /// </summary>
    public sealed record ConsoleSnapshotDto(
        string HostId,
        string LocalUuid,
        string Family,
        string? Name,
        string? Address,
        string PowerState,
        bool IsStale,
        string RunningApp,
        string? RunningAppTitleId,
        DateTimeOffset LastSeenAt,
        long? TableId,
        bool Paired,
        bool HasWakeCredential,
        bool AutomationEnabled,
        bool WakeOnSessionStart,
        string? LastCommandKind,
        string? LastCommandState,
        DateTimeOffset? LastCommandAt);
}
