/*
 * Positional record holding a field key, label, known-field flag, and optional local, remote and
 * base texts.
 */
namespace RalteTor.Edge.Shared;

public sealed record TariffConflictFieldRow(
    string Field,
    string Label,
    bool KnownField,
    string? LocalText,
    string? RemoteText,
    string? BaseText);
