/*
 * Maps a ConsoleFamily to its version, port and auth-type values; Ps5 gets its own values, and
 * every other family falls back to the Ps4 ones.
 */
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core.Consoles;

/// <summary>Aile başına DDP değerleri.</summary>
internal static class DdpProtocol
{
  internal static string VersionFor(ConsoleFamily family) => family switch
  {
    ConsoleFamily.Ps5 => Ps5ConsoleAdapter.Version,
    _ => Ps4ConsoleAdapter.Version,
  };

  internal static int PortFor(ConsoleFamily family) => family switch
  {
    ConsoleFamily.Ps5 => Ps5ConsoleAdapter.Port,
    _ => Ps4ConsoleAdapter.Port,
  };

  internal static string AuthTypeFor(ConsoleFamily family) => family switch
  {
    ConsoleFamily.Ps5 => "R",
    _ => "C",
  };
}
