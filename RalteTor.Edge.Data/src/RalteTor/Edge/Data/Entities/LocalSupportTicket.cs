/*
 * A support ticket with subject, body, category and priority, plus an optional cloud id and rating
 * fields governed by CanRate.
 */
namespace RalteTor.Edge.Data;

public class LocalSupportTicket
{
    public long Id { get; set; }
    public string Body { get; set; } = "";
    public string Category { get; set; } = "";
    public long? CloudId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public string LocalUuid { get; set; } = Guid.NewGuid().ToString("N");
    public string Priority { get; set; } = "";
    public string Subject { get; set; } = "";
    public SyncStatus SyncStatus { get; set; }
    public long? CredentialId { get; set; }
    public bool CanRate { get; set; }
    public DateTimeOffset? RatedAt { get; set; }
    /// <summary>
    /// A nullable int; no range is enforced here.
    /// </summary>
    public int? Rating { get; set; }
    public string? RatingComment { get; set; }
}
