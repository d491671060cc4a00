/*
 * Keeps one in-memory token, stores blank input as null, and uses a volatile field so readers see
 * the latest write.
 */
namespace RalteTor.Edge.Sync
{
    /// <summary>Store טוקן פשוט בזיכרון בתחום ה-edge.</summary>
    public sealed class EdgeTokenStore : IEdgeTokenStore
    {
        private volatile string? _token;

        public string? Current => _token;

        public void SetCache(string? token)
        {
            _token = string.IsNullOrWhiteSpace(token) ? null : token;
        }
    }
}
