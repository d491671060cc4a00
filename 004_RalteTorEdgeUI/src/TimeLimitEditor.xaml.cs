using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI
{
    /// <summary>Süre teklifi sonucu: teklif ya da hata mesajı.</summary>
    /// <param name="MinimumAmount">Varsa bildirilen alt sınır tutarı.</param>
    public sealed record TimeLimitQuoteResult(TimeLimitQuote? Quote, string? Error, decimal? MinimumAmount = null);
}
