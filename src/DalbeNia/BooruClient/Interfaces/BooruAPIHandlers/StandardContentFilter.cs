using System;

namespace DalbeNia.BooruClient.Interfaces.BooruAPIHandlers
{
    /// <summary>
    /// Enum to determine which content rating, if any,
    /// should be included in the search result.
    /// </summary>
    [Flags]
    public enum StandardContentFilter
    {
        None = 0,
        Safe = 1,
        Questionable = 2,
        Explicit = 4,
        /// <summary>
        /// A new rating bit must also be added here, or All will not include it.
        /// </summary>
        All = Safe | Questionable | Explicit, //7
        /// <summary>
        /// Only what the safety filter lets through; a site that cannot ask for ratings shows
        /// nothing with it.
        /// </summary>
        SafetyFilterOnly = 8,
        /// <summary>
        /// Every rating and the content above them, so it orders after All.
        /// </summary>
        AllPlusUgly = All | SafetyFilterOnly //15
    }
}
