/*
 * Immutable request records carry input for IP log ingestion, ticket generation, sale and
 * redemption, terminal status and commands, and AI questions; they hold data only and do no
 * validation.
 */
using System;

namespace RalteTor.Edge.Core;

public sealed record IpLogIngestRequest(
    string LocalUuid,
    long? SessionId,
    DateTimeOffset Timestamp,
    string InternalIp,
    string Mac,
    string User);

public sealed record GenerateTicketsRequest(
    int Count,
    int Minutes,
    string ValidityRule,
    int? DaysAfterSale,
    DateTimeOffset? UntilDate,
    decimal SoldPrice,
    string? PromotionNote);

public sealed record SellTicketRequest(string PaymentMethod);

public sealed record RedeemTicketRequest(long TableId, long TariffId);

public sealed record TerminalStatusRequest(string Status);

public sealed record TerminalCommandRequest(string Kind, string? Message = null);

public sealed record AskAiRequest(string Question, int? Days = null)
{
    /// <summary>
    /// This is only a limit, since nothing in the record checks Question against it.
    /// </summary>
    public const int MaxQuestionLength = 500;
}
