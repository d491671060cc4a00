/*
 * Immutable record carrying a pairing code and machine name, compared by value.
 */
namespace RalteTor.Edge.Shared;

public sealed record PairRequest(string PairingCode, string MachineName);
