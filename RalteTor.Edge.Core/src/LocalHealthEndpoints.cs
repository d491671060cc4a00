/*
 * Declares sealed positional records that only carry data and add no behaviour beyond record value
 * equality. Two are request shapes whose members all default to null, so a property missing from
 * the body stays null. The other two are result and view shapes with several nullable fields.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Agent.Protocol;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Net.Http.Json;
using System.Security.Cryptography;
using RalteTor.Edge.Sync;
using System.Security.Claims;
using Microsoft.Net.Http.Headers;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text.Json;

namespace RalteTor.Edge.Core
{
    /// <summary>
    /// Templates defaults to null, so a body without the property gives null rather than an empty
    /// list; null and empty are separate cases.
    /// </summary>
    public sealed record MessageTemplatesLocalRequest(IReadOnlyList<MessageTemplateUpdateDto>? Templates = null);
    /// <summary>
    /// Only IdempotencyKey is renamed for JSON, to idempotency_key; the other members follow the
    /// serializer's naming policy.
    /// </summary>
    public sealed record AppBroadcastLocalRequest(
        string? Audience = null,
        string? Title = null,
        string? Message = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("idempotency_key")] string? IdempotencyKey = null);

    /// <summary>
    /// CancelledReservationId and CustomerName are nullable, so a result can carry TableReleased
    /// without any reservation details.
    /// </summary>
    public sealed record TableReleaseResult(
        long TableId,
        long? CancelledReservationId,
        string? CustomerName,
        bool TableReleased);

    /// <summary>
    /// DurationMinutes is the only member with a default, so a construction passing the first nine
    /// arguments gets 60.
    /// </summary>
    public sealed record ReservationView(
        long Id,
        long? TableId,
        string? TableName,
        string? CustomerName,
        string? Phone,
        DateTimeOffset ReservedAt,
        int PartySize,
        string Status,
        string? Note,
        int DurationMinutes = 60);
}
