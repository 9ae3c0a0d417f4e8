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
        SafetyFilterOnly = 8,
        AllPlusUgly = All | 16
    }
}
