namespace RalteTor.Edge.Shared;

/// <summary>The icon drawn for a table.</summary>
public enum TableIconKind
{
    Table, PlayStation, Pc, Simulator, Billiards, Cafe, Vip, ConsoleOther,
    Playstation = PlayStation, PC = Pc,
}
