using System.Collections.Generic;

namespace DalbeNia.Helpers
{
    /// <summary>
    /// Keeps a list sorted and free of duplicates using binary search.
    /// </summary>
    internal static class ListHelper
    {
        /// <summary>
        /// Inserts <paramref name="value"/> at its sorted place; returns false when it is already there.
        /// </summary>
        internal static bool AddBValue<T>(this List<T> sortedList, T value)
        {
            int index = sortedList.BinarySearch(value);
            if (index >= 0)
                return false;
            sortedList.Insert(~index, value);
            return true;
        }

        /// <summary>
        /// Removes <paramref name="value"/> from the sorted list; returns false when it was not there.
        /// </summary>
        internal static bool RemoveBValue<T>(this List<T> sortedList, T value)
        {
            int index = sortedList.BinarySearch(value);
            if (index < 0)
                return false;
            sortedList.RemoveAt(index);
            return true;
        }
    }
}
