using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core.Consoles;

/// <summary>
/// Anything that knows how to deliver a <see cref="ConsoleCommandKind"/> to a console.
///
/// <para>An adapter owns everything channel-specific: framing, signing, which port or channel, and
/// how long to wait for an answer.</para>
/// </summary>
public interface IConsoleCommandAdapter
{
    /// <summary>The hardware family this adapter addresses.</summary>
    ConsoleFamily Family { get; }

    /// <summary>
    /// The kinds this adapter can perform.
    /// </summary>
    IReadOnlySet<ConsoleCommandKind> SupportedKinds { get; }

    /// <summary>
    /// Delivers one command to <paramref name="target"/>.
    /// </summary>
    Task<ConsoleCommandResult> SendAsync(
        ConsoleCommandKind kind,
        ConsoleCommandTarget target,
        CancellationToken ct = default);

    /// <summary>Whether this adapter can perform <paramref name="kind"/>.</summary>
    bool Supports(ConsoleCommandKind kind) => SupportedKinds.Contains(kind);
}
