/*
 * Handler for sites that refuse third-party access: it reports Bad quality, offers no compatible
 * host pairs and only Unknown tag types, and every post fetch throws, naming the profile's host.
 */
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Enums;

namespace DalbeNia.BooruClient.Models.BooruAPIHandlers
{
    [JsonObject(MemberSerialization.OptIn)]
    public class DeniedAPIHandler
        : BooruAPIHandler
    {
        internal override BooruAPIHandlerQualityLevel APIHandlerQualityLevel => BooruAPIHandlerQualityLevel.Bad;
        /// <summary>
        /// Builds a new empty array on each read.
        /// </summary>
        internal override (string, string)[] CompatibleFQDNs => new (string, string)[0];
        public override TagType SupportedTagTypes => TagType.Unknown;

        /// <summary>
        /// Throws for any page, page size or onlyPostIds value.
        /// </summary>
        protected override Task<ImageDataItem[]> DoGetPostsAt(int page, int itemsPerPage, bool onlyPostIds)
            => throw new Exception($"The owners of { BooruProfile.Fqdn } don't allow third-party apps (such as Booru Nav) to use their services.");

        public DeniedAPIHandler()
            => TagSuggestionsAttemptsRemaining = 9;
    }
}
