/*
 * Defines combinable Danbooru rating flags and the interfaces through which a handler yields a
 * rating tag; the Danbooru variant also holds a settable filter.
 */
using Newtonsoft.Json;
using System;

namespace DalbeNia.BooruClient.Interfaces.BooruAPIHandlers
{
    /// <summary>
    /// Each rating is one bit, so they combine: Sensitive|General is 9, and All is 15, every bit
    /// set.
    /// </summary>
    [Flags]
    public enum DanbooruContentFilter { None = 0b0_0000, Sensitive = 0b0_0001, Questionable = 0b0_0010, Explicit = 0b0_0100, General = 0b0_1000, All = 0b0_1111 }

    [JsonObject(MemberSerialization.OptIn)]
    internal interface IContentFilterableAPIHandler
    {
        string GetRatingTag();
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal interface IDanbooruContentFilterableAPIHandler : IContentFilterableAPIHandler
    {
        DanbooruContentFilter DanbooruContentFilter { get; set; }
    }
}
