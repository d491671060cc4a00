/*
 * View-model types for device service records, their status events and summary statistics. Every
 * value is set at initialization and not changed afterwards. The display members are computed on
 * each read from the raw fields: dates are converted to local time and formatted with the current
 * culture, costs go through DeviceServiceWindow.Money, and optional parts are mapped to WPF
 * Visibility values for the UI.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace RalteTor.Edge.UI;

/// <summary>Bir cihaz servis kaydı.</summary>
public sealed class DeviceServiceRowVm
{
    public long Id { get; init; }
    public string ServiceNo { get; init; } = string.Empty;
    public string TrackingToken { get; init; } = string.Empty;
    public string CustomerName { get; init; } = string.Empty;
    public string? CustomerPhone { get; init; }
    public string? DeviceType { get; init; }
    public string DeviceName { get; init; } = string.Empty;
    public string? SerialNumber { get; init; }
    public string? Problem { get; init; }
    public decimal? EstimatedCost { get; init; }
    public decimal? FinalCost { get; init; }
    public bool IsPaid { get; init; }
    public DateTimeOffset ReceivedAt { get; init; }
    public DateTimeOffset? ReadyAt { get; init; }
    public DateTimeOffset? DeliveredAt { get; init; }
    public string Status { get; init; } = string.Empty;
    public string StatusLabel { get; init; } = string.Empty;
    public string? Notes { get; init; }
    public string? StaffName { get; init; }
    public bool PendingCloud { get; init; }
    /// <summary>
    /// Only the date is shown, for example "05.03.2024", after converting to local time, so a
    /// late-UTC timestamp can show the next day.
    /// </summary>
    public string DateText => ReceivedAt.ToLocalTime().ToString("dd.MM.yyyy", System.Globalization.CultureInfo.CurrentCulture);
    /// <summary>
    /// A blank type shows only the name. Name "X" with type "Laptop" shows "X · Laptop".
    /// </summary>
    public string DeviceText => string.IsNullOrWhiteSpace(DeviceType) ? DeviceName : DeviceName + " · " + DeviceType;
    public string CostText
    {
        get
        {
            // The final cost wins over the estimate. With no final cost and an estimate of 150,
            // the result is "~" plus Money(150). With neither value set, it is "—".
            return FinalCost is decimal final
                ? DeviceServiceWindow.Money(final)
                : EstimatedCost is decimal est
                    ? "~" + DeviceServiceWindow.Money(est)
                    : "—";
        }
    }
    /// <summary>Ödenmedi — kesinleşmiş tutarı olup henüz ödenmemiş kayıt.</summary>
    public bool IsUnpaid => FinalCost.HasValue && !IsPaid;
    /// <summary>
    /// Collapsed rather than Hidden, so the badge takes no layout space when the record is not
    /// pending.
    /// </summary>
    public Visibility PendingVisibility => PendingCloud ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// This list may be null, so code that reads it must check before iterating.
    /// </summary>
    public List<DeviceServiceEventVm>? Events { get; init; }
}

/// <summary>Servis hareketi.</summary>
public sealed class DeviceServiceEventVm
{
    public long Id { get; init; }
    public string Status { get; init; } = string.Empty;
    public string StatusLabel { get; init; } = string.Empty;
    public string? Note { get; init; }
    public string? StaffName { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    /// <summary>
    /// A two-digit year plus the time, for example "05.03.24 14:30", in local time.
    /// </summary>
    public string DateText => CreatedAt.ToLocalTime().ToString("dd.MM.yy HH:mm", System.Globalization.CultureInfo.CurrentCulture);
    /// <summary>
    /// Whitespace-only notes are treated as absent and collapsed.
    /// </summary>
    public Visibility NoteVisibility => string.IsNullOrWhiteSpace(Note) ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// A missing or blank staff name shows as "—" rather than an empty cell.
    /// </summary>
    public string StaffText => string.IsNullOrWhiteSpace(StaffName) ? "—" : StaffName;
}

/// <summary>
/// Plain aggregate values with no derived members; they hold whatever the producer sets.
/// </summary>
public sealed class DeviceServiceStatsVm
{
    public int Open { get; init; }
    public int InService { get; init; }
    public int Ready { get; init; }
    public decimal UnpaidTotal { get; init; }
}
