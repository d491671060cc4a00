/*
 * Carries one diagnostic error entry as four plain string fields.
 */
using System.Net.Http;
using System.Net.Http.Json;

namespace RalteTor.Edge.UI;

internal sealed record DiagErrorDto(string Timestamp, string Level, string Message, string Exception);
