namespace RalteTor.Edge.Core;

/// <summary>
/// Güncelleme denetimini bir sonraki periyodu beklemeden erkene çeken, süreç içi sinyal.
/// Birden çok istek üst üste binmez: en fazla bir bekleyen sinyal tutulur.
/// </summary>
public sealed class UpdateCheckSignal : IDisposable
{
    /// <summary>
    /// Max count of 1 caps pending signals at one, so repeated requests before a wait collapse into
    /// a single early check.
    /// </summary>
    private readonly SemaphoreSlim _pulse = new(0, 1);

    /// <summary>Bir sonraki <see cref="WaitAsync"/> çağrısının beklemeksizin dönmesini sağla.</summary>
    public void RequestNow()
    {
        try
        {
            // A second release while a signal is still unconsumed throws SemaphoreFullException,
            // which is swallowed below.
            _pulse.Release();
        }
        catch (SemaphoreFullException)
        {
            // Zaten bekleyen bir sinyal (henüz tüketilmedi) — üst üste binmesine gerek yok.
        }
    }

    /// <summary>
    /// Sinyal gelirse hemen (<c>true</c> — "zorla denetim"), yoksa verilen süre dolana kadar bekle
    /// (<c>false</c> — "periyot doldu").
    /// </summary>
    public Task<bool> WaitAsync(TimeSpan interval, CancellationToken ct)
        => _pulse.WaitAsync(interval, ct);

    /// <summary>
    /// Disposing while a WaitAsync is pending makes later calls throw ObjectDisposedException.
    /// </summary>
    public void Dispose() => _pulse.Dispose();
}
