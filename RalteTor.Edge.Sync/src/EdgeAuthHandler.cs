/*
 * Stamps each outgoing request with a Bearer Authorization header taken from the token store at
 * send time, then hands it to the inner handler.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace RalteTor.Edge.Sync
{
    /// <summary>
    /// קורא את הטוקן הנוכחי מה-store ושם אותו כ-Bearer בכל בקשה.
    /// </summary>
    public sealed class EdgeAuthHandler : DelegatingHandler
    {
        private readonly IEdgeTokenStore _tokens;
        public EdgeAuthHandler(IEdgeTokenStore tokens) => _tokens = tokens;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var tok = _tokens.Current;
            // Null or blank tokens skip the header, leaving whatever Authorization the request
            // already carried.
            if (!string.IsNullOrWhiteSpace(tok))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tok);
            }
            return base.SendAsync(request, cancellationToken);
        }
    }
}
