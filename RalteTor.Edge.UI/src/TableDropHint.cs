namespace RalteTor.Edge.UI;

/// <summary>What a table card shows while another card is dragged over it.</summary>
public enum TableDropHint
{
    None,
    Accept,
    Reject,
}
