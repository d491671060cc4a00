/*
 * Holds a template's current title and body beside its defaults.
 */
namespace RalteTor.Edge.Shared;

public sealed record MessageTemplateDto(
    string Key,
    string Label,
    string Title,
    string Body,
    string DefaultTitle,
    string DefaultBody,
    bool Customized);
