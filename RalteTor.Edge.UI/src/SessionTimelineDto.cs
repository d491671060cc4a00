/*
 * Immutable record of one session timeline event with an optional amount.
 */
using System;

namespace RalteTor.Edge.UI;

internal sealed record SessionTimelineDto(DateTimeOffset At, string Kind, string Text, decimal? Amount, string UserName, string Via = null, string PayloadJson = null);
