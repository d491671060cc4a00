/*
 * Works out the kitchen badge and kitchen counts for each order line with one shared rule, and
 * builds a change signature over the order lines. A line's raw status comes from the
 * active-kitchen map when that map has a non-blank entry for the line; otherwise it comes from the
 * line's own field. That string is then turned into a badge. Kitchen access gates the badges and
 * the counts, and the signature folds the session, the flags and every field of every line into
 * one string.
 */
namespace RalteTor.Edge.Shared;

using System.Globalization;
using System.Text;

/// <summary>Madde bazlı mutfak etiketi — istemciler arası tek kural.</summary>
public static class OrderLineKitchenStatus
{
    /// <summary>Satır için mutfak sinyali; yoksa satırın kendi alanına düşer.</summary>
    public static string? ResolveRawStatus(
        long itemId,
        string? itemKitchenStatus,
        IReadOnlyDictionary<long, string>? activeKitchenByItemId = null)
    {
        // The map entry overrides the line's own status only for a positive item id with a
        // non-blank value; a blank entry falls through to the line's field.
        if (activeKitchenByItemId is not null
            && itemId > 0
            && activeKitchenByItemId.TryGetValue(itemId, out var active)
            && !string.IsNullOrWhiteSpace(active))
            return active;

        // This can still be null, and FromStatus turns null into Hidden.
        return itemKitchenStatus;
    }

    public static OrderKitchenBadge FromStatus(string? rawStatus, bool canAccessKitchen = true)
    {
        if (!canAccessKitchen || string.IsNullOrWhiteSpace(rawStatus))
            return OrderKitchenBadge.Hidden;

        // Matching ignores case and surrounding spaces, so " Ready " maps to Ready; any unknown
        // word gives Hidden rather than an error.
        return rawStatus.Trim().ToLowerInvariant() switch
        {
            "pending" => OrderKitchenBadge.Pending,
            "preparing" => OrderKitchenBadge.Preparing,
            "ready" => OrderKitchenBadge.Ready,
            "served" => OrderKitchenBadge.Served,
            _ => OrderKitchenBadge.Hidden,
        };
    }

    public static OrderKitchenBadge ResolveBadge(
        long itemId,
        string? itemKitchenStatus,
        IReadOnlyDictionary<long, string>? activeKitchenByItemId,
        bool canAccessKitchen)
    {
        // Access is checked once here, so FromStatus is then called with access forced on.
        if (!canAccessKitchen)
            return OrderKitchenBadge.Hidden;

        var raw = ResolveRawStatus(itemId, itemKitchenStatus, activeKitchenByItemId);
        return FromStatus(raw, canAccessKitchen: true);
    }

    /// <summary>Mutfak bandındaki madde sayısı (pending + preparing).</summary>
    public static int CountActiveInKitchen(
        IEnumerable<OrderKitchenStage> stages,
        bool canAccessKitchen = true)
    {
        // Without kitchen access the count is 0, which FormatChipText turns into an empty chip
        // text.
        if (!canAccessKitchen || stages is null)
            return 0;

        var n = 0;
        foreach (var stage in stages)
        {
            // Only Pending and Preparing are counted, so [Pending, Ready, Preparing] gives 2.
            if (stage is OrderKitchenStage.Pending or OrderKitchenStage.Preparing)
                n++;
        }

        return n;
    }

    /// <summary>Mutfaktaki madde sayısı için etiket metni; sayı yoksa boş.</summary>
    public static string FormatChipText(int activeCount)
        => activeCount <= 0 ? string.Empty : $"Mutfakta {activeCount}";

    /// <summary>Listede ilk pending/preparing madde; yoksa -1.</summary>
    public static int FindFirstPendingIndex(IReadOnlyList<OrderKitchenStage> stages)
    {
        if (stages is null || stages.Count == 0)
            return -1;

        for (var i = 0; i < stages.Count; i++)
        {
            // For [Served, Preparing, Pending] this returns 1.
            if (stages[i] is OrderKitchenStage.Pending or OrderKitchenStage.Preparing)
                return i;
        }

        return -1;
    }

    /// <summary>Geçerli sipariş id'si olmadan artırılmaz; ürün id'si ya da ad gerekir.</summary>
    public static bool CanIncreaseItem(
        bool tableOccupied,
        long orderId,
        long? productId,
        string? name,
        decimal unitPrice)
    {
        // A zero price passes, but a negative price, a non-positive order id or an unoccupied
        // table blocks the increase.
        if (!tableOccupied || orderId <= 0 || unitPrice < 0)
            return false;

        // Either a positive product id or a non-blank name is enough.
        return productId is > 0 || !string.IsNullOrWhiteSpace(name);
    }

    /// <summary>Oturum ve satırlardan değişiklik imzası üretir.</summary>
    public static string BuildSignature(
        long? sessionId,
        bool canEditLines,
        bool canAccessKitchen,
        IEnumerable<(
            long OrderId,
            long ItemId,
            long? ProductId,
            string? Name,
            int Quantity,
            decimal UnitPrice,
            string? KitchenStatus,
            OrderKitchenStage Stage,
            bool CanIncrease
        )> lines)
    {
        var sb = new StringBuilder();
        // With a null session, both flags on and no lines, the result is "none|1|1".
        sb.Append(sessionId?.ToString(CultureInfo.InvariantCulture) ?? "none");
        sb.Append('|').Append(canEditLines ? '1' : '0');
        sb.Append('|').Append(canAccessKitchen ? '1' : '0');

        // Lines are appended in the order given, so the same lines in a different order produce a
        // different signature.
        foreach (var line in lines)
        {
            sb.Append(';');
            sb.Append(line.OrderId.ToString(CultureInfo.InvariantCulture)).Append(':');
            sb.Append(line.ItemId.ToString(CultureInfo.InvariantCulture)).Append(':');
            sb.Append(line.ProductId?.ToString(CultureInfo.InvariantCulture) ?? "-").Append(':');
            sb.Append(line.Name).Append(':');
            sb.Append(line.Quantity.ToString(CultureInfo.InvariantCulture)).Append(':');
            // Uses two fixed decimals in the invariant culture, so 12.5 gives "12.50" whatever the
            // device locale.
            sb.Append(line.UnitPrice.ToString("0.00", CultureInfo.InvariantCulture)).Append(':');
            sb.Append(line.KitchenStatus ?? string.Empty).Append(':');
            // The stage is written as its numeric value, so renumbering the enum changes every
            // signature.
            sb.Append((int)line.Stage).Append(':');
            sb.Append(line.CanIncrease ? '1' : '0');
        }

        return sb.ToString();
    }
}
