/*
 * Fetches the approval policy from the local service. A null body or a network, timeout or JSON
 * failure yields AlwaysAsk, so actions keep asking for a PIN. Other exceptions reach the caller.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace RalteTor.Edge.Shared;

public static class ApprovalPolicyClient
{
   public const string Path = "/api/local/approval-policy";

   private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

   public static async Task<ApprovalPolicyDto> LoadAsync(HttpClient http)
   {
      try
      {
         return await http.GetFromJsonAsync<ApprovalPolicyDto>(Path, WebJson)
            ?? ApprovalPolicyDto.AlwaysAsk;
      }
      catch (Exception ex) when (
         ex is HttpRequestException or JsonException or TaskCanceledException
            or NotSupportedException or InvalidOperationException)
      {
         return ApprovalPolicyDto.AlwaysAsk;
      }
   }
}
