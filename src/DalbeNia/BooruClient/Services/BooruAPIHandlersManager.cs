/*
 * Picks the API handler for a booru site and builds the profile that goes with it. A
 * name-to-factory map is the single source of handlers. ExistingBooruAPIHandlers lazily turns that
 * map into one instance per entry, ordered by quality, and both selection methods read from it.
 * GetBooruAPIHandlerForFQDN selects a handler statically by matching host names, while
 * TestBooruAPIHandlersForFQDN probes live by requesting the first page of posts over https, then
 * http. Both selection methods write the chosen host and protocols back into the profile they are
 * given, and they return a fresh handler instance rather than a shared one.
 */
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Models;
using DalbeNia.BooruClient.Models.BooruAPIHandlers;
using DalbeNia.BooruClient.Models.Settings;
using DalbeNia.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DalbeNia.BooruClient.Services
{
    internal static class BooruAPIHandlersManager
    {

        #region Private Fields

        /// <summary>
        /// Each factory call creates a new handler. "Gelbooru" and "GenericOne" build the same
        /// type, so deriving a name from the type gives "GenericOne" for both keys.
        /// </summary>
        private static Dictionary<string, Func<BooruAPIHandler>> APIMappings = new Dictionary<string, Func<BooruAPIHandler>>()
        {
            { "BooruOrgHTML", () => new BooruOrgHTMLAPIHandler() },
            { "BooruUsHTML", () => new BooruUsHTMLAPIHandler() },
            { "Cure", () => new CureAPIHandler() },
            { "Cursor", () => new CursorAPIHandler() },
            { "Danbooru", () => new DanbooruAPIHandler() },
            { "DanbooruEx", () => new DanbooruExAPIHandler() },
            { "Derpibooru", () => new DerpibooruAPIHandler() },
            { "E621", () => new E621APIHandler() },
            { "E621v2", () => new E621v2APIHandler() },
            { "Gelbooru", () => new GenericOneAPIHandler() },
            { "GenericOne", () => new GenericOneAPIHandler() },
            { "IBSearch", () => new IBSearchAPIHandler() },
            { "Konachan", () => new KonachanAPIHandler() },
            { "Rails", () => new RailsAPIHandler() },
            { "Safebooru", () => new SafebooruAPIHandler() },
            { "Shimmie2HTML", () => new Shimmie2HTMLAPIHandler() }
        };

        /// <summary>
        /// Stays null until the property is first read and is then reused for the life of the
        /// process.
        /// </summary>
        private static IEnumerable<BooruAPIHandler> existingBooruAPIHandlers;
        /// <summary>
        /// Temporary profiles keyed by host name; every access locks on the dictionary itself.
        /// </summary>
        private static Dictionary<string, BooruProfile> _temporaryProfiles = new Dictionary<string, BooruProfile>();

        #endregion Private Fields


        #region Internal Method

        /// <summary>
        /// Compares the hint with each key's MD5 checksum after HexToB64 conversion, recomputing it
        /// for every key on each call. Returns null when no key matches.
        /// </summary>
        internal static string GetBooruAPIHandlerNameFromHint(string hint)
        {
            foreach (var apiHandlerName in APIMappings.Keys)
                if (ChecksumHelper.HexToB64(ChecksumHelper.GetChecksumFor(apiHandlerName, DalbeNia.Enums.ChecksumAlgorithm.MD5)) == hint)
                    return apiHandlerName;

            return null;
        }

        /// <summary>
        /// An unknown name returns a SafebooruAPIHandler instead of null. A null name throws,
        /// because Dictionary rejects null keys.
        /// </summary>
        internal static BooruAPIHandler GetBooruAPIHandlerObjectFor(string apiHandlerName)
        {
            if (APIMappings.TryGetValue(apiHandlerName, out var handlerGetter))
                return handlerGetter();

            return new SafebooruAPIHandler();
        }

        /// <summary>
        /// Accepts either "Danbooru" or "DanbooruAPIHandler", since every "APIHandler" substring is
        /// removed. An instance is created only so its type can be read; unknown names give
        /// SafebooruAPIHandler's type.
        /// </summary>
        internal static Type GetBooruAPIHandlerTypeFor(string apiHandlerName)
            => GetBooruAPIHandlerObjectFor(apiHandlerName.Replace("APIHandler", "")).GetType();

        /// <summary>
        /// Reverses the naming convention, so E621v2APIHandler becomes "E621v2".
        /// </summary>
        internal static string GetBooruAPIHandlerNameFor(BooruAPIHandler booruAPIHandler)
            => booruAPIHandler.GetType().Name.Replace("APIHandler", "");

        internal static IEnumerable<BooruAPIHandler> ExistingBooruAPIHandlers
        {
            get
            {
                if (existingBooruAPIHandlers == null)
                {
                    var handlers = new List<BooruAPIHandler>();

                    foreach (var apiHandlerGetter in APIMappings.Values)
                        handlers.Add(apiHandlerGetter());

                    // OrderByDescending is deferred, so the cached value is a query over one fixed
                    // list. Each enumeration sorts the same instances again.
                    existingBooruAPIHandlers = handlers.OrderByDescending(x => x.APIHandlerQualityLevel);
                }

                return existingBooruAPIHandlers;
            }
        }

        /// <summary>
        /// Runs two passes over the handlers in descending quality order: exact host matches first,
        /// then suffix matches. Returns null when neither pass finds a match.
        /// </summary>
        internal static BooruAPIHandler GetBooruAPIHandlerForFQDN(string fqdn, BooruProfile originalBooruProfile)
        {
            BooruAPIHandler mostCompatible = null;

            var testingProfile = new BooruProfile()
            {
                FQDN = originalBooruProfile.FQDN,
                Name = originalBooruProfile.Name,
                Protocols = originalBooruProfile.Protocols,
                BooruAPIHandler = originalBooruProfile.BooruAPIHandler
            };

            // The exact-match pass covers every handler before any suffix match is considered.
            foreach (var handler in ExistingBooruAPIHandlers)
            {
                // Check for exactly equal FQDNs
                var compatibleFQDNs = handler.CompatibleFQDNs.Where(compatibleFQDN => compatibleFQDN.Item1.Equals(fqdn));

                // mostCompatible is still null in this pass, so the first matching handler, which
                // is the highest in quality order, is returned at once. The profile's protocols
                // are the distinct schemes of that handler's matching entries.
                if (compatibleFQDNs.Count() > 0)
                {
                    originalBooruProfile.FQDN = compatibleFQDNs.First().Item1;
                    originalBooruProfile.Protocols = compatibleFQDNs.Select(compatibleFQDN => compatibleFQDN.Item2).Distinct().ToList();

                    var handlerType = handler.GetType();
                    var newHandler = (BooruAPIHandler)Activator.CreateInstance(handlerType);

                    if (mostCompatible == null || mostCompatible.APIHandlerQualityLevel < newHandler.APIHandlerQualityLevel)
                        return newHandler;
                }
            }

            foreach (var handler in ExistingBooruAPIHandlers)
            {
                // Check for FQDNs that may end with any compatible FQDN, such as "sub.example.org" ends with "example.org"
                var compatibleFQDNs = handler.CompatibleFQDNs.Where(compatibleFQDN => fqdn.EndsWith(compatibleFQDN.Item1));

                // Strict "<" keeps the first of several equally rated handlers. The profile keeps
                // the full queried host, not the shorter compatible suffix.
                if (compatibleFQDNs.Count() > 0)
                {
                    originalBooruProfile.FQDN = fqdn;
                    originalBooruProfile.Protocols = compatibleFQDNs.Select(compatibleFQDN => compatibleFQDN.Item2).Distinct().ToList();

                    var handlerType = handler.GetType();
                    var newHandler = (BooruAPIHandler)Activator.CreateInstance(handlerType);

                    if (mostCompatible == null || mostCompatible.APIHandlerQualityLevel < newHandler.APIHandlerQualityLevel)
                        mostCompatible = newHandler;
                }
            }

            return mostCompatible;
        }

        /// <summary>
        /// Here the hint is a plain key of the mapping, not a hashed hint. Errors are recorded only
        /// when a hint is given; in that case the first error is rethrown if no handler succeeds.
        /// Without a hint, failure returns null. Cancellation is checked only at entry and after
        /// each protocol round, and it is not passed to the requests.
        /// </summary>
        internal static async Task<BooruAPIHandler> TestBooruAPIHandlersForFQDN(string fqdn, BooruProfile originalBooruProfile, CancellationToken ct = default, string hint = null)
        {
            BooruAPIHandler mostCompatible = null;
            Exception exception = null;

            if (ct.IsCancellationRequested)
                return mostCompatible;

            // A copy is used so that probing does not change the caller's profile until a handler
            // succeeds.
            var testingProfile = new BooruProfile()
            {
                IsTestProfile = true,
                FQDN = originalBooruProfile.FQDN,
                Name = originalBooruProfile.Name,
                Protocols = originalBooruProfile.Protocols?.ToList(),
                BooruAPIHandler = originalBooruProfile.BooruAPIHandler
            };

            var tempSettingsSet = new BooruNav.Models.Settings.SettingsSet();

            // Tries https first. The loop stops after the first protocol round that finds any
            // working handler, so http is only probed when https fails for all handlers.
            for (int protocolIndex = 0; protocolIndex < 2; protocolIndex++)
            {
                var testingProtocol = protocolIndex == 0 ? "https" : "http";

                // If the hint matches no key, the sequence is empty, nothing is probed and the
                // result is null.
                var testingHandlers = hint != null
                    ? APIMappings.Where(x => string.Equals(x.Key, hint)).Select(x => x.Value())
                    : ExistingBooruAPIHandlers;

                foreach (var handler in testingHandlers)
                {
                    // Skips handlers that cannot beat the current best, avoiding useless network
                    // requests.
                    if (mostCompatible == null || mostCompatible.APIHandlerQualityLevel < handler.APIHandlerQualityLevel)
                    {
                        try
                        {
                            handler.Initialize(tempSettingsSet, testingProfile);
                            // The protocol list is replaced after Initialize, so the single
                            // protocol under test is in place before GetPostsAt runs.
                            testingProfile.Protocols.Clear();
                            testingProfile.Protocols.Add(testingProtocol);

                            var postResult = await handler.GetPostsAt(0, false);

                            if (postResult.ResponseType != ResponseType.Correct)
                            {
                                if (hint != null && exception == null)
                                    exception = postResult.Exception;
                            }
                            else
                            {
                                originalBooruProfile.FQDN = fqdn;
                                originalBooruProfile.Protocols = new List<string>() { testingProtocol };

                                // Returns a fresh instance built through the name round trip
                                // rather than the probed one, which has already been initialized
                                // against the throwaway settings.
                                var newHandler = GetBooruAPIHandlerObjectFor(GetBooruAPIHandlerNameFor(handler));

                                if (mostCompatible == null || (mostCompatible.APIHandlerQualityLevel < newHandler.APIHandlerQualityLevel))
                                    mostCompatible = newHandler;
                            }
                        }
                        catch (Exception ex)
                        {
                            if (hint != null && exception == null)
                                exception = ex;
                        }
                    }
                }

                if (ct.IsCancellationRequested || mostCompatible != null)
                    break;
            }

            if (mostCompatible != null)
                testingProfile.IsTestProfile = false;
            else if (exception != null)
                throw exception;

            return mostCompatible;
        }

        /// <summary>
        /// Checks the cache under the lock, builds the profile outside it, then checks again before
        /// adding. Concurrent callers for the same host therefore get one shared instance, and a
        /// losing builder's profile is dropped. A null Fqdn throws, because Dictionary rejects null
        /// keys.
        /// </summary>
        internal static BooruProfile GetTemporaryProfileFor(BooruReference reference)
        {
            BooruProfile result;

            lock (_temporaryProfiles)
                if (_temporaryProfiles.TryGetValue(reference.Fqdn, out result))
                    return result;

            result = new BooruProfile()
            {
                Name = reference.Name,
                FQDN = reference.Fqdn,
            };
            result.BooruAPIHandler = new GenericOneAPIHandler();
            // Initialized with null settings, so this profile's handler has no settings set.
            result.BooruAPIHandler.Initialize(null, result);

            lock (_temporaryProfiles)
            {
                if (_temporaryProfiles.TryGetValue(reference.Fqdn, out var existing))
                    return existing;
                _temporaryProfiles.Add(reference.Fqdn, result);
            }
            return result;
        }

        #endregion Internal Method

    }
}
