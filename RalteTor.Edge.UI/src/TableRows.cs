using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows.Input;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>
/// Every member after Session has a default, so callers that only know the local table can build a
/// row with the first six values.
/// </summary>
internal sealed record TableRow(long Id, string Name, string Zone, string Type, bool Occupied, SessionRow? Session, int CategorySort = 9999, string CategoryName = "", long? DefaultTariffId = null, bool RemoteOccupied = false, RemoteSessionRow? RemoteSession = null,
    bool Conflict = false,   // izlenim çakışması — gerçek çakışma Conflicts sekmesinde
    long? CategoryId = null, string Status = "available", bool Adoptable = false, long? ConflictCloudSessionId = null,
    string Icon = "", string? TypeLabel = null);

/// <summary>
/// Carries only the number of items a bulk action changed. Zero is a valid result and means nothing
/// was altered.
/// </summary>
internal sealed record BulkControlRow(int ChangedCount);

/// <summary>
/// One checkout rule as listed to the cashier. Key and Label are fixed once built. Enabled stays
/// settable so a toggle can flip it in place.
/// </summary>
internal sealed class CheckoutPolicyItem
{
    public CheckoutPolicyItem(string key, string label, bool enabled, bool editable)
    {
        Key = key;
        Label = label;
        Enabled = enabled;
        Editable = editable;
    }

    public string Key { get; }
    public string Label { get; }
    public bool Enabled { get; set; }
    public bool Editable { get; }
    /// <summary>
    /// Derived from Enabled on every read, so it can never go out of step with the flag. Only these
    /// two Turkish labels are ever produced.
    /// </summary>
    public string StatusText => Enabled ? "AÇIK" : "KAPALI";
}

/// <summary>
/// Cloud `/api/v1/sessions` listesinden gelen tek aktif oturum satırı.
/// `<see cref="SessionRow"/>` ile aynı şekil-uyumlu alan seti — yerel oturum
/// olmadığı durumda TableRow.Session null kalır ve cloud up projection bu
/// alanları set eder. RalteTor Edge UI'da masa satırında "X — Y dk" çipi
/// gösterilirken yerel oturum yoksa cloud session'dan okunur.
/// </summary>
internal sealed record RemoteSessionRow(
    long CloudSessionId,
    long TableId,
    long? TariffId,
    DateTimeOffset? StartedAt,
    long? CustomerId,
    string? CustomerName,
    int DurationMinutes,
    decimal CurrentAmount,
    bool IsPaused,
    // Bağlantı kopukken geri sayım engellenmesin diye sınır + ön ödeme de
    // şart (bkz. RalteTor.Edge.Shared.RemoteSessionDto).
    int? TimeLimitMinutes = null,
    decimal? PrepaidAmount = null,
    // B4 — bulut çakışma modalında hangi kasadaki personele bulut havale
    // edeceğimizi gösterebilmek için sahibin kasa adı (yereldeki GetOwnerTillName'in
    // bulut üzerinden dolan karşılığı).
    string? OwnerTillName = null)
{
    // Hesaplama DTO'nun tek paylaşılan katında — web SessionTimingService ile
    // birebir aynı formül, ikisi asla ayrışmaz.
    public int? RemainingSeconds => RemoteSessionDto.ComputeRemainingSeconds(TimeLimitMinutes, DurationMinutes);
}
