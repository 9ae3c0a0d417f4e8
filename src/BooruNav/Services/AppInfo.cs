/*
 * Supplies the app's name, site address and API address to the DalbeNia base class, and chooses
 * between a canonical and a fallback API address at run time. RevalidateEndpoints probes a status
 * route on both addresses at once and sets the TryingWithFallback flag. ApiUrl reads that flag on
 * each access, so it gives the canonical address until a revalidation picks the fallback. Both
 * methods are also reachable through DalbeNia interfaces.
 */
using DalbeNia.Services;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace BooruNav.Services
{
    class AppInfo : DalbeNia.Models.BaseAuthenticatedAppInfo, DalbeNia.Interfaces.AppInfo.IHighAvailabilityServiceAppInfo, DalbeNia.Interfaces.AppInfo.IDynamicUserAgentNetAppInfo
    {
        /// <summary>
        /// False means ApiUrl uses the canonical route. Only RevalidateEndpoints changes it.
        /// </summary>
        private bool TryingWithFallback = false;

        /// <summary>
        /// With ads removed and an empty suffix this gives "Booru Nav Z". The suffix adds a space
        /// and its text only when AppVersionSuffix is not blank.
        /// </summary>
        internal override string AppName => "Booru Nav" + ((State.IAPManager?.IsAdFree ?? false) ? " Z" : "") + (!string.IsNullOrWhiteSpace(AppVersionSuffix) ? " " + AppVersionSuffix : "");

        internal override string AppVersionSuffix => "";

        internal override string ApiUrl => TryingWithFallback ? FallbackAPIRoute : CanonicalAPIRoute;

        // The back-end's addresses are settings: environment variables that default to the
        // service's own addresses, so runs and tests can point them at this machine.
        internal override string SiteUrl => Environment.GetEnvironmentVariable("BOORUNAV_SITE_URL") ?? "https://service.example/";

        private static string FallbackAPIRoute => Environment.GetEnvironmentVariable("BOORUNAV_FALLBACK_API_URL") ?? "https://maintenance.service.example/api";

        private static string CanonicalAPIRoute => Environment.GetEnvironmentVariable("BOORUNAV_API_URL") ?? "https://service.example/api";

        internal async Task RevalidateEndpoints()
        {
            DateTime startTime = DateTime.Now;
            using var requestA = GetInsecureHttpRequestTo(new Uri(CanonicalAPIRoute + "/booru-nav/status"));
            using var requestB = GetInsecureHttpRequestTo(new Uri(FallbackAPIRoute + "/booru-nav/status"));

            // Both probes start together and neither is awaited directly. The loops below poll the
            // task states instead.
            var tlsPrewarmA = Web.SendTestRequestAndBench(HttpClient, requestA);
            var tlsPrewarmB = Web.SendTestRequestAndBench(HttpClient, requestB);

            // Waits for the first probe to succeed, for both to end, or for 7 seconds, whichever
            // comes first; a probe answering with a failure status has not succeeded.
            while (!(tlsPrewarmA.IsCompletedSuccessfully && tlsPrewarmA.Result.Item1) && !(tlsPrewarmB.IsCompletedSuccessfully && tlsPrewarmB.Result.Item1) && !(tlsPrewarmA.IsCompleted && tlsPrewarmB.IsCompleted) && DateTime.Now < startTime.AddSeconds(7))
                await Task.Delay(5);

            // Thrown when neither probe finished without faulting, which includes the case where
            // both faulted.
            if (!tlsPrewarmA.IsCompletedSuccessfully && !tlsPrewarmB.IsCompletedSuccessfully)
                throw new TimeoutException("Timeout when attempting connection, try with a different connection or contact us for support.");

            var firstTestEndTime = DateTime.Now;

            // Gives the canonical probe extra time equal to the first phase's length, at least 40
            // ms, so a slightly slower canonical still wins. A 300 ms first phase allows 300 ms
            // more, and a 10 ms phase allows 40 ms.
            while (!tlsPrewarmA.IsCompleted && !tlsPrewarmA.IsFaulted && !tlsPrewarmA.IsCanceled && DateTime.Now < firstTestEndTime.AddMilliseconds(Math.Max((firstTestEndTime - startTime).TotalMilliseconds, 40d)))
                await Task.Delay(5);

            // Canonical is chosen whenever its probe reported success, and fallback only
            // otherwise. Failing both, A's fault is rethrown before B's.
            if (tlsPrewarmA.IsCompletedSuccessfully && tlsPrewarmA.Result.Item1)
                TryingWithFallback = false;
            else if (tlsPrewarmB.IsCompletedSuccessfully && tlsPrewarmB.Result.Item1)
                TryingWithFallback = true;
            else if (tlsPrewarmA.IsFaulted)
                throw tlsPrewarmA.Exception;
            else if (tlsPrewarmB.IsFaulted)
                throw tlsPrewarmB.Exception;
            else
                throw new TaskCanceledException("The connection test failed unexpectedly.");
        }

        /// <summary>
        /// Forwards the interface call to the internal method, so both entry points set the same
        /// flag.
        /// </summary>
        Task DalbeNia.Interfaces.AppInfo.IHighAvailabilityServiceAppInfo.RevalidateEndpoints() => RevalidateEndpoints();

        internal void UpdateUserAgent()
        {
            userAgent = null;
            userAgentHeader = null;
        }

        /// <summary>
        /// Forwards the interface call to the internal UpdateUserAgent.
        /// </summary>
        void DalbeNia.Interfaces.AppInfo.IDynamicUserAgentNetAppInfo.UpdateUserAgent() => UpdateUserAgent();
    }
}
