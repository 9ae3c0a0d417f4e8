using Android.Content;
using DalbeNia.Enums;
using DalbeNia.Helpers;
using DalbeNia.Interfaces.AppInfo;
using DalbeNia.Services;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace DalbeNia.Models
{
    /// <summary>
    /// App info for a program that uses one service API signed in with JSON Web Tokens. The
    /// program supplies its name and addresses; requests built here carry its User-Agent and,
    /// when authenticated, "Authorization: Bearer" with the token of the asked kind.
    /// </summary>
    internal abstract class BaseAuthenticatedAppInfo : IAppInfo, IJwtAuthenticatedServiceAppInfo
    {
        internal abstract string AppName { get; }
        internal abstract string AppVersionSuffix { get; }
        internal abstract string ApiUrl { get; }
        internal abstract string SiteUrl { get; }

        /// <summary>
        /// Cached User-Agent values; set to null to have them rebuilt (e.g. when AppName changes).
        /// </summary>
        protected string userAgent;
        protected string userAgentHeader;

        private HttpClient httpClient;
        private string elevatedToken;
        private string appToken;
        private string sessionToken;

        public HttpClient HttpClient => httpClient ??= new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.All });

        public string AppVersion => typeof(BaseAuthenticatedAppInfo).Assembly.GetName().Version.ToString(3);

        public string AppPlatform => "AND";

        public string AppNameWithoutSpaces => AppName.Replace(" ", string.Empty);

        /// <summary>
        /// Name and version, e.g. "BooruNav/1.0.0"
        /// </summary>
        public string UserAgent => userAgent ??= $"{AppNameWithoutSpaces}/{AppVersion}";

        private string UserAgentHeader => userAgentHeader ??= $"{UserAgent} ({AppPlatform})";

        /// <summary>
        /// JWT while a token is set, otherwise None.
        /// </summary>
        public AuthenticationType AuthenticationTypeSet => appToken != null || sessionToken != null || elevatedToken != null ? AuthenticationType.JWT : AuthenticationType.None;

        string IAppInfo.AppName => AppName;
        string IAppInfo.AppVersionSuffix => AppVersionSuffix;
        string IServiceAppInfo.ApiUrl => ApiUrl;
        Uri IServiceAppInfo.ApiUri => new Uri(ApiUrl);
        string IServiceAppInfo.SiteUrl => SiteUrl;
        Uri IServiceAppInfo.SiteUri => new Uri(SiteUrl);

        /// <summary>
        /// The MD5 (lowercase hex) of the device's Android ID.
        /// </summary>
        public string GetDeviceId(ContentResolver contentResolver)
            => ChecksumHelper.GetChecksumFor(Android.Provider.Settings.Secure.GetString(contentResolver, Android.Provider.Settings.Secure.AndroidId), ChecksumAlgorithm.MD5);

        public void SetJwtAuthenticationCredentials(string elevatedToken, string appToken, string sessionToken)
        {
            this.elevatedToken = elevatedToken;
            this.appToken = appToken;
            this.sessionToken = sessionToken;
        }

        public HttpRequestMessage GetHttpRequestTo(Uri uri)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.TryAddWithoutValidation("User-Agent", UserAgentHeader);
            return request;
        }

        /// <summary>
        /// A request that carries no credentials, for probing endpoints.
        /// </summary>
        protected HttpRequestMessage GetInsecureHttpRequestTo(Uri uri) => GetHttpRequestTo(uri);

        public HttpRequestMessage GetAuthenticatedHttpRequestTo(Uri uri, JwtTokenKind tokenKind)
        {
            HttpRequestMessage request = GetHttpRequestTo(uri);
            string token = tokenKind switch
            {
                JwtTokenKind.Elevated => elevatedToken,
                JwtTokenKind.App => appToken,
                _ => sessionToken
            };
            if (token != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return request;
        }

        public HttpRequestMessage PostAuthenticatedHttpRequestTo(Uri uri, object body, JwtTokenKind tokenKind)
        {
            HttpRequestMessage request = GetAuthenticatedHttpRequestTo(uri, tokenKind);
            request.Method = HttpMethod.Post;
            request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            return request;
        }

        /// <summary>
        /// Sends the request and returns its body whatever the status. A restricted request must
        /// go to the service's site (its host or a subdomain, same scheme).
        /// </summary>
        public Task<Web.DisposableResponseStream> ResolveHttpRequest(HttpRequestMessage request, bool restricted = false)
        {
            Uri site = new Uri(SiteUrl), target = request.RequestUri;
            if (restricted && (target.Scheme != site.Scheme || (target.Host != site.Host && !target.Host.EndsWith("." + site.Host))))
                throw new InvalidOperationException($"{target} is not on {site.Host}.");
            return Web.SendAsync(HttpClient, request);
        }

        public Task<T> ResolveHttpRequestAndParseJson<T>(HttpRequestMessage request) => Web.GetURLJsonAs<T>(HttpClient, request);
    }
}
