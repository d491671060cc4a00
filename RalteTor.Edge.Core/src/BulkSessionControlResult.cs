/*
 * Immutable record holding one count: how many items a bulk operation changed.
 */
namespace RalteTor.Edge.Core;

public sealed record BulkSessionControlResult(int ChangedCount);
