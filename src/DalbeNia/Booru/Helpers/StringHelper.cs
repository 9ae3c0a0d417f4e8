/*
 * URL-encodes a search string but keeps the operator characters : > < ~ { } readable, optionally
 * turning spaces into underscores first.
 */
using System;
using System.Net;

namespace DalbeNia.Booru.Helpers
{
    public static class StringHelper
    {
        internal static string UrlEncodeAndEscapeOperators(string url, bool spacesToUnderscore)
        {
            if (spacesToUnderscore)
                url = url.Replace(" ", "_");

            url = WebUtility.UrlEncode(url).Replace("%3A", ":").Replace("%3E", ">").Replace("%3C", "<")
                                                           .Replace("%7E", "~").Replace("%7B", "{").Replace("%7D", "}");

            // Puts spaces back around ~, so "a b ~ c" ends as "a_b ~ c".
            if (spacesToUnderscore)
                url = url.Replace("_~_", " ~ ");

            return url;
        }
    }
}
