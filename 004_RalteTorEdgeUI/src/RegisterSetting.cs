namespace RalteTor.Edge.UI;

/// <summary>One stored setting as a key and its text value (register.header_text, register.footer_text).</summary>
internal sealed record RegisterSetting(string Key, string? Value);
