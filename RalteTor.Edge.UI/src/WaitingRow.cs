/*
 * Waiting-list row whose subtitle shows party size, adding the phone only when it is non-blank.
 */
namespace RalteTor.Edge.UI;

internal sealed record WaitingRow(long Id, string CustomerName, int PartySize, string? Phone)
{
    public string Title => CustomerName;
    public string SubText => string.IsNullOrWhiteSpace(Phone) ? $"{PartySize} kişi" : $"{PartySize} kişi • {Phone}";
}
