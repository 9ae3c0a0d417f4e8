using System;

namespace DalbeNia.Services
{
    internal static class RandomGenerator
    {
        /// <summary>
        /// Returns a random number from <paramref name="minInclusive"/> up to, but not including,
        /// <paramref name="maxExclusive"/>.
        /// </summary>
        internal static int GetRandom(int minInclusive, int maxExclusive) => Random.Shared.Next(minInclusive, maxExclusive);
    }
}
