using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RalteTor.Edge.Sync;

namespace RalteTor.Edge.Core;

/// <summary>
/// Points a typed cloud HttpClient at the cloud (setting "Cloud:BaseUrl") and sends the edge
/// token as a bearer through <see cref="EdgeAuthHandler"/>.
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
                if (!string.IsNullOrWhiteSpace(url)) http.BaseAddress = new Uri(url.TrimEnd('/') + "/");
            })
            .AddHttpMessageHandler<EdgeAuthHandler>();
    }
}
