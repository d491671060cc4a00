/*
 * Defines the payloads for reading and updating message templates, plus a fixed allow-list of the
 * five template keys that may be edited.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalteTor.Edge.Shared
{
    public sealed record MessageTemplateUpdateDto(string Key, string Title, string Body);

    public sealed record MessageTemplatesResult(
        bool Ok,
        IReadOnlyList<MessageTemplateDto> Templates,
        string? Error = null,
        string? Message = null,
        bool StaleGeneration = false);

    public static class MessageTemplateKeys
    {
        public static readonly IReadOnlyList<string> Editable =
        [
            "treat", "time_warning", "order_ready", "bill_ready", "thank_you",
        ];

        /// <summary>
        /// A null key returns false before Contains runs; matching is exact and case-sensitive, so
        /// "Treat" is rejected.
        /// </summary>
        public static bool IsEditable(string key) => key is not null && Editable.Contains(key);
    }
}
