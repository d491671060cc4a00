namespace RalteTor.Edge.Shared;

/// <summary>Station-side support attachment settings.</summary>
public sealed record SupportAttachmentsDto(
    int MaxPerMessage,
    int MaxPerTicket,
    long MaxBytes,
    int MaxLongEdge,
    IReadOnlyList<string>? Formats = null);

/// <summary>One user message attachment.</summary>
public sealed record SupportAttachmentUpload(string DataBase64);

/// <summary>Retry the attachment upload of a ticket.</summary>
public sealed record RetrySupportAttachmentsRequest(string TicketLocalUuid);

/// <summary>Prepare one image for retry.</summary>
public sealed record PrepareSupportAttachmentRequest(string DataBase64);

/// <summary>Prepared image bytes ready for upload retry.</summary>
public sealed record PreparedSupportImage(
    string Format,
    int Width,
    int Height,
    long SizeBytes,
    string DataBase64);

/// <summary>
/// Expired marks an attachment whose stored image is no longer available, while its id and
/// dimensions are still listed.
/// </summary>
public sealed record SupportAttachmentItem(
    long Id,
    string Format,
    int Width,
    int Height,
    bool Expired);
