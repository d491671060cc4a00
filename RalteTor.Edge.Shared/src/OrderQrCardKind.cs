namespace RalteTor.Edge.Shared;

/// <summary>What a printed QR card invites the guest to do.</summary>
public enum OrderQrCardKind
{
    Join, Order, Download,
}
