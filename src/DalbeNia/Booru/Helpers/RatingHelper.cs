using BooruNav;
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Models;
using System;
using System.Collections.Generic;

namespace DalbeNia.Booru.Helpers
{
    internal static class RatingHelper
    {
        /// <summary>
        /// Only the first non-space character counts, in either case: "Safe", " s" and "safe" all
        /// give Safe. Null or empty gives Unknown.
        /// </summary>
        internal static Rating FromString(string str)
        {
            if (String.IsNullOrEmpty(str))
                return Rating.Unknown;

            switch (str.TrimStart()[0])
            {
                case 'S':
                case 's':
                    return Rating.Safe;
                case 'Q':
                case 'q':
                    return Rating.Questionable;
                case 'E':
                case 'e':
                    return Rating.Explicit;
            }

            return Rating.Unknown;
        }

        /// <summary>
        /// Pass 1 must run first. The first dark tag seen decides alone, so rating tags are never
        /// read once one appears.
        /// </summary>
        internal static Rating FromDerpiboooruTags(IEnumerable<TagReference> tags)
        {
            // Derpibooru doesn't rate a picture by itself, it only provides tags
            // access -> Calculate the rating with the aid of the tags
            if (tags != null)
            {
                // 1. dark content tags take precedence over the regular rating tags
                foreach (TagReference tag in tags)
                {
                    switch (tag.Text)
                    {
                        case "grimdark":
                        case "semi-grimdark":
                        case "grotesque":
                            // Search the tags in the settings; if the list contains this tag it is treated as explicit
                            foreach (string t in State.SettingsSet.LocalSettings.Tags)
                            {
                                if (tag.Text.Equals(t))
                                    return Rating.Explicit;
                            }
                            return Rating.Unknown;
                    }
                }

                // 2. By default: default rating parsing
                foreach (TagReference tag in tags)
                {
                    switch (tag.Text)
                    {
                        case "safe":
                            return Rating.Safe;
                        case "questionable":
                        case "suggestive":
                            return Rating.Questionable;
                        case "explicit":
                            return Rating.Explicit;
                    }
                }
            }

            return Rating.Unknown;
        }

        internal static Rating FromInt(int rating)
        {
            // The int is cast as is, so it must use the Rating enum's own numeric values.
            return (Rating)rating;
        }
    }
}
