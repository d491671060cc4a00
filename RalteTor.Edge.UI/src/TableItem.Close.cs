using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>
/// The figures the primary close path reads. Core's table list carries no open-sale or net-usage
/// data, so those keep their defaults; the rest derive from what the card already holds.
/// </summary>
internal sealed partial class TableItem
{
    /// <summary>An open (quick) sale account rather than a timed table session.</summary>
    public bool IsOpenSale { get; set; }

    /// <summary>An open sale taken on the web with no table attached.</summary>
    public bool RemoteOpenSaleWithoutTable { get; set; }

    /// <summary>Net usage, in base units, that friend credit would have to cover.</summary>
    public int NetUsageBaseUnits { get; set; }

    /// <summary>The base amount the customer pays for that usage.</summary>
    public decimal PayableBase { get; set; }

    /// <summary>The web (cloud) session a close on this card goes to.</summary>
    public long? RemoteCloseCloudId { get; private set; }

    /// <summary>That web session's figures as the table list carried them.</summary>
    public RemoteSessionRow? RemoteCloseSnapshot { get; private set; }

    /// <summary>Part of the account was already paid, so the close completes a multiple payment.</summary>
    public bool Multipayment => PaidSoFar > 0m;

    /// <summary>A networked device (PC or console) that can be opened online.</summary>
    public bool Onlineable => DeviceKind != TableDeviceKind.Other;
}
