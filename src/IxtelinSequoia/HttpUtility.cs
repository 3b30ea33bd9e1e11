using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace IxtelinSequoia.CommonUtility
{
    public static class HttpUtility
    {
        /// <summary>
        /// A request with the given headers, the token (when not empty) as a Bearer Authorization
        /// header and the content (when not empty) as a JSON body. Only the app gateway v2 form is
        /// in use, so isAppGWV2 changes nothing.
        /// </summary>
        public static HttpRequestMessage CreateRequestMessage(HttpMethod method, string url, string content,
            bool isAppGWV2, Dictionary<string, object> headers, string token)
        {
            var message = new HttpRequestMessage(method, url);
            foreach (var header in headers)
            {
                message.Headers.TryAddWithoutValidation(header.Key, header.Value?.ToString());
            }
            if (!string.IsNullOrEmpty(token))
            {
                message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            if (!string.IsNullOrEmpty(content))
            {
                message.Content = new StringContent(content, Encoding.UTF8, "application/json");
            }
            return message;
        }

        /// <summary>
        /// The element under "data" of a reply shaped {"data": {...}}.
        /// </summary>
        public static JsonElement GetResponseData(string response)
        {
            return JsonSerializer.Deserialize<JsonElement>(response).GetProperty("data");
        }
    }
}
