using DalbeNia.Interfaces.AppInfo;
using DalbeNia.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace DalbeNia.Services
{
    /// <summary>
    /// HTTP plumbing shared by the site handlers and the app's services.
    /// <para/>Two reply conventions are read here. Booru sites answer with a bare body:
    /// GetURLContentV2, GetURLContentStreamV2 and GetURLJsonAs throw HttpRequestException on a
    /// non-success status, and GetRestResponseFromJson hands an error status back only when the
    /// caller's interceptor accepts it. The app's back-end answers every request read by
    /// ResolveRequestAsRestResponse with a JSON envelope
    /// <c>{"result": ..., "message": "...", "error": "...", "actionRequiredCode": "..."}</c>
    /// (every key optional, on any status); the HTTP status becomes Status. A body that is not a
    /// JSON object (e.g. a bare array) is the result itself.
    /// </summary>
    internal static partial class Web
    {
        private static INetAppInfo appInfo;

        /// <summary>
        /// A response body that stays readable until this is disposed, together with the
        /// response it came from (for its status and headers).
        /// </summary>
        public class DisposableResponseStream : IDisposable
        {
            public HttpResponseMessage Response { get; }
            public Stream Stream { get; }

            internal DisposableResponseStream(HttpResponseMessage response, Stream stream)
            {
                Response = response;
                Stream = stream;
            }

            public void Dispose()
            {
                Stream?.Dispose();
                Response?.Dispose();
            }
        }

        private class Envelope
        {
            [JsonProperty("result")] public JToken Result { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
            [JsonProperty("error")] public string Error { get; set; }
            [JsonProperty("actionRequiredCode")] public string ActionRequiredCode { get; set; }
        }

        /// <summary>
        /// Keeps the app info whose client and User-Agent the requests built here use.
        /// </summary>
        internal static void Initialize(INetAppInfo netAppInfo)
        {
            appInfo = netAppInfo;
        }

        /// <summary>
        /// Sends the request and returns the body as soon as the headers have arrived, whatever
        /// the status.
        /// </summary>
        internal static async Task<DisposableResponseStream> SendAsync(HttpClient httpClient, HttpRequestMessage request)
        {
            HttpResponseMessage response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            try
            {
                return new DisposableResponseStream(response, await response.Content.ReadAsStreamAsync().ConfigureAwait(false));
            }
            catch
            {
                response.Dispose();
                throw;
            }
        }

        internal static async Task<string> GetURLContentV2(HttpClient httpClient, HttpRequestMessage request)
        {
            using HttpResponseMessage response = await httpClient.SendAsync(request).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        internal static async Task<DisposableResponseStream> GetURLContentStreamV2(HttpClient httpClient, HttpRequestMessage request)
        {
            DisposableResponseStream result = await SendAsync(httpClient, request).ConfigureAwait(false);
            if (!result.Response.IsSuccessStatusCode)
            {
                result.Dispose();
                throw new HttpRequestException($"{request.RequestUri} answered {(int)result.Response.StatusCode}", null, result.Response.StatusCode);
            }
            return result;
        }

        /// <summary>
        /// Reads a bare JSON body as <typeparamref name="T"/>; an empty body gives default.
        /// </summary>
        internal static async Task<T> GetURLJsonAs<T>(HttpClient httpClient, HttpRequestMessage request)
        {
            string json = await GetURLContentV2(httpClient, request).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(json) ? default : JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// Reads a bare JSON body into Result. On an error status, Error holds the body text and
        /// the response is returned only when <paramref name="shouldIntercept"/> says so;
        /// otherwise HttpRequestException is thrown.
        /// </summary>
        internal static Task<JsonRestResponse<T>> GetRestResponseFromJson<T>(HttpClient httpClient, HttpRequestMessage request, Func<HttpResponseMessage, JsonRestResponse<T>, Task<bool>> shouldIntercept = null)
            => GetRestResponse(httpClient, request, shouldIntercept, async content =>
            {
                string json = await content.ReadAsStringAsync().ConfigureAwait(false);
                return string.IsNullOrWhiteSpace(json) ? default : JsonConvert.DeserializeObject<T>(json);
            });

        /// <summary>
        /// Like the generic form, but Result is the body itself, copied into memory.
        /// </summary>
        internal static Task<JsonRestResponse<Stream>> GetRestResponseFromJson(HttpClient httpClient, HttpRequestMessage request, Func<HttpResponseMessage, JsonRestResponse<Stream>, Task<bool>> shouldIntercept = null)
            => GetRestResponse<Stream>(httpClient, request, shouldIntercept, async content =>
            {
                var body = new MemoryStream();
                await content.CopyToAsync(body).ConfigureAwait(false);
                body.Position = 0;
                return body;
            });

        private static async Task<JsonRestResponse<T>> GetRestResponse<T>(HttpClient httpClient, HttpRequestMessage request, Func<HttpResponseMessage, JsonRestResponse<T>, Task<bool>> shouldIntercept, Func<HttpContent, Task<T>> readResult)
        {
            using HttpResponseMessage response = await httpClient.SendAsync(request).ConfigureAwait(false);
            var restResponse = new JsonRestResponse<T> { Status = response.StatusCode };
            if (response.IsSuccessStatusCode)
            {
                restResponse.Result = await readResult(response.Content).ConfigureAwait(false);
                return restResponse;
            }
            restResponse.Error = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (shouldIntercept != null && await shouldIntercept(response, restResponse).ConfigureAwait(false))
                return restResponse;
            throw new HttpRequestException($"{request.RequestUri} answered {(int)response.StatusCode}", null, response.StatusCode);
        }

        /// <summary>
        /// Sends a request to the app's back-end and reads its envelope; Result is the envelope's
        /// "result". A request that gets no answer returns a response with status 0 and the
        /// failure in Error.
        /// </summary>
        internal static async Task<RestResponse<T>> ResolveRequestAsRestResponse<T>(HttpClient httpClient, HttpRequestMessage request)
        {
            var restResponse = new RestResponse<T>();
            JToken result = await ResolveEnvelope(httpClient, request, restResponse).ConfigureAwait(false);
            try
            {
                if (result != null && result.Type != JTokenType.Null)
                    restResponse.Result = result.ToObject<T>();
            }
            catch (JsonException e)
            {
                restResponse.Error ??= e.Message;
            }
            return restResponse;
        }

        internal static async Task<RestResponse> ResolveRequestAsRestResponse(HttpClient httpClient, HttpRequestMessage request)
        {
            var restResponse = new RestResponse();
            await ResolveEnvelope(httpClient, request, restResponse).ConfigureAwait(false);
            return restResponse;
        }

        private static async Task<JToken> ResolveEnvelope(HttpClient httpClient, HttpRequestMessage request, RestResponse restResponse)
        {
            string body;
            try
            {
                restResponse.Response = await httpClient.SendAsync(request).ConfigureAwait(false);
                restResponse.Status = restResponse.Response.StatusCode;
                body = await restResponse.Response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
            {
                restResponse.Error = e.Message;
                return null;
            }
            if (string.IsNullOrWhiteSpace(body))
                return null;
            try
            {
                JToken token = JToken.Parse(body);
                if (token is not JObject)
                    return token;
                Envelope envelope = token.ToObject<Envelope>();
                restResponse.Message = envelope.Message;
                restResponse.Error = envelope.Error;
                restResponse.ActionRequiredCode = envelope.ActionRequiredCode;
                return envelope.Result;
            }
            catch (JsonException)
            {
                // Not an envelope (e.g. a proxy's error page): keep the text as the error.
                if (!restResponse.IsSuccessStatusCode)
                    restResponse.Error = body;
                return null;
            }
        }

        /// <summary>
        /// Sends the request and reports whether it succeeded and how long it took. Failures to
        /// connect are thrown.
        /// </summary>
        internal static async Task<(bool IsSuccess, TimeSpan Elapsed)> SendTestRequestAndBench(HttpClient httpClient, HttpRequestMessage request)
        {
            var stopwatch = Stopwatch.StartNew();
            using HttpResponseMessage response = await httpClient.SendAsync(request).ConfigureAwait(false);
            return (response.IsSuccessStatusCode, stopwatch.Elapsed);
        }

        /// <summary>
        /// POSTs <paramref name="item"/> as JSON with the app's client and User-Agent. With
        /// <paramref name="ensureSuccessStatusCode"/>, an error status is thrown as
        /// HttpRequestException instead of returned.
        /// </summary>
        internal static async Task<DisposableResponseStream> PostItemToURL<T>(Uri uri, T item, bool ensureSuccessStatusCode)
        {
            using HttpRequestMessage request = appInfo.GetHttpRequestTo(uri);
            request.Method = HttpMethod.Post;
            request.Content = new StringContent(JsonConvert.SerializeObject(item), Encoding.UTF8, "application/json");
            DisposableResponseStream result = await SendAsync(appInfo.HttpClient, request).ConfigureAwait(false);
            if (ensureSuccessStatusCode && !result.Response.IsSuccessStatusCode)
            {
                result.Dispose();
                throw new HttpRequestException($"{uri} answered {(int)result.Response.StatusCode}", null, result.Response.StatusCode);
            }
            return result;
        }
    }
}
