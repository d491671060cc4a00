using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

// Program reads RALTETOR_EDGE_CORE_ROOT from the process environment, so hosts start one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalteTor.Edge.Core.Tests;

/// Core on a fresh temp content root (new SQLite file). Requests come from loopback unless the
/// test sends an X-Test-Remote header with another address.
public sealed class CoreFactory : WebApplicationFactory<Program>
{
    public string Root { get; } = Directory.CreateTempSubdirectory("edge-core-").FullName;

    protected override IHost CreateHost(IHostBuilder builder)
    {
        Environment.SetEnvironmentVariable("RALTETOR_EDGE_CORE_ROOT", Root);
        return base.CreateHost(builder);
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.ConfigureServices(s => s.AddSingleton<IStartupFilter, RemoteAddressFilter>());

    sealed class RemoteAddressFilter : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((ctx, nxt) =>
            {
                ctx.Connection.RemoteIpAddress = IPAddress.Parse(
                    ctx.Request.Headers["X-Test-Remote"].FirstOrDefault() ?? "127.0.0.1");
                return nxt();
            });
            next(app);
        };
    }
}
