/*
 * Tag kinds as single-bit flags, so one value can hold several kinds and marks together.
 */
using System;

namespace DalbeNia.Booru.Enums
{
    [Flags]
    public enum TagType
    {
        /// <summary>
        /// Zero sets no bit, so HasFlag(Unknown) is true for any value.
        /// </summary>
        Unknown         = 0b_0_00000000000,
        General         = 0b_0_00000000001,
        Artist          = 0b_0_00000000010,
        Copyright       = 0b_0_00000000100,
        Character       = 0b_0_00000001000,
        Species         = 0b_0_00000010000,
        Questionable    = 0b_0_00000100000,
        UnknownI        = 0b_0_00001000000,
        Metadata        = 0b_0_00010000000,
        Rating          = 0b_0_00100000000,
        Selected        = 0b_0_01000000000,
        IsBlacklisted   = 0b_0_10000000000,
        /// <summary>
        /// Bit 11, value 2048; the underscores only group digits and leave values unchanged.
        /// </summary>
        InvalidPopularityWeight = 0b_1_00000000000,
        Aliased         = 0b_10_00000000000,
        NotIdentified   = 0b_100_00000000000
    }
}
