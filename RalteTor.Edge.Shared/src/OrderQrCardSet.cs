namespace RalteTor.Edge.Shared;

/// <summary>Which cards are printed for one table.</summary>
public enum OrderQrCardSet
{
    JoinAndOrder, OrderOnly,
}
