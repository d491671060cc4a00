/*
 * Immutable, value-equal record of one message, where Id, CreatedAt and Attachments may be null.
 */
using System;
using System.Collections.Generic;

namespace RalteTor.Edge.Shared;

public sealed record SupportCloudMessage(string AuthorType, string Persona, string Body, DateTimeOffset? CreatedAt, long? Id = null, IReadOnlyList<SupportCloudAttachment>? Attachments = null);
