using System;

namespace DalbeNia.BooruClient.Interfaces.BooruAPIHandlers
{
    /// <summary>
    /// Enum to determine which content rating, if any,
    /// should be included in the search result.
    /// </summary>
    [Flags]
    public enum DerpibooruContentFilter
    {
        /// <summary>
        /// None is zero, so an unset filter includes no rating.
        /// </summary>
        None = 0,
        Safe = 1,
        Questionable = 2,
        Suggestive = 4,
        Explicit = 8,
        Semi_grimdark = 16,
        Grimdark = 32,
        Grotesque = 64
    }
}
