using DalbeNia.BooruClient.Models.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace DalbeNia.Services
{
    internal static partial class Web
    {
        /// <summary>
        /// A client for one booru profile's requests: decompresses replies, carries the app's
        /// User-Agent and, unless <paramref name="useCookies"/> is false, keeps the site's cookies.
        /// <para/>Requests to a host named in the setting BOORUNAV_HOST_MAP (an environment
        /// variable, e.g. "safebooru.org=http://127.0.0.1:18107", pairs separated by commas) go
        /// to the address given there instead, so runs and tests keep the sites the code names
        /// (such as the default Safebooru profile) on this machine. Unset, nothing is redirected.
        /// </summary>
        internal static HttpClient GetNewHttpClient(BooruProfile profile, bool useCookies = true)
        {
            HttpMessageHandler handler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.All,
                UseCookies = useCookies
            };
            Dictionary<string, Uri> hostMap = (Environment.GetEnvironmentVariable("BOORUNAV_HOST_MAP") ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(pair => pair.Split('=', 2))
                .ToDictionary(pair => pair[0], pair => new Uri(pair[1]), StringComparer.OrdinalIgnoreCase);
            if (hostMap.Count > 0)
                handler = new HostMapHandler(hostMap) { InnerHandler = handler };
            var httpClient = new HttpClient(handler);
            if (appInfo?.UserAgent != null)
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", appInfo.UserAgent);
            return httpClient;
        }

        private class HostMapHandler : DelegatingHandler
        {
            private readonly Dictionary<string, Uri> hostMap;

            internal HostMapHandler(Dictionary<string, Uri> hostMap)
            {
                this.hostMap = hostMap;
            }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                if (hostMap.TryGetValue(request.RequestUri.Host, out Uri target))
                    request.RequestUri = new UriBuilder(request.RequestUri) { Scheme = target.Scheme, Host = target.Host, Port = target.Port }.Uri;
                return base.SendAsync(request, cancellationToken);
            }
        }
    }
}
