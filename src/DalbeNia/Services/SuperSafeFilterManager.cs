/*
 * Decides whether image posts and single tag strings pass a strict content filter. Initialize
 * fills three built-in tag lists, and PostInitialize stores per-site definitions and sets IsReady.
 * A post check applies, in order, the rating, a per-site post id cutoff, per-site tag and post id
 * lists, and then the built-in lists. A tag check applies the tag type, then per-site tag lists,
 * then the built-in ones. When the settings are disabled, posts are checked only against per-site
 * forbidden ids, and tags always pass.
 */
using System;
using System.Linq;

using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Models;
using DalbeNia.Interfaces;
using DalbeNia.Models;

namespace DalbeNia.Services
{
    internal static class SuperSafeFilterManager
    {
        /// <summary>
        /// Set to true only by PostInitialize, and nothing in this class sets it back.
        /// </summary>
        internal static bool IsReady { get; private set; }

        /// <summary>
        /// Null until PostInitialize runs. GetSuperSafeFilterDefinitionFor reads it without a null
        /// check, so call that method only after PostInitialize.
        /// </summary>
        internal static SuperSafeFilterDataDefinition[] SuperSafeFilterData { get; private set; }

        /// <summary>
        /// Matched as a whole tag or as a leading word. For example, "bra" rejects "bra" and "bra
        /// strap" but not "bracelet".
        /// </summary>
        private static string[] forbiddenExactTags;

        /// <summary>
        /// Matched as a substring anywhere in the tag. Leading or trailing spaces in entries limit
        /// where a match can occur: " ass" matches "big ass" but not "ass" on its own or
        /// "assassin".
        /// </summary>
        private static string[] forbiddenApproximateTags;

        /// <summary>
        /// Used only by the tag checks, never by the post checks.
        /// </summary>
        private static string[] forbiddenSearchableApproximateTags;

        /// <summary>
        /// Must run before any check. Until it does, these lists are null and the private checks
        /// skip them without error.
        /// </summary>
        internal static void Initialize()
        {
            // Sorting changes only the order in which entries are tried, not the result, because
            // each list is scanned until the first hit.
            forbiddenExactTags = new string[]
            {
                "blocked artist 01", ".hack", ".sin", "4chan", "anal", "anus", "areola slip", "areolae", "armpits", "ass grab", "ass", "balls", "bent over", "between legs", "between thighs",
                "bikini", "blowjob", "boku no pico", "bottomless", "bra", "breast squeeze", "bukkake", "bunnysuit", "butt crack", "cleavage", "crease", "cum", "curvy", "blocked artist 02", "dead",
                "death", "decapitated", "denim", "blocked artist 03", "downblouse", "french kiss", "from below", "from behind", "fundoshi", "gag", "blocked artist 04", "hands on own chest", "blocked artist 05",
                "hayabusa", "blocked artist 06", "blocked artist 07", "hip vent", "huge breasts", "large breasts", "leotard", "lol comments", "loli", "blocked artist 08", "mastu", "blocked artist 09", "mayonnaise",
                "blocked artist 10", "blocked artist 11", "micro bikini", "middle finger", "midriff", "miniskirt", "blocked artist 12", "monster musume no iru nichijou", "naked apron", "navel", "no bra",
                "no panties", "off shoulder", "off-shoulder", "ohma", "open clothes", "oni chichi", "blocked artist 13", "oummer 18", "blocked artist 14", "penis", "profanity", "prost", "pussy", "queen's blade",
                "blocked artist 15", "revealing clothes", "blocked artist 16", "blocked artist 17", "scat", "sex", "shirt lift", "blocked artist 18", "shota", "blocked artist 19", "sideboob", "skin tight", "skindentation",
                "skirt lift", "skirt removed", "soles", "spread legs", "strapless leotard", "strapless", "suicide", "tagme", "blocked artist 20", "blocked artist 21", "topless", "torn pantyhose", "torn shirt",
                "under boob", "undressing", "vagina", "blocked artist 22", "watersports", "what", "wide hips", "blocked artist 23",
            }
            .OrderBy(x => x).ToArray();

            forbiddenApproximateTags = new string[]
            {
                "missing", " ass", " balls", " butt", " cum", "ahegao", "anus", "areola", "baby", "backless", "bikini", "birth", "bitch", "blood", "bondage", "boob", "blowjob", "breast ", "breasts",
                "censor", "choker", "cleavage", "clitoris", "cock", "condom", " crease", "crotch", "cutout", "decapit", "deepthroat", "deep throat", "dick", "disembodied", "domination", "ecchi",
                "ejacul", "erect", "exhib", "eyeball", "fart", "fellati", "fetus", "fingering", "fondl", "fuck", "gag", "gangbang", "genital", "gore", "groin", "groping", "grot", "hentai", "incest",
                "innuendo", "insertion", "interspecies", " it ", "kneepits", "labia", "lift", "lingerie", "loli", "masturbation", "microskirt", "miniskirt", "moist", "naked", "naughty", "nazi", "nipple",
                "nude", "nudist", "nudity", "onah", "oppai", "oral", "orgasm", "orgy", "panties", "pantyhose pull", "pantyshot", "panty peek", "panty pull", "panty strap", "pee", "penetration",
                "penetrating", "penis", "piss", "playboy", "porn", "precum", "prost", "pubic", "pubes", "pussy", "rape", "revealing", "scalie", "see-through", "secretion", "semen", "sex", "shota",
                "slut", "squeeze", "squiggle", "stripper", "suck", "sugg", "sweater dress", "swimsuit", "thigh", "tit ", "tits", "torn", "torture", "underwear", "undressed", "unusual", "upskirt", "veiny",
                "vibrator", "violence", "virgin", "voluptuous", "vomit", "vulva", "whore", "yaoi", "yuri",
            }
            .OrderBy(x => x).ToArray();

            forbiddenSearchableApproximateTags = new string[]
            {
                "breast ", "breasts",
                "swims",
            }
            .OrderBy(x => x).ToArray();
        }

        /// <summary>
        /// Stores the array reference itself, not a copy.
        /// </summary>
        internal static void PostInitialize(SuperSafeFilterDataDefinition[] setData)
        {
            SuperSafeFilterData = setData;

            IsReady = true;
        }

        /// <summary>
        /// Returns false on the first hit, checking exact tags, then approximate tags, then post
        /// ids. Any list passed as null is skipped, which lets callers run only part of the check.
        /// </summary>
        private static bool IsContentAcceptable(ImageDataItem idi, string[] forbiddenApproximateTags, string[] forbiddenExactTags, long[] forbiddenPostsIds)
        {
            if (forbiddenExactTags != null)
            {
                for (int _ = 0; _ < forbiddenExactTags.Length; _++)
                {
                    for (int i = 0; i < idi.Tags.Count; i++)
                    {
                        if (idi.Tags.ElementAt(i).Text.StartsWith(forbiddenExactTags.ElementAt(_), StringComparison.Ordinal))
                        {
                            // The tag passes this test only if the next character after the entry
                            // is neither the end of the string nor a space. For example, with
                            // "ass", "ass grab" has length 8 > 3 and a space at index 3, so it is
                            // rejected, while "assassin" has 's' at index 3 and passes.
                            if (idi.Tags.ElementAt(i).Text.Length == forbiddenExactTags.ElementAt(_).Length || (idi.Tags.ElementAt(i).Text.Length > forbiddenExactTags.ElementAt(_).Length
                                && idi.Tags.ElementAt(i).Text[forbiddenExactTags.ElementAt(_).Length] == ' '))
                            {
                                return false;
                            }
                        }
                    }
                }
            }

            if (forbiddenApproximateTags != null)
            {
                for (int _ = 0; _ < forbiddenApproximateTags.Length; _++)
                {
                    for (int i = 0; i < idi.Tags.Count; i++)
                    {
                        // string.Contains is ordinal and case-sensitive, so "Bikini" would not
                        // match "bikini".
                        if (idi.Tags.ElementAt(i).Text.Contains(forbiddenApproximateTags.ElementAt(_)))
                        {
                            return false;
                        }
                    }
                }
            }

            if (forbiddenPostsIds != null)
            {
                // This is a linear LINQ search over the id array.
                if (forbiddenPostsIds.Contains(idi.PostId))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the first definition whose FQDN contains the given value, or null when none
        /// does.
        /// </summary>
        internal static SuperSafeFilterDataDefinition GetSuperSafeFilterDefinitionFor(string fqdn) => SuperSafeFilterData.FirstOrDefault(x => x.FQDN.Contains(fqdn));

        /// <summary>
        /// Uses the definition already held by the settings (SSFD), which may be null. With a null
        /// SSFD, only the rating and the built-in lists apply.
        /// </summary>
        internal static bool IsContentAcceptable(ImageDataItem idi, ISuperSafeFilterSettings settings)
        {
            SuperSafeFilterDataDefinition SSFD = settings.SSFD;

            // Forbidden post ids stay in force even while the filter is off. No rating or tag
            // checks run in this case.
            if (!settings.IsEnabled)
            {
                if (SSFD != null && !IsContentAcceptable(idi, null, null, SSFD.ForbiddenPostsIds))
                {
                    return false;
                }

                return true;
            }

            // Any rating other than Safe is rejected before any tag is examined.
            if (idi.Rating != Rating.Safe)
            {
                return false;
            }

            if (SSFD != null)
            {
                // A value of -1 turns the cutoff off. For example, with a cutoff of 5000, post
                // 5001 is rejected and post 5000 goes on to the tag checks.
                if (SSFD.DontTrustPostsAfterId != -1 && idi.PostId > SSFD.DontTrustPostsAfterId)
                {
                    return false;
                }

                if (!IsContentAcceptable(idi, SSFD.ForbiddenApproximateTags, SSFD.ForbiddenExactTags, SSFD.ForbiddenPostsIds))
                {
                    return false;
                }
            }

            // Passes null for ids because there is no built-in list of forbidden posts.
            if (!IsContentAcceptable(idi, forbiddenApproximateTags, forbiddenExactTags, null))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Applies to one string the same exact and approximate matching as the post check, over
        /// four lists: exact, approximate, searchable exact and searchable approximate. Any null
        /// list is skipped, and the method returns false on the first hit.
        /// </summary>
        private static bool IsTagAcceptable(string text, string[] forbiddenApproximateTags, string[] forbiddenExactTags, string[] forbiddenSearchableApproximateTags, string[] forbiddenSearchableExactTags)
        {
            if (forbiddenExactTags != null)
            {
                for (int i = 0; i < forbiddenExactTags.Length; i++)
                {
                    if (text.StartsWith(forbiddenExactTags.ElementAt(i), StringComparison.Ordinal))
                    {
                        if (text.Length == forbiddenExactTags.ElementAt(i).Length || (text.Length > forbiddenExactTags.ElementAt(i).Length
                            && text[forbiddenExactTags.ElementAt(i).Length] == ' '))
                        {
                            return false;
                        }
                    }
                }
            }

            if (forbiddenApproximateTags != null)
            {
                for (int i = 0; i < forbiddenApproximateTags.Length; i++)
                {
                    if (text.Contains(forbiddenApproximateTags.ElementAt(i)))
                    {
                        return false;
                    }
                }
            }

            if (forbiddenSearchableExactTags != null)
            {
                for (int i = 0; i < forbiddenSearchableExactTags.Length; i++)
                {
                    if (text.StartsWith(forbiddenSearchableExactTags.ElementAt(i), StringComparison.Ordinal))
                    {
                        // Same word-boundary rule as the exact check above. For example,
                        // "swimsuit" with the entry "swim" passes, while "swim cap" is rejected.
                        if (text.Length == forbiddenSearchableExactTags.ElementAt(i).Length || (text.Length > forbiddenSearchableExactTags.ElementAt(i).Length && text[forbiddenSearchableExactTags.ElementAt(i).Length] == ' '))
                        {
                            return false;
                        }
                    }
                }
            }

            if (forbiddenSearchableApproximateTags != null)
            {
                for (int i = 0; i < forbiddenSearchableApproximateTags.Length; i++)
                {
                    if (text.Contains(forbiddenSearchableApproximateTags.ElementAt(i)))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Unlike the post check, this looks up the definition from SuperSafeFilterData by
        /// settings.Fqdn rather than using settings.SSFD.
        /// </summary>
        internal static bool IsTagAcceptable(string text, TagType type, ISuperSafeFilterSettings settings)
        {
            if (!settings.IsEnabled)
            {
                return true;
            }

            // TagType is tested as a bit flag, so any value with the Questionable bit set is
            // rejected.
            if ((type & TagType.Questionable) != 0)
            {
                return false;
            }

            // This guard lets the method work before PostInitialize. In that case only the tag
            // type and the built-in lists apply.
            if (SuperSafeFilterData != null && SuperSafeFilterData.Length > 0)
            {
                SuperSafeFilterDataDefinition SSFD = SuperSafeFilterData.FirstOrDefault(x => x.FQDN.Contains(settings.Fqdn));

                if (SSFD != null && !IsTagAcceptable(text, SSFD.ForbiddenApproximateTags, SSFD.ForbiddenExactTags, SSFD.ForbiddenSearchableApproximateTags, SSFD.ForbiddenSearchableExactTags))
                {
                    return false;
                }
            }

            // The searchable exact list is passed as null because there is no built-in one. The
            // built-in searchable approximate list also applies here, which the post check never
            // uses.
            if (!IsTagAcceptable(text, forbiddenApproximateTags, forbiddenExactTags, forbiddenSearchableApproximateTags, null))
            {
                return false;
            }

            return true;
        }
    }
}
