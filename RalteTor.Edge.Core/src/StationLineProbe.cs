namespace RalteTor.Edge.Core.Consoles;

/// <summary>
/// Probe of a station's network line.
/// Registered by Program.cs; nothing in the first commit calls it yet, so it holds no members.
/// </summary>
public sealed class StationLineProbe
{
}
