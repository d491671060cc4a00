/*
 * Immutable records for support ticket data and call outcomes. Each result record pairs an Ok flag
 * with optional Error and Message strings.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalteTor.Edge.Shared;

/// <summary>
/// The rating fields and CanRate have defaults of null or false, so an unrated ticket needs only
/// the first six values.
/// </summary>
public sealed record SupportCloudTicketDetail(
    long Id,
    string Status,
    string Category,
    string Priority,
    string Subject,
    IReadOnlyList<SupportCloudMessage> Messages,
    int? Rating = null,
    string? RatingComment = null,
    DateTimeOffset? RatedAt = null,
    bool CanRate = false);

public sealed record SupportCloudListResult(
    bool Ok,
    IReadOnlyList<SupportCloudTicket> Tickets,
    string? Error = null,
    string? Message = null);

public sealed record SupportCloudDetailResult(
    bool Ok,
    SupportCloudTicketDetail? Ticket,
    string? Error = null,
    string? Message = null);

/// <summary>
/// Carries no payload, only status fields and a Duplicate flag that defaults to false.
/// </summary>
public sealed record SupportCloudReplyResult(
    bool Ok,
    string? Error = null,
    string? Message = null,
    bool Duplicate = false);
