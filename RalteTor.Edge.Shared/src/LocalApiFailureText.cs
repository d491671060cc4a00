/*
 * Turns an exception from a local service call into a Turkish message for staff, choosing by
 * exception type and, for HTTP errors, by status code.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Lokal kasa servisinden dönen hataları personel için okunur Türkçe'ye çevirir.
/// Tür bilgisi (timeout / bağlantı yok / yetki) hatanın kendi yapısından okunur.
/// </summary>
public static class LocalApiFailureText
{
    public const string Unreachable = "Kasa servisine ulaşılamıyor. Bilgisayarı yeniden başlatmadan önce birkaç saniye bekleyip yeniden deneyin.";
    public const string TimedOut = "Kasa servisi zamanında yanıt vermedi. Lütfen yeniden deneyin.";
    public const string BadResponse = "Kasa servisinden beklenmeyen bir yanıt geldi. Lütfen yeniden deneyin.";
    public const string Unexpected = "İşlem tamamlanamadı. Lütfen yeniden deneyin.";

    /// <summary>
    /// Arms are tried top to bottom. A non-blank InvalidOperationException message is shown as it
    /// is, and a missing status code means no response arrived. Any cancellation reads as a
    /// timeout, including HttpClient timeouts, which surface as TaskCanceledException.
    /// </summary>
    public static string For(Exception exception) => exception switch
    {
        InvalidOperationException when !string.IsNullOrWhiteSpace(exception.Message) => exception.Message,

        HttpRequestException { StatusCode: null } => Unreachable,
        HttpRequestException { StatusCode: HttpStatusCode.Forbidden } => "Bu işlem için yetkiniz yok.",
        HttpRequestException { StatusCode: { } status } => $"Kasa servisi isteği reddetti ({(int)status}). Lütfen yeniden deneyin.",

        OperationCanceledException => TimedOut,

        JsonException or NotSupportedException => BadResponse,

        _ => Unexpected,
    };
}
