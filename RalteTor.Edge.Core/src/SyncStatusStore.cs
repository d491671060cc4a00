/*
 * Immutable record carrying a check's outcome, row count, failing sequence and error.
 */
namespace RalteTor.Edge.Core;

/// <summary>
/// BrokenAtSeq and Error may be null; DuplicateSeqs defaults to zero.
/// </summary>
public sealed record ChainVerifyResult(
    bool Ok, int CheckedRows, long? BrokenAtSeq, string? Error,
    int DuplicateSeqs = 0
);
