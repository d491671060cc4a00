using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace RalteTor.Edge.Core;

/// <summary>Endpoints that answer only callers on this machine (loopback); others get 403.</summary>
public static class LocalhostEndpointConventions
{
    public static TBuilder RequireLocalhost<TBuilder>(this TBuilder builder) where TBuilder : IEndpointConventionBuilder =>
        builder.AddEndpointFilter(async (ctx, next) =>
            ctx.HttpContext.Connection.RemoteIpAddress is { } remote && IPAddress.IsLoopback(remote)
                ? await next(ctx)
                : Results.StatusCode(StatusCodes.Status403Forbidden));
}
