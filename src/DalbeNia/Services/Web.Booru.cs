using DalbeNia.BooruClient.Models.Settings;
using System.Net;
using System.Net.Http;

namespace DalbeNia.Services
{
    internal static partial class Web
    {
        /// <summary>
        /// A client for one booru profile's requests: decompresses replies, carries the app's
        /// User-Agent and, unless <paramref name="useCookies"/> is false, keeps the site's cookies.
        /// </summary>
        internal static HttpClient GetNewHttpClient(BooruProfile profile, bool useCookies = true)
        {
            var httpClient = new HttpClient(new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.All,
                UseCookies = useCookies
            });
            if (appInfo?.UserAgent != null)
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", appInfo.UserAgent);
            return httpClient;
        }
    }
}
