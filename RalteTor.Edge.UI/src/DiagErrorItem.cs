/*
 * Holds one diagnostic error as a heading and a body text.
 */
namespace RalteTor.Edge.UI;

internal sealed record DiagErrorItem(string Head, string Body);
