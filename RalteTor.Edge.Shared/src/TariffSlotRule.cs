namespace RalteTor.Edge.Shared;

/// <summary>How a schedule slot whose start is after its end is read. Block (also the null rule)
/// matches nothing across midnight; WrapsMidnight, the rule new snapshots record, matches both sides.</summary>
public enum TariffSlotRule
{
    Block, WrapsMidnight,
    Window = WrapsMidnight, B = WrapsMidnight, Legacy = Block, Start = Block,
}
