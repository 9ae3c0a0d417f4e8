using System;

namespace DalbeNia.Booru.Helpers
{
    public static class WildcardMatchHelper
    {
        public static bool IsMatch(string textToFilter, string wildcardFilter)
        {
            // Empty text or an empty pattern never matches.
            if (String.IsNullOrEmpty(textToFilter) || String.IsNullOrEmpty(wildcardFilter))
                return false;

            // 1. Split by wildcards
            // 1.5 Check for existing wildcards at start and end
            bool hasNoWildcardAtStart = (wildcardFilter[0] != '*');
            bool hasNoWildcardAtEnd = (wildcardFilter[wildcardFilter.Length - 1] != '*');

            // Outer '*' are stripped and empty pieces dropped, so "*" alone leaves no pieces and
            // matches any non-empty text.
            string[] filters = wildcardFilter.Substring(hasNoWildcardAtStart ? 0 : 1, Math.Max(0, wildcardFilter.Length - ((hasNoWildcardAtStart ? 0 : 1) + (hasNoWildcardAtEnd ? 0 : 1)))).Split('*', StringSplitOptions.RemoveEmptyEntries);

            // Special Cast: *sdg* || sdgf*sdf*sdfsdf*sdg* || ...; filters.Length = 1; check: if it has start wildcard and end wildcard
            //               -> but since it's a super-simple wildcard input, just check for input
            if (filters.Length == 1 && hasNoWildcardAtStart && hasNoWildcardAtEnd)
                return textToFilter.Equals(wildcardFilter); // yeah - since it's a wildcard thing, let's just "search" normally

            // 2. Search for sub string(s)
            int indexText = 0;
            for (int indexWildcard = 0; indexWildcard < filters.Length; indexWildcard++)
            {
                // a) the filter has no wildcard on start -> check if first string starts with the first filter input
                if ((indexWildcard == 0) && hasNoWildcardAtStart && !textToFilter.StartsWith(filters[indexWildcard]))
                    return false;

                // b) the filter has no wildcard on end -> check if the last string ends with the last filter input
                if ((indexWildcard == filters.Length - 1) && hasNoWildcardAtEnd && !textToFilter.EndsWith(filters[indexWildcard]))
                    return false;

                // The search resumes after the previous match, so pieces must occur in order
                // without overlap. "a*a" rejects "a" although "a" starts and ends with "a".
                indexText = textToFilter.IndexOf(filters[indexWildcard], indexText);
                if (indexText == -1)
                    return false;

                indexText += filters[indexWildcard].Length;
            }

            return true;
        }
    }
}
