namespace RalteTor.Edge.Shared;

/// <summary>The value type of one setting.</summary>
public enum SettingsValueKind
{
    String, Bool, Integer, Decimal, Choice, Data,
    Text = Choice, Toggle = Bool, Int = Integer, LogoDataUrl = Data,
}
