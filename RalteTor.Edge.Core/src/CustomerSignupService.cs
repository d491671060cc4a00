/*
 * Serves the customer signup list from a cloud client through a shared 30-second cache and
 * forwards signup decisions back to the cloud. ListAsync returns the cached view while it is fresh
 * and otherwise calls FetchAsync, which stores each successful fetch. DecideAsync validates the
 * decision, calls the cloud, invalidates the cache and then refetches, so callers get the outcome
 * message together with a current list. When the cloud cannot be reached, the last stored view is
 * returned instead, flagged as unavailable.
 */
using RalteTor.Edge.Shared;
using RalteTor.Edge.Sync;

namespace RalteTor.Edge.Core;

public sealed class CustomerSignupCache
{
    /// <summary>
    /// Fresh returns the view only while less than this has passed since Store: a view stored at t
    /// is served at t+29s but not at t+30s.
    /// </summary>
    public static readonly TimeSpan Freshness = TimeSpan.FromSeconds(30);
    /// <summary>
    /// One lock guards both _last and _fetchedAt, so a reader never sees a view paired with another
    /// fetch's time.
    /// </summary>
    private readonly object _gate = new();
    private CustomerSignupsView? _last;
    private DateTimeOffset _fetchedAt;

    public CustomerSignupsView? Last
    {
        get
        {
            lock (_gate) return _last;
        }
    }

    /// <summary>
    /// Returns null when nothing has been stored yet or the window has passed, which tells the
    /// caller to fetch.
    /// </summary>
    public CustomerSignupsView? Fresh(DateTimeOffset now)
    {
        lock (_gate)
            return _last != null && now - _fetchedAt < Freshness ? _last : null;
    }

    /// Yalnız başarılı senkronlayışlar önbelleğe alınır; hata asla varmış,
    /// yokmuş gibi dayatılmaz (Last ile çevrimdışı gösterim hâlâ mümkün).
    public void Store(CustomerSignupsView view, DateTimeOffset now)
    {
        lock (_gate)
        {
            _last = view;
            _fetchedAt = now;
        }
    }

    /// Karar sonrası bayat liste önlenir; Last (artık yok olabilir) korunur.
    public void Invalidate()
    {
        // MinValue makes now - _fetchedAt exceed Freshness for any real now, so the next Fresh
        // call returns null while _last stays readable.
        lock (_gate) _fetchedAt = DateTimeOffset.MinValue;
    }
}

public sealed class CustomerSignupService
{
    /// <summary>
    /// Each cloud call gets at most 8 seconds, on top of whatever limit the caller's token sets.
    /// </summary>
    private static readonly TimeSpan CloudBudget = TimeSpan.FromSeconds(8);
    private readonly ICloudClient _cloud;
    private readonly CustomerSignupCache _cache;

    public CustomerSignupService(ICloudClient cloud, CustomerSignupCache cache) =>
        (_cloud, _cache) = (cloud, cache);

    public async Task<CustomerSignupsView> ListAsync(CancellationToken ct)
    {
        // The time is taken before the fetch and passed to Store, so the freshness window counts
        // from when the request started.
        var now = DateTimeOffset.UtcNow;
        if (_cache.Fresh(now) is { } fresh)
            return fresh;
        return await FetchAsync(now, ct);
    }

    public async Task<CustomerSignupDecisionResult> DecideAsync(
        long customerId,
        string decision,
        CancellationToken ct)
    {
        if (!CustomerSignupCatalog.IsDecision(decision))
            return new CustomerSignupDecisionResult(false, "Geçersiz karar.", null);

        // The linked source is cancelled by the caller's token or after CloudBudget, whichever
        // comes first, and is disposed when the method ends.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(CloudBudget);
        var result = await _cloud.DecideCustomerSignupAsync(customerId, decision, budget.Token);
        // Invalidated even when the call fails, so a later ListAsync goes to the cloud instead of
        // showing the list from before the decision.
        _cache.Invalidate();

        if (!result.Ok)
        {
            // Başkası aynı talebi çözmüş olabilir; bu durumda güncel liste
            // yeniden çekilir.
            var error = result.Error;
            var errorMessage = CustomerSignupCatalog.ErrorMessage(error);
            // Only these two errors trigger a refetch; for any other error the result carries a
            // null view.
            var refreshed = error is "not_pending" or "customer_not_found"
                ? await FetchAsync(DateTimeOffset.UtcNow, ct)
                : null;
            return new CustomerSignupDecisionResult(
                false,
                errorMessage,
                refreshed);
        }

        // Başarı: ad önbellekteki son görünümden alınır; bulunamazsa "Müşteri".
        var name = _cache.Last?.Items.FirstOrDefault(item => item.CustomerId == customerId)?.Name
                   ?? "Müşteri";
        // Last survives Invalidate, so the name lookup above still uses the view shown before the
        // decision.
        var message = CustomerSignupCatalog.DoneMessage(decision, name);
        var view = await FetchAsync(DateTimeOffset.UtcNow, ct);
        return new CustomerSignupDecisionResult(true, message, view);
    }

    private async Task<CustomerSignupsView> FetchAsync(DateTimeOffset now, CancellationToken ct)
    {
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(CloudBudget);
        var result = await _cloud.GetCustomerSignupsAsync(budget.Token);
        if (!result.Ok)
            // Önbellekteki son bilinen görünüm, yoksa boş iskelet; ikisi de
            // bulut erişilemez olarak işaretlenir.
            return (_cache.Last ?? CustomerSignupsView.Unavailable) with
            { CloudAvailable = false };
        var view = new CustomerSignupsView(
            true,
            result.UnreadCount,
            result.PendingCount,
            result.Items);
        // Only successful fetches reach Store; a failed fetch leaves _fetchedAt unchanged, so a
        // stale or invalidated cache is retried on the next call.
        _cache.Store(view, now);
        return view;
    }
}
