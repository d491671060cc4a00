namespace RalteTor.Edge.UI;

/// <summary>Body of POST /api/local/support/{id}/rating: the chosen stars and an optional comment.</summary>
internal sealed record SupportRatingCapture(int Rating, string? Comment);
