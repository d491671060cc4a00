namespace RalteTor.Edge.Shared;

/// <summary>The operator's reason, sent with the reveal request.</summary>
public sealed record PsnAccountRevealRequest(string Reason);

/// <summary>Reveal response: the saved password and backup codes.</summary>
public sealed record PsnAccountRevealDto(string? Password, string? BackupCode, bool NeedsReentry);

/// <summary>
/// List view of an account: exposes only whether a password exists and how many backup codes are
/// stored, never the secrets themselves; both table links are optional.
/// </summary>
public sealed record PsnAccountViewDto(
    long Id,
    string AccountName,
    bool HasPassword,
    int BackupCodeCount,
    string Games,
    long? PrimaryTableId,
    string? PrimaryTableName,
    long? SecondaryTableId,
    string? SecondaryTableName,
    string Status,
    string? Notes,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    bool NeedsReentry = false);
