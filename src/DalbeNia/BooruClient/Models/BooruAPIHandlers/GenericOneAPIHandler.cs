using System;
using Newtonsoft.Json;
using DalbeNia.BooruClient.Enums;

namespace DalbeNia.BooruClient.Models.BooruAPIHandlers
{
    /// <summary>
    /// The Safebooru adapter for any site of the same kind (Gelbooru's "dapi" API at any host).
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class GenericOneAPIHandler : SafebooruAPIHandler
    {
        /// <summary>
        /// No host is named: the Safebooru adapter keeps its own.
        /// </summary>
        internal override (string, string)[] CompatibleFQDNs => Array.Empty<(string, string)>();

        protected override bool IsSafebooruOnly => false;
    }
}
