/*
 * Turns a stock movement row into display text formatted for Turkish users, with dates, numbers
 * and labels ready to show. It also pairs a prepared support image with its thumbnail under a new
 * unique id.
 */
using System;
using System.Drawing.Printing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using WinForms = System.Windows.Forms;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

internal sealed record StockMovementItem(
    string CreatedAtText,
    string ProductName,
    string TypeLabel,
    string DeltaText,
    string StockBeforeText,
    string StockAfterText,
    string UnitCostText,
    string ReasonLabel)
{
    /// <summary>
    /// A shared tr-TR culture, so dates and numbers use Turkish separators, for example a decimal
    /// comma.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    public static StockMovementItem From(StockMovementDto row)
    {
        var createdAtText = row.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Tr);
        // An unknown type code falls back to the raw code string.
        var typeLabel = row.Type switch
        {
            "sale" => "Satış", "entry" => "Mal girişi",
            "adjustment" => "Sayım", "return" => "İade", _ => row.Type
        };
        // Positive deltas get a plus sign, negatives a minus sign, and zero shows "0", with up to
        // two decimals; for example 2.5 gives "+2,5".
        var deltaText = row.Delta.ToString("+0.##;-0.##;0", Tr);
        var stockBeforeText = row.StockBefore.ToString("0.##", Tr);
        var stockAfterText = row.StockAfter.ToString("0.##", Tr);
        // A null unit cost shows a dash.
        var unitCostText = row.UnitCost is decimal c ? $"₺{c:N2}" : "—";
        // Only three reason codes are translated; any other code, such as "adjustment", stays raw.
        var reasonLabel = row.Reason switch
        {
            "sale" => "Satış",
            "entry" => "Mal girişi",
            "return" => "İade",
            _ => row.Reason
        };

        return new StockMovementItem(
            createdAtText,
            row.ProductName,
            typeLabel,
            deltaText,
            stockBeforeText,
            stockAfterText,
            unitCostText,
            reasonLabel);
    }
}

public sealed class SupportDraftImage
{
    public SupportDraftImage(PreparedSupportImage prepared, System.Windows.Media.Imaging.BitmapSource thumbnail)
    {
        // The "N" format gives 32 hex digits with no hyphens.
        Id = Guid.NewGuid().ToString("N");
        Prepared = prepared;
        Thumbnail = thumbnail;
    }

    public string Id { get; }

    public PreparedSupportImage Prepared { get; }

    public System.Windows.Media.Imaging.BitmapSource Thumbnail { get; }
}
