/*
 * Request records for creating and updating PSN accounts, each linking an account to optional
 * primary and secondary tables.
 */
namespace RalteTor.Edge.Shared;

public sealed record PsnAccountCreateDto(
    string AccountName,
    string? Password,
    string? BackupCode,
    string? Games,
    long? PrimaryTableId,
    long? SecondaryTableId,
    string? Status,
    string? Notes);

/// <summary>
/// Same fields as the create record, in the same order.
/// </summary>
public sealed record PsnAccountUpdateDto(
    string AccountName,
    string? Password,
    string? BackupCode,
    string? Games,
    long? PrimaryTableId,
    long? SecondaryTableId,
    string? Status,
    string? Notes);
