/*
 * Records game trade-ins in which games flow both ways between customer and store. Lines with
 * direction "given" are priced at the game's buy price and the rest at its sell price, and the net
 * cash amount is taken minus given. CreateAsync validates every line, prices catalogue games from
 * stored prices and free-text games from the entered price, and assigns the next TKS number. It
 * then adds the exchange and an outbox event to the same context and saves once. ListAsync,
 * GetAsync and DeleteAsync ignore rows whose DeletedAt is set, and deletion only stamps that
 * field.
 */
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// Oyun takas — oyuncunun getirdiği oyun(lar) mağazadan alınıyor, ona da oyun(lar) satılıyor;
/// aradaki fark nakit tarafında netleşiyor. Satış/stok akışından bağımsız, kendi kayıtları.
///
/// Kalemler serbest girilebilir — mağazada olmayan bir oyun da takasa girebilir;
/// o zaman fiyat elle yazılır.
/// </summary>
public sealed class GameExchangeService
{
    private readonly EdgeDbContext _db;

    /// <summary>Takas numaralarının ön eki.</summary>
    public const string NumberPrefix = "TKS-";

    public GameExchangeService(EdgeDbContext db)
    {
        _db = db;
    }

    /// <summary>Seçim listesi için aktif oyunlar; ada veya barkoda göre süzülür.</summary>
    public async Task<IReadOnlyList<GameView>> CatalogueAsync(
        CancellationToken ct, string? query = null)
    {
        var needle = Blank(query);
        // All active games are loaded and then filtered in memory, so the search can use a
        // case-insensitive ordinal Contains on name or barcode.
        var games = await _db.Games.Where(g => g.IsActive).ToListAsync(ct);

        return games
            .Where(g => needle is null || Contains(g.Name, needle) || Contains(g.Barcode, needle))
            .OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(g => new GameView(g.Id, g.Name, g.Platform, g.BuyPrice, g.SellPrice, g.Barcode, g.ImageUrl))
            .ToList();
    }

    /// <summary>
    /// Takası kaydeder. Her kalemin tutarı (fiyat × adet) ve yönünün toplamları burada yeniden
    /// hesaplanır; istemcinin gönderdiği tutarlara güvenilmez.
    /// </summary>
    public async Task<GameExchangeView> CreateAsync(
        IReadOnlyList<GameExchangeItemInput> items,
        CancellationToken ct,
        string? customerName = null,
        string? customerPhone = null,
        string? paymentMethod = null,
        string? notes = null)
    {
        // A null or empty list is rejected before any database access.
        if (items is null || items.Count == 0)
            throw new InvalidOperationException("Takasa en az bir oyun eklenmeli.");

        // The whole Games table is loaded, inactive games included, so a line pointing at an
        // inactive game still resolves to its stored prices.
        var catalogue = await _db.Games.ToDictionaryAsync(g => g.Id, ct);

        var rows = new List<LocalGameExchangeItem>(items.Count);
        decimal givenTotal = 0m, takenTotal = 0m;

        foreach (var line in items)
        {
            if (!GameExchangeDirection.IsValid(line.Direction))
                throw new InvalidOperationException("Geçersiz takas yönü.");
            // Any throw inside this loop happens before the exchange is added to the context, so
            // nothing is saved for an invalid request.
            if (line.Quantity < 1)
                throw new InvalidOperationException("Adet en az 1 olmalı.");

            // A GameId that matches no game is not an error; the line silently falls back to
            // free-text handling with the supplied Name and UnitPrice.
            var game = line.GameId is { } id && catalogue.TryGetValue(id, out var found) ? found : null;
            // The catalogue name wins over the supplied name, and a whitespace-only name becomes
            // null and throws.
            var name = Blank(game?.Name ?? line.Name)
                       ?? throw new InvalidOperationException("Oyun adı gerekli.");

            // For catalogue games the client's UnitPrice is ignored; only free-text lines must
            // carry a price.
            var unit = game is not null
                ? PriceFor(game, line.Direction)
                : line.UnitPrice ?? throw new InvalidOperationException(
                    $"\"{name}\" için fiyat girilmeli.");
            if (unit < 0m)
                throw new InvalidOperationException("Fiyat negatif olamaz.");

            // Rounding happens after multiplying, so unit 12.345 × 3 gives 37.035, stored as
            // 37.04, while UnitPrice below is rounded on its own to 12.35.
            var lineTotal = Math.Round(unit * line.Quantity, 2, MidpointRounding.AwayFromZero);
            // Every direction other than "given" that passes IsValid counts toward the taken
            // total.
            if (line.Direction == "given") givenTotal += lineTotal;
            else takenTotal += lineTotal;

            rows.Add(new LocalGameExchangeItem
            {
                GameId = game?.Id,
                Direction = line.Direction,
                Name = name,
                UnitPrice = Math.Round(unit, 2, MidpointRounding.AwayFromZero),
                Quantity = line.Quantity,
                LineTotal = lineTotal
            });
        }

        // Example: given 100 and taken 150 give a NetAmount of 50, and a larger given side makes
        // it negative.
        var exchange = new LocalGameExchange
        {
            ExchangeNo = await NextExchangeNoAsync(ct),
            CustomerName = Blank(customerName),
            CustomerPhone = Blank(customerPhone),
            PaymentMethod = Blank(paymentMethod),
            Notes = Blank(notes),
            GivenTotal = givenTotal,
            TakenTotal = takenTotal,
            NetAmount = takenTotal - givenTotal,
            Status = "completed",
            CreatedAt = DateTimeOffset.UtcNow,
            SyncStatus = SyncStatus.Pending,
            Items = rows
        };

        _db.GameExchanges.Add(exchange);

        // The event is enqueued on the same context before SaveChangesAsync, so the exchange and
        // its outbox entry are written by one save.
        OutboxWriter.Enqueue(_db, exchange.LocalUuid, "gameexchange.created", new
        {
            schemaVersion = 1,
            localUuid = exchange.LocalUuid,
            exchangeNo = exchange.ExchangeNo,
            customerName = exchange.CustomerName,
            customerPhone = exchange.CustomerPhone,
            givenTotal = exchange.GivenTotal,
            takenTotal = exchange.TakenTotal,
            netAmount = exchange.NetAmount,
            status = exchange.Status,
            paymentMethod = exchange.PaymentMethod,
            notes = exchange.Notes,
            createdAt = exchange.CreatedAt.ToString("O"),
            items = exchange.Items.Select(i => new
            {
                gameId = i.GameId,
                direction = i.Direction,
                name = i.Name,
                unitPrice = i.UnitPrice,
                quantity = i.Quantity,
                lineTotal = i.LineTotal
            }).ToList()
        }, null);

        await _db.SaveChangesAsync(ct);
        return ToView(exchange, exchange.Items);
    }

    /// <summary>Son takaslar; takas numarasına, müşteri adına ve telefonuna göre süzülür.</summary>
    public async Task<IReadOnlyList<GameExchangeView>> ListAsync(
        CancellationToken ct, string? query = null, int take = 200)
    {
        var needle = Blank(query);
        // Non-deleted rows are loaded, then filtered, sorted newest first with Id as tie-breaker,
        // and cut to take in memory; list views carry null items.
        var rows = await _db.GameExchanges.Where(e => e.DeletedAt == null).ToListAsync(ct);

        return rows
            .Where(e => needle is null
                        || Contains(e.ExchangeNo, needle)
                        || Contains(e.CustomerName, needle)
                        || Contains(e.CustomerPhone, needle))
            .OrderByDescending(e => e.CreatedAt)
            .ThenByDescending(e => e.Id)
            .Take(take)
            .Select(e => ToView(e, null))
            .ToList();
    }

    /// <summary>Takas detayı; bulunamazsa null.</summary>
    public async Task<GameExchangeView?> GetAsync(long id, CancellationToken ct)
    {
        // A soft-deleted exchange is treated the same as a missing one.
        var exchange = await _db.GameExchanges.FindAsync([id], ct);
        if (exchange is null || exchange.DeletedAt is not null) return null;

        // Item rows are ordered by Id for a stable detail view.
        var items = await _db.GameExchangeItems
            .Where(i => i.ExchangeId == id)
            .OrderBy(i => i.Id)
            .ToListAsync(ct);

        return ToView(exchange, items);
    }

    /// <summary>Takası siler (yumuşak silme).</summary>
    public async Task DeleteAsync(long id, CancellationToken ct)
    {
        var exchange = await _db.GameExchanges.FindAsync([id], ct);
        // Deleting an already deleted or unknown exchange does nothing and enqueues no second
        // event.
        if (exchange is null || exchange.DeletedAt is not null) return;

        exchange.DeletedAt = DateTimeOffset.UtcNow;

        OutboxWriter.Enqueue(_db, exchange.LocalUuid, "gameexchange.deleted", new
        {
            schemaVersion = 1,
            localUuid = exchange.LocalUuid,
            deletedAt = exchange.DeletedAt.Value.ToString("O")
        }, null);

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// "given" yönündeki oyun için alış fiyatı, diğer yöndeki için satış fiyatı.
    /// </summary>
    public static decimal PriceFor(SnapshotGame game, string direction) =>
        direction == "given" ? game.BuyPrice : game.SellPrice;

    /// <summary>TKS-001, TKS-002... — kayıt sırasına göre; silinenler de sırayı doldurur.</summary>
    private async Task<string> NextExchangeNoAsync(CancellationToken ct)
    {
        // Deleted exchanges are included, so their numbers are never handed out again.
        var numbers = await _db.GameExchanges
            .Where(e => e.ExchangeNo.StartsWith(NumberPrefix))
            .Select(e => e.ExchangeNo)
            .ToListAsync(ct);

        // All digits in the number are joined and parsed, so "TKS-007" gives 7, and a value with
        // no digits counts as 0.
        var max = numbers
            .Select(n => int.TryParse(new string(n.Where(char.IsDigit).ToArray()), out var v) ? v : 0)
            .DefaultIfEmpty(0)
            .Max();

        // D3 pads to at least three digits: max 7 gives "TKS-008", and max 999 gives "TKS-1000".
        return $"{NumberPrefix}{max + 1:D3}";
    }

    /// <summary>
    /// Passing null items yields a view with a null item list; the bool flags exchanges whose sync
    /// is still pending.
    /// </summary>
    private static GameExchangeView ToView(LocalGameExchange e, IReadOnlyList<LocalGameExchangeItem>? items) => new(
        e.Id,
        e.ExchangeNo,
        e.CustomerName,
        e.CustomerPhone,
        e.GivenTotal,
        e.TakenTotal,
        e.NetAmount,
        e.Status,
        e.PaymentMethod,
        e.Notes,
        e.CreatedAt,
        e.SyncStatus == SyncStatus.Pending,
        items?.Select(i => new GameExchangeItemView(
            i.Id,
            i.Direction,
            i.GameId,
            i.Name,
            i.UnitPrice,
            i.Quantity,
            i.LineTotal)).ToList());

    /// <summary>
    /// Whitespace-only input becomes null; anything else is trimmed.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// A null field never matches.
    /// </summary>
    private static bool Contains(string? haystack, string needle) =>
        haystack?.Contains(needle, StringComparison.OrdinalIgnoreCase) == true;
}
