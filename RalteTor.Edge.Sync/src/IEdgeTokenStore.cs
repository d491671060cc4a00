/*
 * Exposes a possibly null current edge token and a setter that replaces it through SetCache.
 */
namespace RalteTor.Edge.Sync;

public interface IEdgeTokenStore
{
    string? Current { get; }
    void SetCache(string token);
}
