/*
 * Defines immutable record shapes for tables, table categories and tariff mutation requests, with
 * defaults so callers can omit most table fields.
 */
namespace RalteTor.Edge.Shared;

public sealed record TableDto(
    long Id,
    string Name,
    string Status,
    long? CategoryId,
    string Zone = "",
    string Type = "",
    int CategorySort = 9999,
    string CategoryName = "",
    long? DefaultTariffId = null,
    string Icon = "",
    string? PublicId = null,
    int Revision = 0,
    bool IsActive = true,
    long? OwnDefaultTariffId = null,
    string? DefaultTariffPublicId = null,
    string? QrCode = null,
    string? TypeLabel = null);

public sealed record TableCategoryDto(long Id, string Name, int SortOrder = 0, long? DefaultTariffId = null);

/// <summary>
/// The payload travels as a raw JSON string, and the nullable RemoteTariffId and BaseRevision let a
/// request leave them unset.
/// </summary>
public sealed record TariffMutationRequestDto(
    string OperationId,
    string OperationType,
    string PublicId,
    long? RemoteTariffId,
    int? BaseRevision,
    string PayloadJson);
