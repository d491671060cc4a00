/*
 * Upload bookkeeping for a support attachment, tied to its ticket by TicketLocalUuid. It holds a
 * SHA-256 string, size, position and retry fields.
 */
namespace RalteTor.Edge.Data;

/// <summary>An image attached to a support ticket, kept on disk until it is uploaded.</summary>
public class LocalSupportAttachment
{
    public long Id { get; set; }
    public string AttachmentUuid { get; set; } = Guid.NewGuid().ToString("N");
    public string TicketLocalUuid { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Format { get; set; } = "";
    public long SizeBytes { get; set; }
    public string Sha256 { get; set; } = "";
    public int Position { get; set; }
    public long? CredentialId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>
    /// Attempts, NextAttemptAt and LastError hold the retry state; UploadedAt and SkippedAt are
    /// nullable end times.
    /// </summary>
    public int Attempts { get; set; }
    public DateTimeOffset? NextAttemptAt { get; set; }
    public string? LastError { get; set; }
    public DateTimeOffset? UploadedAt { get; set; }
    public DateTimeOffset? SkippedAt { get; set; }
}
