namespace RalteTor.Edge.Core;

/// <summary>
/// Diagnostics of the automation jobs (console and tariff automation).
/// Registered by Program.cs; nothing in the first commit calls it yet, so it holds no members.
/// </summary>
public sealed class AutomationDiagnosticsStore
{
}
