namespace RalteTor.Edge.Shared;

/// <summary>
/// One editable setting, by the name it has in every place that handles it: the cloud's
/// document, the cloud's <c>settings_meta</c> row, and the wire's one document JSON object.
/// </summary>
/// <remarks>
/// Carries the type, range, length, allowed choices and requiredness of the setting, along
/// with an optional display label.
/// </remarks>
public sealed record SettingsField(
    string CloudKey,
    SettingsValueKind Kind,
    string MetaKey,
    string? JsonProperty = null,
    decimal? Minimum = null,
    decimal? Maximum = null,
    int? MaxLength = null,
    IReadOnlyList<string>? Choices = null,
    bool Required = false,
    bool Nullable = false,
    string? Label = null);
