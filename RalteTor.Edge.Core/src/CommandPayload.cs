namespace RalteTor.Edge.Core;

/// <summary>A station command payload that carries only why the command was sent.</summary>
public sealed record CommandPayload<T>(T Reason);
