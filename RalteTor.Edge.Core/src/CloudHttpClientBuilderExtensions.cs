using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RalteTor.Edge.Data;
using RalteTor.Edge.Sync;

namespace RalteTor.Edge.Core;

/// <summary>
/// Points a typed cloud HttpClient at the cloud (setting "Cloud:BaseUrl", else the address stored
/// at pairing) and sends the edge token as a bearer through <see cref="EdgeAuthHandler"/>.
/// </summary>
public static class CloudHttpClientBuilderExtensions
{
    public const string BaseUrlSetting = "Cloud:BaseUrl";

    public static IHttpClientBuilder UseCloudHttpHandler(this IHttpClientBuilder builder)
    {
        builder.Services.AddTransient<EdgeAuthHandler>();
        return builder
            .ConfigureHttpClient((sp, http) =>
            {
                var url = sp.GetRequiredService<IConfiguration>()[BaseUrlSetting];
                if (string.IsNullOrWhiteSpace(url))
                {
                    // Else the address given at pairing (CloudPairingService stores it).
                    using var scope = sp.CreateScope();
                    url = scope.ServiceProvider.GetRequiredService<EdgeDbContext>().Meta
                        .Where(m => m.Key == CloudPairingService.BaseUrlKey).Select(m => m.Value).FirstOrDefault();
                }
                if (!string.IsNullOrWhiteSpace(url) && Uri.TryCreate(url.TrimEnd('/') + "/", UriKind.Absolute, out var baseUri))
                    http.BaseAddress = baseUri;
            })
            .AddHttpMessageHandler<EdgeAuthHandler>();
    }
}
