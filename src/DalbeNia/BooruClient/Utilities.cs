/*
 * Static helpers for booru content: completing URLs against a reference address, normalizing tag
 * names, mapping Danbooru category numbers or names onto TagType, and turning names into folder
 * names. GetCompleteURL holds the real logic; it builds an absolute address from a relative,
 * root-relative or scheme-relative one and returns null when any step throws.
 */
using DalbeNia.Booru.Enums;
using DalbeNia.BooruClient.Enums;
using System;
using System.Data.Common;
using System.IO;
using System.Linq;

namespace DalbeNia.BooruClient
{
    public static class Utilities
    {
        public static string ReplaceExtension(string url, string newExtension)
        {
            return Path.ChangeExtension(url, newExtension);
        }

        /// <summary>
        /// Input that is already absolute is returned as is, upgraded from http to https when the
        /// reference is https; switchToProtocol is not applied on that path.
        /// </summary>
        public static string GetCompleteURL(this string incompleteURL, string referenceURL, string switchToProtocol = null)
        {
            try
            {
                if (incompleteURL.StartsWith("http://") || incompleteURL.StartsWith("https://"))
                {
                    if (incompleteURL.StartsWith("http://") && referenceURL.StartsWith("https://"))
                        return "https://" + incompleteURL.Substring("http://".Length);
                    else
                        return incompleteURL;
                }

                string scheme = null;
                if (referenceURL.IndexOf("http://") != -1)
                {
                    scheme = "http://";
                }
                else if (referenceURL.IndexOf("https://") != -1)
                {
                    scheme = "https://";
                }

                string hostName = null;
                if (scheme != null)
                {
                    hostName = referenceURL.Substring(referenceURL.IndexOf(scheme) + scheme.Length);
                }
                string completeURL = incompleteURL;
                string workingCopyURL = incompleteURL;
                if (workingCopyURL.Contains(hostName) && workingCopyURL.IndexOf("//") != -1 && workingCopyURL.IndexOf("//") < workingCopyURL.IndexOf(hostName))
                {
                    workingCopyURL = workingCopyURL.Substring(workingCopyURL.IndexOf("//") + "//".Length);
                }
                // Drops text up to the first slash, so "/data/a.jpg" becomes "data/a.jpg" before
                // the scheme and host are put back.
                if (workingCopyURL.StartsWith("/") || workingCopyURL.StartsWith(hostName + "/"))
                {
                    workingCopyURL = workingCopyURL.Substring(workingCopyURL.IndexOf("/") + "/".Length);
                }
                completeURL = scheme + hostName + "/" + workingCopyURL;
                if (switchToProtocol != null)
                    completeURL = switchToProtocol + completeURL.Substring(completeURL.IndexOf("://"));
                return completeURL;
            }
            catch (Exception) { }
            return null;
        }

        public static string ToBooruNavTagFormat(this string tag)
        {
            // "Long_Hair" becomes "long hair".
            return tag.Replace("_", " ").ToLower();
        }

        internal static TagType ToBooruNavType(this DanbooruCategoryType type)
        {
            switch (type)
            {
                case DanbooruCategoryType.General:
                    return TagType.General;
                case DanbooruCategoryType.Artist:
                    return TagType.Artist;
                case DanbooruCategoryType.Copyright:
                    return TagType.Copyright;
                case DanbooruCategoryType.Character:
                    return TagType.Character;
                case DanbooruCategoryType.Metadata:
                    return TagType.Metadata;
                default:
                    return TagType.Unknown;
            }
        }

        /// <summary>
        /// Numeric strings go through the enum overload, where an undefined number falls to
        /// Unknown; other strings must match the lower-case names exactly, and only this path can
        /// yield Species.
        /// </summary>
        internal static TagType ToBooruNavType(string type)
        {
            if (int.TryParse(type, out int typeInt))
            {
                return ToBooruNavType((DanbooruCategoryType)typeInt);
            }
            switch (type)
            {
                case "tag":
                    return TagType.General;
                case "artist":
                    return TagType.Artist;
                case "copyright":
                    return TagType.Copyright;
                case "character":
                    return TagType.Character;
                case "metadata":
                    return TagType.Metadata;
                case "species":
                    return TagType.Species;
                default:
                    return TagType.Unknown;
            }
        }

        public static string ToValidFolderName(this string originalName)
        {
            // Each invalid character becomes an underscore, e.g. "a/b" gives "a_b"; the invalid
            // set is whatever the current platform reports.
            return String.Join("_", originalName.Split(Path.GetInvalidFileNameChars()));
        }
    }
}
