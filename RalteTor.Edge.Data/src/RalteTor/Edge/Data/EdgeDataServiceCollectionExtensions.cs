/*
 * Puts the edge SQLite database into dependency injection: AddEdgeData registers EdgeDbContext,
 * and the connection string is chosen each time a context's options are built. An explicit
 * argument wins; otherwise ResolveConnectionString reads configuration and falls back to a file
 * under the content root.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace RalteTor.Edge.Data;

public static class EdgeDataServiceCollectionExtensions
{
    /// <summary>
    /// Registers EdgeDbContext (scoped) on the edge SQLite file: ConnectionStrings:Default when
    /// set, else Data/raltetor.db under the content root.
    /// </summary>
    public static IServiceCollection AddEdgeData(this IServiceCollection services, string? connectionString = null)
    {
        // This lambda runs when a context is built, not at registration, so configuration and host
        // environment come from the provider available at that point.
        services.AddDbContext<EdgeDbContext>((sp, options) =>
            options.UseSqlite(connectionString ?? ResolveConnectionString(sp)));
        return services;
    }

    private static string ResolveConnectionString(IServiceProvider sp)
    {
        var configured = sp.GetService<IConfiguration>()?.GetConnectionString("Default");
        // A blank or whitespace-only setting counts as unset and falls through to the file path.
        if (!string.IsNullOrWhiteSpace(configured))
            return configured;
        var root = sp.GetService<IHostEnvironment>()?.ContentRootPath ?? AppContext.BaseDirectory;
        var dataDir = Path.Combine(root, "Data");
        // The folder must exist before SQLite can create its file there; CreateDirectory does
        // nothing if the folder is already present.
        Directory.CreateDirectory(dataDir);
        return "Data Source=" + Path.Combine(dataDir, "raltetor.db");
    }
}
