using RalteTor.Edge.Shared;

using Microsoft.Extensions.Logging;

namespace RalteTor.Edge.Core;

/// <summary>Bir istasyon yazıcısına (mutfak, bar…) gönderilecek sipariş fişi.</summary>
public sealed record StationTicket(string Key, string Role, string Subject, long? OrderId,
    DateTimeOffset CreatedAt, IReadOnlyList<StationTicketLine> Lines, string? AddedBy = null,
    string? OrderNote = null, bool Reprint = false);

/// <summary>Basılacak fiş ile o anki yazıcı yapılandırması.</summary>
public sealed record StationPrintJob(StationTicket Ticket, PrinterConfigView Config);

/// <summary>İstasyon fişlerini yazıcıya sırayla basar.</summary>
/// <remarks>
/// Bütün basma işleri tek bir zincire sokulduğundan (<see cref="Serial{T}"/>) aynı anda en fazla
/// bir basış vardır.
/// </remarks>
public sealed class StationTicketQueue
{
    /// <summary>
    /// Aynı fişin iki kez basılmasından koruyan anahtar defterinin üst sınırı. Bu sayı geçilince en
    /// eski anahtarlar düşer.
    /// </summary>
    private const int RememberedKeyLimit = 5000;

    /// <summary>Kağıda basılamayan istasyon fişi raporu en fazla bu kadar tutulur.</summary>
    private const int FailureLimit = 20;

    private readonly ReceiptPrinterFactory _factory;
    private readonly ILogger<StationTicketQueue> _logger;
    private readonly TimeProvider _clock;
    private readonly object _gate = new();

    /// <summary>Aynı fişin iki kez kuyruğa alınmasını önleyen anahtar deposu.</summary>
    private readonly HashSet<string> _seenKeys = new(StringComparer.Ordinal);

    /// <summary>Anahtarların depoya giriş sırası — en eskisinden tahliye için.</summary>
    private readonly Queue<string> _seenOrder = new();

    private readonly List<StationPrintFailure> _failures = [];

    private long _lastFailureId;

    /// <summary>Son kuyruğa alınan basım işi — sıradaki bu bittikten sonra başlar.</summary>
    private Task _tail = Task.CompletedTask;

    public StationTicketQueue(ReceiptPrinterFactory factory, ILogger<StationTicketQueue> logger,
        TimeProvider? clock = null)
    {
        _factory = factory;
        _logger = logger;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Kuyruğa en son eklenen kağıda-basılamayan-istasyon-fişi kaydının Id'si.
    /// </summary>
    public long? LatestFailureId
    {
        get
        {
            lock (_gate)
            {
                // Add always appends, so the last element is the most recently recorded failure.
                return _failures.Count is 0 ? null : _failures[^1].Id;
            }
        }
    }

    /// <summary>Kağıda basılamayan fişler; en yeni başta.</summary>
    public IReadOnlyList<StationPrintFailureView> Failures()
    {
        lock (_gate)
        {
            // The list is stored oldest first; reversing it gives newest first. The copy is taken
            // under the lock, so callers never see later changes.
            return _failures.Select(f => f.View).Reverse().ToList();
        }
    }

    /// <summary>Kimliğe göre elde kalan fiş — yoksa <c>null</c>.</summary>
    public StationTicket? FailedTicket(long failureId)
    {
        lock (_gate)
        {
            return _failures.FirstOrDefault(f => f.Id == failureId)?.Ticket;
        }
    }

    /// <summary>
    /// Fişi kuyruğa alır; aynı anahtarla daha önce alınmışsa <c>false</c> döner.
    /// </summary>
    public bool Enqueue(StationPrintJob job)
    {
        lock (_gate)
        {
            // The key is remembered before printing and is kept even if printing fails. A failed
            // ticket therefore cannot come back through Enqueue and must go through ReprintAsync.
            if (!_seenKeys.Add(job.Ticket.Key))
            {
                _logger.LogInformation(
                    "{Station} fişi zaten basım sırasına alınmıştı ({Key}); ikinci kez basılmıyor.",
                    PrinterRoles.StationLabel(job.Ticket.Role), job.Ticket.Key);
                return false;
            }

            _seenOrder.Enqueue(job.Ticket.Key);
            // This evicts the oldest keys first. Once 5000 newer keys have arrived, an old key is
            // forgotten and the same ticket would be accepted again.
            while (_seenOrder.Count > RememberedKeyLimit)
                _seenKeys.Remove(_seenOrder.Dequeue());
        }

        // Fire-and-forget burada güvenli: <see cref="Serial{T}"/> bütün basım işlerini birbirine
        // zincirliyor ve basımın sonucu ya başarılı sayılır ya da yeniden basılabilir listeye eklenir.
        _ = Serial(() => PrintAsync(job));
        return true;
    }

    /// <summary>
    /// Kağıda basılamayan bir istasyon fişini yeniden basar; başarılı olursa rapordan düşer.
    /// </summary>
    public Task<ReceiptPrintResult> ReprintAsync(long failureId, StationTicket ticket,
        PrinterConfigView config)
        => Serial(() => PrintAsync(new StationPrintJob(ticket with { Reprint = true }, config), failureId));

    /// <summary>
    /// Elde bekleyen bütün basımlar işleninceye kadar bekler.
    /// </summary>
    public Task WhenIdleAsync()
    {
        lock (_gate)
        {
            // This returns the tail as it is now. Jobs queued after the call are not awaited.
            return _tail;
        }
    }

    /// <summary>Bütün basım işlerini tek bir zincire sokar — aynı anda en fazla bir basış olur.</summary>
    /// <remarks>Önceki işin hatası zinciri durdurmaz.</remarks>
    private Task<T> Serial<T>(Func<Task<T>> work)
    {
        lock (_gate)
        {
            // ContinueWith runs the next job whatever the previous task's outcome, so a faulted or
            // cancelled print never stops the chain. Unwrap makes the returned task finish only
            // when the inner print finishes, not when it merely starts.
            var run = _tail.ContinueWith(
                _ => work(),
                CancellationToken.None,
                TaskContinuationOptions.DenyChildAttach,
                TaskScheduler.Default).Unwrap();
            // Reading and replacing _tail under the same lock fixes the order jobs run in. Two
            // concurrent callers can never both chain onto the same predecessor.
            _tail = run;
            return run;
        }
    }

    private async Task<ReceiptPrintResult> PrintAsync(StationPrintJob job, long? retriedFailureId = null)
    {
        var station = PrinterRoles.StationLabel(job.Ticket.Role);
        ReceiptPrintResult result;
        try
        {
            var printer = _factory.Create(job.Config);
            result = await printer.PrintAsync(ReceiptBuilder.BuildStationTicket(
                job.Ticket, PrinterPaper.Columns(job.Config.Width)));
        }
        catch (Exception exc)
        {
            // Exceptions are turned into a failed result, so the print task completes normally and
            // the ticket lands in the failure list.
            result = new ReceiptPrintResult(false, "-", null,
                $"{station} fişi basılamadı.", $"{exc.GetType().Name}: {exc.Message}");
        }

        if (result.PrintedOnPaper)
        {
            _logger.LogInformation("{Station} fişi basıldı: {Subject} ({Key}) → {Target}",
                station, job.Ticket.Subject, job.Ticket.Key, result.Target);
            // On success the entry is removed only for a retry. If the entry was already evicted,
            // RemoveAll finds nothing.
            if (retriedFailureId is { } resolved)
            {
                lock (_gate)
                {
                    _failures.RemoveAll(f => f.Id == resolved);
                }
            }
            return result;
        }

        var reason = result.Error ?? result.Warning ?? $"{station} fişi kağıda basılmadı.";
        _logger.LogWarning("{Station} fişi kağıda basılamadı: {Subject} ({Key}) — {Diagnostic}",
            station, job.Ticket.Subject, job.Ticket.Key, result.Diagnostic ?? reason);

        lock (_gate)
        {
            // On a first attempt retriedFailureId is null and no long Id equals it, so nothing is
            // removed. On a retry the old entry is removed and then re-added at the end, so it
            // becomes the newest.
            _failures.RemoveAll(f => f.Id == retriedFailureId);

            // Yeniden basma denemesi yine başarısızsa kayıt aynı kimlikle yerine konur.
            var id = retriedFailureId ?? ++_lastFailureId;
            // The stored copy always has Reprint off. ReprintAsync turns it on again for each
            // attempt.
            var retryable = job.Ticket with { Reprint = false };
            _failures.Add(new StationPrintFailure(id, retryable, new StationPrintFailureView(
                id, retryable.Role, station, Describe(retryable), reason, _clock.GetUtcNow())));
            // The oldest entries are dropped first. With 20 entries kept, the 21st failure removes
            // the earliest one.
            while (_failures.Count > FailureLimit)
                _failures.RemoveAt(0);
        }
        return result;
    }

    private static string Describe(StationTicket ticket) =>
        ticket.OrderId is { } orderId ? $"{ticket.Subject} · adisyon #{orderId}" : ticket.Subject;

    /// <summary>Kağıda basılamayan bir istasyon fişi.</summary>
    /// <param name="Ticket">Yeniden basılmak üzere tutulan fiş; <see cref="StationTicket.Reprint"/> kapalıdır.</param>
    /// <param name="View">Yazıcı ekranı için özet.</param>
    private sealed record StationPrintFailure(long Id, StationTicket Ticket, StationPrintFailureView View);
}
