using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>
/// Marka bilgisinin UI'da okunduğu yer; değer yerel "status" yanıtından
/// kurulur.
/// </summary>
public static class BrandContext
{
    public static BrandIdentity Current { get; private set; } = BrandIdentity.Platform;

    /// <summary>Geçerli markanın uygulama adı.</summary>
    public static string AppName => Current.AppName;

    /// <summary>Status yanıtının marka projeksiyonu: whiteLabel ve
    /// tenantName alanlarından çözülür.</summary>
    public static BrandIdentity FromStatus(JsonElement status)
    {
        // Only a JSON true enables white-label; false, a string or a missing property all count as
        // not white-label.
        var whiteLabel = status.TryGetProperty("whiteLabel", out var w)
                         && w.ValueKind == JsonValueKind.True;
        // A non-string tenantName, including JSON null, is treated as absent.
        string? tenant = status.TryGetProperty("tenantName", out var t)
                         && t.ValueKind == JsonValueKind.String
            ? t.GetString()
            : null;
        return BrandIdentity.Resolve(whiteLabel, tenant);
    }

    /// <summary>Status'tan okuyup uygular; istek başarısız olursa mevcut
    /// değer korunur.</summary>
    public static async Task RefreshAsync(HttpClient http)
    {
        try
        {
            // GetFromJsonAsync throws on a non-success status code, and the filter below catches
            // it, so the current brand is kept.
            Apply(FromStatus(await http.GetFromJsonAsync<JsonElement>("/api/local/branding/status")));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            // Logla ve önceki değeri sürdür — marka yenilemesi ana akışı kesmemeli.
            UiLog.Info("marka", "Marka bilgisi okunamadı: " + e.Message);
        }
    }

    /// <summary>Marka değişince yüzeylerin kendini yeniden kurması için
    /// tetiklenir.</summary>
    public static event Action? Changed;

    public static void Apply(BrandIdentity brand)
    {
        // Applying an equal brand does not raise Changed, so surfaces are not rebuilt on every
        // unchanged refresh.
        if (brand == Current)
        {
            return;
        }

        Current = brand;
        Changed?.Invoke();
    }
}

/// <summary>
/// XAML başlık bağlamalarını geçerli markanın başlığına çeviren tek yönlü
/// dönüştürücü.
/// </summary>
public sealed class BrandTitleConverter : IValueConverter
{
    /// <summary>Her çağrıda <see cref="BrandContext.Current"/>'ı okur.</summary>
    public object Convert(object? value, Type targetType, object parameter, CultureInfo culture)
        => BrandContext.Current.WindowTitle(value as string);

    /// <summary>
    /// One-way only: a title edited through the binding is never written back to the source.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
