using System;

namespace RalteTor.Edge.Shared;

/// <summary>Transfer fişi ekranı: tek satır (ör. süre bloğu veya özel tutar).</summary>
public sealed record BreakdownTransferTimeLine(
    string FromTable,
    string TariffName,
    int Minutes,
    decimal Amount,
    DateTimeOffset At,
    string Label,
    string PanelLabel,
    string PeriodsGroupLabel)
{
    /// <summary>Transfer fişi ekranı: tutar başında <c>₺</c>.</summary>
    public string AmountText => $"₺{Amount:N2}";

    /// <summary>Düzen paneli: tutar sonunda <c>₺</c> (birim arkada).</summary>
    public string PanelAmountText => $"{Amount:N2} ₺";
}
