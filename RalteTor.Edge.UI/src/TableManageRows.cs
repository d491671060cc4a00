using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

internal sealed record TablePickVm(long? Id, string Name);

/// <summary>
/// Masa ikonu seçim öğesi: anahtar, etiket ve görsel.
/// </summary>
internal sealed record TableIconVm(string Key, string Label, System.Windows.Media.ImageSource Image);

/// <summary>
/// Masa yönetimi listesindeki satır: ad, bölüm ve eşitleme/hesap durumu metni.
/// </summary>
internal sealed record TableRowVm(TableManageView Model)
{
    public string Name => Model.Name;
    /// <summary>
    /// An empty or missing section name shows "Bölümsüz".
    /// </summary>
    public string Subtitle => !string.IsNullOrEmpty(Model.CategoryName) ? Model.CategoryName : "Bölümsüz";
    /// <summary>
    /// Arms are checked in order: sync conflict and failure outrank pending cloud confirmation,
    /// removal and an open bill; a row matching none shows no text.
    /// </summary>
    public string StateText => Model switch
    {
        { SyncState: "conflict" } => "Çakışma var",
        { SyncState: "failed" } => "Gönderilemedi",
        { LocalOnly: true } => "Bulut onayı bekliyor",
        { IsActive: false } => "Kaldırıldı",
        { SyncState: "pending" or "syncing" } => "Gönderiliyor",
        { HasOpenBill: true } => "Hesap açık",
        _ => string.Empty,
    };
}
