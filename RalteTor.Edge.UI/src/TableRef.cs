/*
 * Pairs a table's numeric id with its name in a record compared by value.
 */
namespace RalteTor.Edge.UI;

public sealed record TableRef(long Id, string Name);
