/*
 * Ratings as single-bit flags that combine; Unknown is zero, no bits.
 */
using System;

namespace DalbeNia.Booru.Enums
{
    [Flags]
    enum Rating
    {
        Unknown       = 0b_0_000,
        Safe          = 0b_0_001,
        Questionable  = 0b_0_010,
        Explicit      = 0b_0_100
    }
}
