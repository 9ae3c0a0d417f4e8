using DalbeNia.AuthClient.Models;
using DalbeNia.AuthClient.Models.Requests;
using DalbeNia.AuthClient.Models.Responses;
using DalbeNia.AuthClient.Models.Settings;
using DalbeNia.Enums;
using DalbeNia.Interfaces.AppInfo;
using DalbeNia.Models;
using DalbeNia.Services;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace DalbeNia.AuthClient.Services
{
    /// <summary>
    /// Signs the user in and out of the service and keeps the tokens. Requests go to
    /// <c>{ApiUrl}/auth</c>; all but the captcha read the back-end envelope (see <see cref="Web"/>):
    /// <list type="bullet">
    /// <item>GET captcha → bare CaptchaResponse</item>
    /// <item>POST login, AuthenticateModel → Tokens (all three kinds)</item>
    /// <item>POST device (elevated token), {"deviceId"} → Tokens (app and session) bound to the device</item>
    /// <item>POST renew (app token), {} → Tokens (app and session)</item>
    /// <item>POST logout (session token), {}</item>
    /// </list>
    /// The app and session tokens are stored; the elevated one lives only in memory.
    /// </summary>
    internal class AuthManager
    {
        /// <summary>
        /// The tokens the service hands out, with their expiry (the keys of JwtCredentials, plus
        /// the elevated token's); null members leave the current token in place.
        /// </summary>
        private class Tokens
        {
            [JsonProperty("et")] public string ElevatedToken { get; set; }
            [JsonProperty("at")] public string AppToken { get; set; }
            [JsonProperty("aed")] public DateTime? AppTokenExpirationDate { get; set; }
            [JsonProperty("st")] public string SessionToken { get; set; }
            [JsonProperty("sted")] public DateTime? SessionTokenExpirationDate { get; set; }
        }

        private const string CredentialsFileName = "___jc";

        private readonly IJwtAuthenticatedServiceAppInfo appInfo;
        private readonly string appName;
        private readonly bool rememberApp;
        private JwtCredentials credentials;
        private string elevatedToken;

        internal event Func<Task> LoggedIn;
        internal event Func<Task> RestoredSession;
        internal event Func<Task> LoggedOut;

        internal AuthManager(IJwtAuthenticatedServiceAppInfo appInfo, string appName, bool rememberApp)
        {
            this.appInfo = appInfo;
            this.appName = appName;
            this.rememberApp = rememberApp;
        }

        /// <summary>
        /// True after a sign-in with credentials, until sign-out or restart.
        /// </summary>
        internal bool HasElevatedPermissions => elevatedToken != null;

        private Uri AuthUri(string path) => new Uri(appInfo.ApiUrl + "/auth/" + path);

        /// <summary>
        /// Restores the stored session (renewing an expired session token) and raises
        /// RestoredSession; does nothing when no one is signed in.
        /// </summary>
        internal async Task LoadCredentials()
        {
            FilePresence presence = await SettingsManager.ExistsAsync(CredentialsFileName).ConfigureAwait(false);
            if (presence == FilePresence.NotFound)
                return;
            credentials = await SettingsManager.TryLoadingJson<JwtCredentials>(CredentialsFileName, presence, CompressionAlgorithm.GZip).ConfigureAwait(false);
            if (credentials?.AppToken == null)
                return;
            appInfo.SetJwtAuthenticationCredentials(null, credentials.AppToken, credentials.SessionToken);
            if (!(credentials.SessionTokenExpirationDate?.ToUniversalTime() > DateTime.UtcNow))
                await PermissionsChangedRenewCredentials(JwtTokenKind.App).ConfigureAwait(false);
            await Raise(RestoredSession).ConfigureAwait(false);
        }

        /// <summary>
        /// A new captcha, or null when none could be had.
        /// </summary>
        internal async Task<CaptchaResponse> GetCaptcha()
        {
            try
            {
                using HttpRequestMessage request = appInfo.GetHttpRequestTo(AuthUri("captcha"));
                return await Web.GetURLJsonAs<CaptchaResponse>(appInfo.HttpClient, request).ConfigureAwait(false);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Signs in with elevated permissions; on success the tokens are stored and LoggedIn is
        /// raised (and awaited) before this returns.
        /// </summary>
        internal async Task<LoginAttemptResult> TryLoggingInWithCredentials(string username, string password, bool rememberMe, string captchaKey, string captchaText)
        {
            var model = new AuthenticateModel
            {
                EmailAddress = username,
                Password = password,
                RememberMe = rememberMe,
                App = appName,
                RememberApp = rememberApp,
                IsElevated = true,
                CaptchaKey = captchaKey,
                CaptchaText = captchaText
            };
            using HttpRequestMessage request = appInfo.GetHttpRequestTo(AuthUri("login"));
            request.Method = HttpMethod.Post;
            request.Content = new StringContent(JsonConvert.SerializeObject(model), Encoding.UTF8, "application/json");
            using RestResponse<Tokens> response = await Web.ResolveRequestAsRestResponse<Tokens>(appInfo.HttpClient, request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode || response.Result?.SessionToken == null)
            {
                return new LoginAttemptResult
                {
                    ErrorMessage = response.Error ?? response.Message ?? (response.Status == 0 ? "Could not reach the server." : $"Sign-in failed ({(int)response.Status}).")
                };
            }
            credentials = null;
            await Apply(response.Result).ConfigureAwait(false);
            await Raise(LoggedIn).ConfigureAwait(false);
            return new LoginAttemptResult { IsSuccessful = true };
        }

        /// <summary>
        /// Swaps the session for one bound to the given device (needs elevated permissions).
        /// </summary>
        internal async Task<bool> TryLoggingInWithDeviceAsync(long deviceId)
        {
            if (!HasElevatedPermissions)
                return false;
            using HttpRequestMessage request = appInfo.PostAuthenticatedHttpRequestTo(AuthUri("device"), new { deviceId }, JwtTokenKind.Elevated);
            return await RenewAsync(request).ConfigureAwait(false);
        }

        /// <summary>
        /// Gets fresh app and session tokens with the token of the given kind (so that they carry
        /// the account's current permissions) and stores them. False when the service refused.
        /// </summary>
        internal async Task<bool> PermissionsChangedRenewCredentials(JwtTokenKind tokenKind)
        {
            using HttpRequestMessage request = appInfo.PostAuthenticatedHttpRequestTo(AuthUri("renew"), new object(), tokenKind);
            return await RenewAsync(request).ConfigureAwait(false);
        }

        private async Task<bool> RenewAsync(HttpRequestMessage request)
        {
            using RestResponse<Tokens> response = await Web.ResolveRequestAsRestResponse<Tokens>(appInfo.HttpClient, request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode || response.Result?.SessionToken == null)
                return false;
            await Apply(response.Result).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Tells the service (if it can be reached), forgets every token and raises LoggedOut.
        /// </summary>
        internal async Task TryLoggingOut()
        {
            if (appInfo.AuthenticationTypeSet != AuthenticationType.None)
            {
                using HttpRequestMessage request = appInfo.PostAuthenticatedHttpRequestTo(AuthUri("logout"), new object(), JwtTokenKind.Session);
                using RestResponse response = await Web.ResolveRequestAsRestResponse(appInfo.HttpClient, request).ConfigureAwait(false);
            }
            credentials = null;
            elevatedToken = null;
            appInfo.SetJwtAuthenticationCredentials(null, null, null);
            await SettingsManager.ForceDeleteAsync(CredentialsFileName).ConfigureAwait(false);
            await Raise(LoggedOut).ConfigureAwait(false);
        }

        private async Task Apply(Tokens tokens)
        {
            credentials ??= new JwtCredentials();
            elevatedToken = tokens.ElevatedToken ?? elevatedToken;
            credentials.AppToken = tokens.AppToken ?? credentials.AppToken;
            credentials.AppTokenExpirationDate = tokens.AppTokenExpirationDate ?? credentials.AppTokenExpirationDate;
            credentials.SessionToken = tokens.SessionToken;
            credentials.SessionTokenExpirationDate = tokens.SessionTokenExpirationDate;
            appInfo.SetJwtAuthenticationCredentials(elevatedToken, credentials.AppToken, credentials.SessionToken);
            await SettingsManager.TrySavingJson(credentials, CredentialsFileName, CompressionAlgorithm.GZip).ConfigureAwait(false);
        }

        private static async Task Raise(Func<Task> handlers)
        {
            if (handlers == null)
                return;
            foreach (Func<Task> handler in handlers.GetInvocationList())
                await handler().ConfigureAwait(false);
        }
    }
}
