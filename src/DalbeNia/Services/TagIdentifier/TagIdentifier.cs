/*
 * Keeps a locally cached, gzip-compressed tag bundle per site and uses it to give TagReference
 * objects their types, offer prefix suggestions and lay out grouped tag lists. Initialize first
 * lets UpdateTagBundle compare the stored ETag with the bundle server and download when needed.
 * GetTagBundleStreamAsync then opens the cache file, falling back to the macro and default
 * bundles. The header and three-character hint index are parsed, and the remaining text is copied
 * into the in-memory tagStream. AddPendingToIdentify queues references, and IdentifyIfPending
 * resolves them through StaticTagTypesMappings or FindMatch, then runs queued callbacks. tagStream
 * and tagHintSearchBuffer are shared by every bundle lookup, so lookups run under lock (tagStream)
 * and the queue under its own lock.
 */
using System.Linq;

namespace DalbeNia.Services.TagIdentifier
{
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Threading.Tasks;
    using BooruNav;
    using BooruNav.Models.Settings;
    using BooruNav.Services;
    using Emvvm.Base;
    using Interfaces.AppInfo;
    using Newtonsoft.Json;
    using Booru.Enums;
    using Booru.Interfaces;
    using Booru.Models;
    using Booru.Models.ApiServices;
    using Enums;
    using Helpers;
    using System;
    using System.Collections.ObjectModel;
    using System.Net.Http;

    /// <summary>
    /// Provides tags identification services.
    /// </summary>
    internal class TagIdentifier : ObservableObject
    {
        /// <summary>
        /// Orders lookups by ordinal comparison of Text; GetSuggestionsFor passes it to
        /// BinarySearch, so knownTags must be sorted in the same ordinal order for the search to
        /// land on the first prefix match.
        /// </summary>
        private class TagComparer : IComparer<TagLookup>
        {
            public int Compare(TagLookup a, TagLookup b)
            {
                return string.Compare(a.Text, b.Text, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Result of a bundle lookup; a default instance with a null Text is what FindMatch and
        /// FindNextMatch return when nothing matches, and callers test Text for null.
        /// </summary>
        private struct TagLookup
        {
            public string Text;
            public TagType TagType;
        }

        /// <summary>
        /// Selects which bundle UpdateTagBundle works on: S uses the selected profile's Fqdn, M
        /// uses MacroBooruFQDN and D uses DefaultBooruFQDN, and a failure on one falls through in
        /// the order S, M, D.
        /// </summary>
        private enum BT
        {
            D,
            M,
            S
        }

        /// <summary>
        /// Types assigned before any bundle search; keys are matched with the dictionary's default
        /// case-sensitive comparison, so a pending tag must use exactly this spelling, spaces
        /// included, to hit an entry.
        /// </summary>
        private Dictionary<string, TagType> StaticTagTypesMappings = new Dictionary<string, TagType>()
        {
            ["animated"] = TagType.Metadata,
            ["animated gif"] = TagType.Metadata,
            ["animated png"] = TagType.Metadata,

            ["2d"] = TagType.Metadata,
            ["2d (artwork)"] = TagType.Metadata,
            ["2d animation"] = TagType.Metadata,
            ["3d"] = TagType.Metadata,
            ["3d (artwork)"] = TagType.Metadata,
            ["3d animation"] = TagType.Metadata,
            ["flash"] = TagType.Metadata,
            ["gif"] = TagType.Metadata,
            ["jpeg"] = TagType.Metadata,
            ["jpg"] = TagType.Metadata,
            ["png"] = TagType.Metadata,
            ["mp4"] = TagType.Metadata,
            ["webm"] = TagType.Metadata,
            ["ugoira"] = TagType.Metadata,
            ["short playtime"] = TagType.Metadata,
            ["sound"] = TagType.Metadata,

            ["lowres"] = TagType.Metadata,
            ["low res"] = TagType.Metadata,
            ["highres"] = TagType.Metadata,
            ["hires"] = TagType.Metadata,
            ["hi res"] = TagType.Metadata,
            ["absurdres"] = TagType.Metadata,
            ["absurd res"] = TagType.Metadata,
            ["huge filesize"] = TagType.Metadata,

            ["artist request"] = TagType.Metadata,
            ["bad id"] = TagType.Metadata,
            ["bad pixiv id"] = TagType.Metadata,
            ["commentary request"] = TagType.Metadata,
            ["tagme"] = TagType.Metadata,
            ["tag me"] = TagType.Metadata,
            ["translation request"] = TagType.Metadata,
            ["4koma"] = TagType.Metadata,
            ["censored"] = TagType.Metadata,
            ["comic"] = TagType.Metadata,
            ["digital media (artwork)"] = TagType.Metadata,
            ["monochrome"] = TagType.Metadata,
            ["photorealistic"] = TagType.Metadata,
            ["uncensored"] = TagType.Metadata,
            ["english text"] = TagType.Metadata,
            ["japanese text"] = TagType.Metadata,
            ["korean text"] = TagType.Metadata,
            ["text"] = TagType.Metadata,
            ["1:1"] = TagType.Metadata,
            ["4:3"] = TagType.Metadata,
            ["16:9"] = TagType.Metadata,
            ["widescreen"] = TagType.Metadata,
            ["16:10"] = TagType.Metadata,
            ["19:10"] = TagType.Metadata,
            ["2000"] = TagType.Metadata,
            ["2001"] = TagType.Metadata,
            ["2002"] = TagType.Metadata,
            ["2003"] = TagType.Metadata,
            ["2004"] = TagType.Metadata,
            ["2005"] = TagType.Metadata,
            ["2006"] = TagType.Metadata,
            ["2007"] = TagType.Metadata,
            ["2008"] = TagType.Metadata,
            ["2009"] = TagType.Metadata,
            ["2010"] = TagType.Metadata,
            ["2011"] = TagType.Metadata,
            ["2012"] = TagType.Metadata,
            ["2013"] = TagType.Metadata,
            ["2014"] = TagType.Metadata,
            ["2015"] = TagType.Metadata,
            ["2016"] = TagType.Metadata,
            ["2017"] = TagType.Metadata,
            ["2018"] = TagType.Metadata,
            ["2019"] = TagType.Metadata,
            ["2020"] = TagType.Metadata,
            ["2021"] = TagType.Metadata,
            ["2022"] = TagType.Metadata,
            ["2023"] = TagType.Metadata
        };

        /// <summary>
        /// Used only by GetAdvancedSuggestionsV2 for its HttpClient and request; bundle downloads
        /// go through State.AppInfo instead.
        /// </summary>
        private IServiceAppInfo _appInfo;
        /// <summary>
        /// Read from State.SettingsSet on every access, so a replaced settings set is picked up
        /// without reconstructing this object.
        /// </summary>
        protected ITagIdentifierSettings Settings => State.SettingsSet;

        /// <summary>
        /// Set while Initialize runs; a second call made in that time returns at once instead of
        /// loading the bundle twice.
        /// </summary>
        private bool IsInitializing;
        /// <summary>
        /// Forces the first UpdateTagBundle call to contact the server even when the stored
        /// next-check time is still in the future; it is set once a bundle server URL has been
        /// found.
        /// </summary>
        private bool CheckedAtLeastOnce = false;

        /// <summary>
        /// Fallback bundle names; besides choosing the server entry, they form the cache file name
        /// Cache/&lt;fqdn&gt;-Tags.gz that UpdateTagBundle writes and GetTagBundleStreamAsync
        /// reads.
        /// </summary>
        private readonly string DefaultBooruFQDN = "safebooru.org", MacroBooruFQDN = "macro";
        /// <summary>
        /// LoadedBooruFQDN is the profile Fqdn seen by the last Initialize and drives
        /// RequiresReloading; LoadedBooruFQDNConfirmed is the fqdn whose cache file was last
        /// opened, and GetTagBundleStreamAsync returns null when asked for that fqdn again.
        /// </summary>
        private string LoadedBooruFQDN = string.Empty, LoadedBooruFQDNConfirmed = string.Empty;

        /// <summary>
        /// A stream of char[] that contain all tags on an ordered format according to one of its <see cref="TagType"/>.
        /// </summary>
        private Stream tagStream;

        /// <summary>
        /// The length of <see cref="tagStream"/>.
        /// </summary>
        private long tagStreamLength;

        /// <summary>
        /// Contains a quick mapping of a range of tags first letters (first, second and thirds) that can serve as an optional starting point of where tags begin being mapped.
        /// </summary>
        private Dictionary<char, Dictionary<char, Dictionary<char, ushort>>> tagHints;

        /// <summary>
        /// The interval for each hint point.
        /// </summary>
        private int tagHintStep;
        /// <summary>
        /// Scratch space for the tag name being compared by FindMatch and FindNextMatch, which are
        /// only called while lock (tagStream) is held; FindMatch writes a sentinel at text.Length +
        /// 2, so the search text must stay under 8094 characters.
        /// </summary>
        private char[] tagHintSearchBuffer = new char[8096];

        /// <summary>
        /// A storage of all pending to identify tags.
        /// </summary>
        private List<TagReference> pendingToIdentify = new List<TagReference>();

        /// <summary>
        /// A storage of known safe tags.
        /// </summary>
        private List<TagLookup> knownSafeTags = new List<TagLookup>();

        /// <summary>
        /// A storage of known tags.
        /// </summary>
        private List<TagLookup> knownTags = new List<TagLookup>();

        /// <summary>
        /// A storage of known tags grouped by popularity.
        /// </summary>
        private List<TagLookup>[] knownTagsByPopularity;

        /// <summary>
        /// A cache of looked up tags.
        /// </summary>
        private List<TagLookup> tagCache = new List<TagLookup>();

        /// <summary>
        /// An set of tags that could successfully have their official type corelated.
        /// </summary>
        private HashSet<TagReference> tagsIdentified = new HashSet<TagReference>();

        /// <summary>
        /// Represents how many tags by popularity lists have been used (when trying to find advanced tag suggestions).
        /// </summary>
        private int UsedKnownTagsByPopularity = 0;
        
        /// <summary>
        /// The tag comparer to be used on known tags.
        /// </summary>
        private TagComparer comparer = new TagComparer();

        /// <summary>
        /// Contains the list of actions to be called once the running pending tasks being processed are finished.
        /// </summary>
        private List<Action> onTagsIdentifiedNotify = new List<Action>();

        /// <summary>
        /// Only stores the app info; the bundle is not loaded until Initialize runs, and IsReady
        /// stays false until then.
        /// </summary>
        internal TagIdentifier(IServiceAppInfo appInfo)
        {
            this._appInfo = appInfo;
        }

        /// <summary>
        /// Checks one bundle's ETag on its bundle server and downloads the bundle into the cache
        /// when the ETag changed or the cache file is missing. Settings hold an ETag and a
        /// next-check time per bundle type, and the check runs when that time has passed or on the
        /// first call. It returns true once a server answered for this bundle or a fallback,
        /// whether or not a download was needed. It returns false when no check was due, no profile
        /// is selected, or every fallback failed.
        /// </summary>
        private async Task<bool> UpdateTagBundle(TagIdentifier.BT bundleType = BT.S)
        {
            if (!Settings.IsAnyProfileSelected)
            {
                return false;
            }

            try
            {
                string fqdn = string.Empty;
                string etag = string.Empty;
                DateTime timestamp = DateTime.MinValue;

                // Loads the fqdn, stored ETag and next-check time for the chosen bundle; for BT.S
                // they come from the selected profile's settings.
                switch(bundleType)
                {
                    case BT.S:
                        if (Settings.IsAnyProfileSelected)
                        {
                            fqdn = Settings.Fqdn;
                            etag = Settings.SpecificTBETag;
                            timestamp = Settings.SpecificTBTimestamp;
                        }
                        break;
                    case BT.M:
                        fqdn = MacroBooruFQDN;
                        etag = Settings.MacroTBETag;
                        timestamp = Settings.MacroTBTimestamp;
                        break;
                    case BT.D:
                        fqdn = DefaultBooruFQDN;
                        etag = Settings.DefaultTBETag;
                        timestamp = Settings.DefaultTBTimestamp;
                        break;
                }

                // timestamp holds the earliest time the next check is allowed, not the bundle's
                // age; e.g. a bundle downloaded now with a random offset of 5 is next checked
                // after 12 days.
                if (CheckedAtLeastOnce == false || timestamp < DateTime.Now)
                {
                    TagBundleRequest bundleRequest = new TagBundleRequest
                    {
                        FQDN = fqdn,
                        TimestampOnly = true,
                    };

                    // Only fqdns with an entry in AvailableTagsBundlesServers can be checked; the
                    // else branch below moves on to the next fallback bundle.
                    if (Settings.AvailableTagsBundlesServers.TryGetValue(bundleRequest.FQDN, out string url))
                    {
                        CheckedAtLeastOnce = true;
                        string latestBundleETag = "nil";

                        // Path suffix 1 goes with TimestampOnly and returns the JSON read below;
                        // the full bundle is fetched with suffix 0 further down.
                        using (var request = State.AppInfo.GetHttpRequestTo(new Uri(url + "/tags/" + bundleRequest.FQDN + "/" + 1)))
                        using (var result = await State.AppInfo.ResolveHttpRequest(request, restricted: true))
                        {
                            // On a 404 for this fqdn, the selected profile's next check moves 3
                            // days plus a random offset out, and the chain continues with the
                            // macro bundle, or with the default one from the macro step.
                            if (result.Response.StatusCode == System.Net.HttpStatusCode.NotFound)
                            {
                                switch (bundleType)
                                {
                                    case BT.S:
                                        if (Settings.IsAnyProfileSelected)
                                        {
                                            Settings.SpecificTBTimestamp = DateTime.Now.AddDays(3 + RandomGenerator.GetRandom(0, 7));
                                        }

                                        // When the selected profile is itself the default site,
                                        // recursion to the macro and default bundles is skipped
                                        // and the chain ends here.
                                        if (DefaultBooruFQDN.Equals(fqdn))
                                        {
                                            return false;
                                        }
                                        else
                                        {
                                            bool res = await UpdateTagBundle(BT.M);
                                            return res;
                                        }
                                    case BT.M:
                                        bool res2 = await UpdateTagBundle(BT.D);
                                        return res2;
                                    case BT.D:
                                        return false;
                                }
                            }
                            else
                            {
                                using (var reader = new StreamReader(result.Stream))
                                {
                                    var content = reader.ReadToEnd();
                                    var timestampInfo = JsonConvert.DeserializeObject<TagBundleTimestamp>(content);
                                    // The Timestamp field of the returned JSON serves as the
                                    // bundle's ETag and is compared verbatim with the stored one.
                                    latestBundleETag = timestampInfo.Timestamp;
                                }
                            }
                        }

                        bundleRequest.TimestampOnly = false;

                        // Downloads when the stored ETag, with null treated as empty, differs from
                        // the server's, or when the cache file is gone; e.g. a deleted cache with
                        // an unchanged ETag still triggers a fresh download.
                        bool downloadBundle = !(etag ?? string.Empty).Equals(latestBundleETag) || !await FileManager.ExistsAsync(AppFolder.Private, $"Cache{Path.DirectorySeparatorChar}{bundleRequest.FQDN}-Tags.gz");
                        if (downloadBundle)
                        {
                            using (var request = State.AppInfo.GetHttpRequestTo(new Uri(url + "/tags/" + bundleRequest.FQDN + "/" + 0)))
                            using (var result = await State.AppInfo.ResolveHttpRequest(request, restricted: true))
                            {
                                // Written with CompressionAlgorithm.None, so the cache holds the
                                // bytes as served; Initialize later opens them as GZip.
                                await FileManager.CreateFileAsyncSafe(AppFolder.Private, $"Cache{Path.DirectorySeparatorChar}{bundleRequest.FQDN}-Tags.gz", result.Stream, CompressionAlgorithm.None);
                            }

                            // The new ETag and a next-check time of 7 plus a random number of days
                            // are stored only after a download; a check that finds the ETag
                            // unchanged leaves both settings as they were, so the next Initialize
                            // checks again.
                            switch (bundleType)
                            {
                                case BT.S:
                                    if (Settings.IsAnyProfileSelected)
                                    {
                                        Settings.SpecificTBETag = latestBundleETag;
                                        Settings.SpecificTBTimestamp = DateTime.Now.AddDays(7 + RandomGenerator.GetRandom(0, 14));
                                    }
                                    break;
                                case BT.M:
                                    Settings.MacroTBETag = latestBundleETag;
                                    Settings.MacroTBTimestamp = DateTime.Now.AddDays(7 + RandomGenerator.GetRandom(0, 14));
                                    break;
                                case BT.D:
                                    Settings.DefaultTBETag = latestBundleETag;
                                    Settings.DefaultTBTimestamp = DateTime.Now.AddDays(7 + RandomGenerator.GetRandom(0, 14));
                                    break;
                            }

                            // A failure while saving lands in the catch below, which schedules a
                            // short retry for this bundle.
                            await Settings.SaveAsync();
                        }

                        // Reports success for this bundle even when no download was needed.
                        return true;
                    }
                    else
                    {
                        // No bundle server is known for this fqdn: the profile's next check moves
                        // 7 plus a random number of days out, and the macro bundle, then the
                        // default one, is tried.
                        switch (bundleType)
                        {
                            case BT.S:
                                if (Settings.IsAnyProfileSelected)
                                {
                                    Settings.SpecificTBTimestamp = DateTime.Now.AddDays(7 + RandomGenerator.GetRandom(0, 14));
                                }

                                if (DefaultBooruFQDN.Equals(fqdn))
                                {
                                    return false;
                                }
                                else
                                {
                                    bool res = await UpdateTagBundle(BT.M);
                                    return res;
                                }
                            case BT.M:
                                bool res2 = await UpdateTagBundle(BT.D);
                                return res2;
                            case BT.D:
                                return false;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any failure at this level, network or parsing, schedules a retry 2 minutes out
                // for the profile bundle and 60 minutes out for the macro and default bundles;
                // errors while saving that schedule are ignored.
                switch (bundleType)
                {
                    case BT.S:
                        if (Settings.IsAnyProfileSelected)
                        {
                            Settings.SpecificTBTimestamp = DateTime.Now.AddMinutes(2);
                        }
                        break;
                    case BT.M:
                        Settings.MacroTBTimestamp = DateTime.Now.AddMinutes(60);
                        break;
                    case BT.D:
                        Settings.DefaultTBTimestamp = DateTime.Now.AddMinutes(60);
                        break;
                }

                try
                {
                    await Settings.SaveAsync();
                }
                catch (Exception) { }
            }

            // Reached when no check was due or after a failure; Initialize ignores the result, so
            // either way it goes on to load whatever cache file exists.
            return false;
        }

        /// <summary>
        /// Opens the cached bundle file for fqdn, falling back from a profile fqdn to the macro
        /// bundle and from there to the default bundle; e.g. with only the default file cached, a
        /// request for a profile site recurses twice and returns the default file. The caller owns
        /// and disposes the returned stream. It returns null when the default file is also missing,
        /// when fqdn equals LoadedBooruFQDNConfirmed, or when opening throws.
        /// </summary>
        private async Task<Stream> GetTagBundleStreamAsync(string fqdn)
        {
            try
            {
                if (!LoadedBooruFQDNConfirmed.Equals(fqdn))
                {
                    TagBundleRequest bundleRequest = new TagBundleRequest
                    {
                        FQDN = fqdn,
                    };

                    bool exists = await FileManager.ExistsAsync(AppFolder.Private, $"Cache{Path.DirectorySeparatorChar}{bundleRequest.FQDN}-Tags.gz");
                    if (exists)
                    {
                        // Recorded before the file is read, so a later call for the same fqdn
                        // returns null, and Initialize keeps the tagStream it already holds.
                        LoadedBooruFQDNConfirmed = fqdn;
                        var stream = await FileManager.ReadFileToStreamAsync(AppFolder.Private, $"Cache{Path.DirectorySeparatorChar}{bundleRequest.FQDN}-Tags.gz");
                        return stream;
                    }
                    else
                    {
                        if (!DefaultBooruFQDN.Equals(fqdn) && !MacroBooruFQDN.Equals(fqdn))
                        {
                            return await GetTagBundleStreamAsync(MacroBooruFQDN);
                        }
                        else if (!DefaultBooruFQDN.Equals(fqdn))
                        {
                            return await GetTagBundleStreamAsync(DefaultBooruFQDN);
                        }
                    }
                }
            }
            catch (Exception)
            { }

            return null;
        }

        /// <summary>
        /// Builds the three-character key into tagHints from the start of text, padding missing
        /// positions with 'N'; e.g. "ab" gives 'a', 'b', 'N', and an empty string gives 'N', 'N',
        /// 'N'.
        /// </summary>
        private void GetTagHintKey(string text, out char char1, out char char2, out char char3)
        {
            switch (text.Length)
            {
                case 0:
                    char1 = 'N';
                    char2 = 'N';
                    char3 = 'N';
                    break;
                case 1:
                    char1 = text[0];
                    char2 = 'N';
                    char3 = 'N';
                    break;
                case 2:
                    char1 = text[0];
                    char2 = text[1];
                    char3 = 'N';
                    break;
                default:
                    char1 = text[0];
                    char2 = text[1];
                    char3 = text[2];
                    break;
            }
        }

        /// <summary>
        /// Rewinds the shared tagStream and wraps it without taking ownership, so disposing the
        /// reader leaves tagStream open for the next lookup. The reader decodes UTF-8, so stream
        /// positions below are byte offsets, while the search text is counted in characters.
        /// </summary>
        private BinaryReader GetTagStreamReader()
        {
            tagStream.Seek(0, SeekOrigin.Begin);
            return new BinaryReader(tagStream, System.Text.Encoding.UTF8, true);
        }

        /// <summary>
        /// Continues a prefix search from wherever the reader stopped after FindMatch or a previous
        /// FindNextMatch, returning the next tag whose name starts with text, with its full name
        /// and type. The stream holds records of a tab, a name ended by 'T' and decimal type
        /// digits, interleaved with hint markers of an underscore, eight hex digits and another
        /// underscore. A default lookup comes back when a name sorting above text appears within
        /// its first three characters or the end limit is reached.
        /// </summary>
        private TagLookup FindNextMatch(string text, BinaryReader reader)
        {
            var realizedLookup = new TagLookup();
            // The scan stops once the position reaches the stream length minus text.Length minus
            // 3; e.g. a 10,000-byte stream searched for "cat" stops at byte 9,994.
            var limit = (tagStream.Length - text.Length - 3);
            var hintPosCheckerGap = 3;
            var readChar = reader.PeekChar();

            // We need to make sure we will not read into a tag hint so guarantee we are at the beginning of a tag name
            if (readChar == '_')
            {
                // Skip all tag hints
                char previous;
                // The first loop consumes the peeked opening underscore, and the second consumes
                // the eight hex digits and the closing underscore, so the read after them takes
                // the character that follows the marker.
                do
                {
                    if (tagStream.Position >= limit)
                        break;

                    previous = reader.ReadChar();
                    readChar = previous;
                } while (previous != '_');

                char previous2;
                do
                {
                    if (tagStream.Position >= limit)
                        break;

                    previous2 = reader.ReadChar();
                    readChar = previous2;
                } while (previous2 != '_');

                // No really we need to be exact!
                readChar = reader.ReadChar();
            }
            else if (readChar == '\t')
            {
                readChar = reader.ReadChar();
            }
            else
            {
                // Any other character means the tab was already consumed, because the type-digit
                // loop of the previous match stops by reading the next record's tab, so the reader
                // is treated as sitting at the start of a name.
                readChar = '\t';
            }

            while (tagStream.Position < limit)
            {
                // A hint marker met mid-scan: the opening underscore is already in readChar, so
                // only the hex digits and the closing underscore are skipped.
                if (readChar == '_')
                {
                    char previous;
                    do
                    {
                        if (tagStream.Position >= limit)
                            break;

                        previous = reader.ReadChar();
                        readChar = previous;
                    } while (previous != '_');

                    readChar = reader.ReadChar();
                }
                else if (readChar == '\t')
                {
                    // Copies up to text.Length name characters into tagHintSearchBuffer, stopping
                    // early on 'T', and compares each with text as it arrives, relying on the
                    // ordinal sort of names in the stream.
                    int currentPos = 0;
                    // The copy loop exits on reaching text.Length before reading this slot, so
                    // this sentinel keeps the 'T' check below false and a full prefix match always
                    // goes on to read the rest of the name.
                    tagHintSearchBuffer[text.Length] = '\0';
                    while (currentPos < text.Length && (tagHintSearchBuffer[currentPos] = reader.ReadChar()) != 'T')
                    {
                        currentPos++;

                        // We skip the first 3 chars because they are very segmented based on the TAG_HINTs, exhausting all tags would be very impractical
                        if (currentPos <= hintPosCheckerGap && tagHintSearchBuffer[currentPos - 1] > text[currentPos - 1])
                        {
                            // If we cannot find a tag at this point then no tag will be.
                            return realizedLookup;
                        }
                        else if (currentPos > hintPosCheckerGap && tagHintSearchBuffer[currentPos - 1] > text[currentPos - 1])
                        {
                            // Entered a new range of tags
                            char previous;
                            // Past the third character a larger character does not end the search;
                            // e.g. for "cats" a name "catz" is passed over by skipping through the
                            // next marker's two underscores, and scanning resumes after that
                            // marker.
                            do
                            {
                                if (tagStream.Position >= limit)
                                    break;

                                previous = reader.ReadChar();
                                readChar = previous;
                            } while (previous != '_');

                            char previous2;
                            do
                            {
                                if (tagStream.Position >= limit)
                                    break;

                                previous2 = reader.ReadChar();
                                readChar = previous2;
                            } while (previous2 != '_');
                            currentPos--; // We now need to process this char as a full read
                            break;
                        }
                        else if (tagHintSearchBuffer[currentPos - 1] < text[currentPos - 1])
                        {
                            currentPos--; // We now need to process this char as a full read
                            break;
                        }
                    }

                    // The whole search text matched, so this name has text as a prefix; e.g. for
                    // "cat" both "cat" and "cat ears" arrive here.
                    if (currentPos >= text.Length)
                    {
                        StringBuilder typeParser;
                        char typeChar;

                        typeParser = new StringBuilder();
                        // Reads the rest of the name, up to its 'T', into the buffer after the
                        // matched prefix, leaving currentPos at the full name length.
                        if (tagHintSearchBuffer[currentPos] != 'T')
                        {
                            // Buffer too small for tag name. Seek into the next char. (Possible Edge-Case)
                            while ((tagHintSearchBuffer[currentPos] = reader.ReadChar()) != 'T')
                            {
                                currentPos++;
                            }
                        }

                        // Type digits run until the next record's tab or a marker's opening
                        // underscore.
                        while ((typeChar = (char)reader.Read()) != '\t' && typeChar != '_')
                        {
                            typeParser.Append(typeChar);
                        }

                        if (typeChar == '_')
                        {
                            // Skip the tag hint that follows
                            char previous;
                            do
                            {
                                if (tagStream.Position >= limit)
                                    break;

                                previous = reader.ReadChar();
                                readChar = previous;
                            } while (previous != '_');
                        }

                        realizedLookup.Text = new string(tagHintSearchBuffer, 0, currentPos);
                        // The digits are parsed as a decimal TagType value, so every record must
                        // carry at least one digit after its 'T'.
                        realizedLookup.TagType = (TagType)int.Parse(typeParser.ToString());
                        typeParser.Clear();
                        break;
                    }
                    else
                    {
                        // No match: the character that stopped the comparison becomes readChar,
                        // and since it is neither a tab nor an underscore, the loop reads on to
                        // the next record or marker.
                        readChar = tagHintSearchBuffer[currentPos];
                    }
                }
                else
                {
                    readChar = reader.ReadChar();
                }
            }

            return realizedLookup;
        }
        
        /// <summary>
        /// Seeks to the hint block for the first three characters of text and scans forward for the
        /// first name that starts with text, returning its full name and type, or a default lookup
        /// when none is found or no hint exists for the key. Each hint marker's eight hex digits
        /// give the number of characters up to the next marker; forcefulSkip keeps that number and
        /// counts it down as characters are read.
        /// </summary>
        private TagLookup FindMatch(string text, bool exactMatch, BinaryReader reader, ref ushort previousHintPos)
        {
            var realizedLookup = new TagLookup();
            GetTagHintKey(text, out char char1, out char char2, out char char3);

            int hintPosCheckerGap = 3;
            // If there is no hint then we currently cannot know beginning at which bit range the tag might appear
            if (tagHints.TryGetValue(char1, out var charHint) && charHint.TryGetValue(char2, out var char2Hint) && char2Hint.TryGetValue(char3, out var foundHintPos))
            {
                // Jumps to two bytes before the start of hint block foundHintPos, and the scan for
                // an underscore then finds the next marker; e.g. hint 5 with a step of 1024 seeks
                // to byte 5118, and hint 0 is clamped to byte 0.
                tagStream.Seek(Math.Max(0, foundHintPos * tagHintStep - 2), SeekOrigin.Begin);
                // forcefulSkip is the number of characters left before the next marker, or -1
                // while a marker still has to be found; smartStepCheck, once set, accepts a marker
                // without validating it; notAboveSearchText marks that a name above text was met,
                // so the rest of the current block is skipped.
                int forcefulSkip = -1;
                bool smartStepCheck = false;
                bool notAboveSearchText = false;

                int nextBufferDiffAt = 0;
                char nextBufferDiffChar = text[nextBufferDiffAt];

                var limit = (tagStream.Length - text.Length - 3);
                while (tagStream.Position < limit)
                {
                    // Discards the remaining characters of the current block so that the next read
                    // starts at the following marker.
                    if (notAboveSearchText)
                    {
                        while (--forcefulSkip > 0)
                        {
                            reader.ReadChar();
                        }
                        notAboveSearchText = false;
                    }

                    // Finds the next underscore, returning the default lookup if the limit is
                    // passed first, then reads eight hex digits; e.g. digits 00000040 allow 64
                    // characters before the next marker.
                    if (forcefulSkip <= 0)
                    {
                        while (reader.ReadChar() != '_')
                        {
                            if (tagStream.Position >= limit)
                                return realizedLookup;
                        }

                        char[] hintPos = new char[8];

                        for (int x = 0; x < 8; x++)
                        {
                            hintPos[x] = reader.ReadChar();
                        }
                        forcefulSkip = Hex8CharToInt(hintPos);
                        // If the digits are not uppercase hex or no closing underscore follows,
                        // the underscore is not taken as a marker: the position moves back 19
                        // bytes (twice the digit count plus 3), and the next underscore found is
                        // accepted without this check.
                        if ((reader.ReadChar() != '_' && !smartStepCheck) || (!smartStepCheck && !IsHexChar(hintPos)))
                        {
                            tagStream.Seek(-(hintPos.Length * 2) - 3, SeekOrigin.Current);
                            forcefulSkip = -1;
                            smartStepCheck = true;
                        }
                    }
                    else if (--forcefulSkip > 0)
                    {
                        // Inside a block, a tab opens a name record; other characters, including
                        // the type digits of records passed over, are only counted down.
                        if (reader.ReadChar() == '\t')
                        {
                            int currentBufferPos = 0;
                            tagHintSearchBuffer[text.Length + 2] = '\0';
                            // Copies name characters while both the search length and the block
                            // count allow, comparing each with text as in FindNextMatch; a smaller
                            // character ends the comparison, and the scan moves on to the next
                            // record.
                            while (currentBufferPos < text.Length && --forcefulSkip > 0 && (tagHintSearchBuffer[currentBufferPos] = reader.ReadChar()) != 'T')
                            {
                                currentBufferPos++;

                                // We skip the first 3 chars because they are very segmented based on the TAG_HINTs, exhausting all tags would be very impractical
                                if (currentBufferPos <= hintPosCheckerGap && tagHintSearchBuffer[currentBufferPos - 1] > text[currentBufferPos - 1])
                                {
                                    // If we cannot find a tag at this point then no tag will be.
                                    return realizedLookup;
                                }
                                else if (tagHintSearchBuffer[currentBufferPos - 1] < text[currentBufferPos - 1])
                                {
                                    currentBufferPos--; // We now need to process this char as a full read
                                    break;
                                }
                            }

                            // Reaching the full length means no character compared smaller, but
                            // positions past the third were never checked for being larger, so
                            // this loop looks for one; e.g. "catz" against "cats" sets
                            // notAboveSearchText and skips the rest of the block.
                            if (currentBufferPos >= text.Length)
                            {
                                for (var i = 0; i < text.Length; i++)
                                {
                                    if (tagHintSearchBuffer[i] > text[i])
                                    {
                                        notAboveSearchText = true;
                                        nextBufferDiffAt = i;
                                        nextBufferDiffChar = text[i];
                                        break;
                                    }
                                }

                                // If buffered read is great/lower inside we already know it will not go into a tag name match and move onto the next hint
                                StringBuilder typeParser;
                                char typeChar;
                                // An exact search accepts only a name of the same length or the
                                // qualified form continuing with " ("; other names are passed over.
                                if (!notAboveSearchText)
                                {
                                    typeParser = new StringBuilder();
                                    // currentBufferPos - 1 holds the last matched character of
                                    // text, which differs from 'T' unless the search text ends in
                                    // one, so the rest of the name is read up to its 'T'.
                                    if (tagHintSearchBuffer[currentBufferPos - 1] != 'T')
                                    {
                                        // Buffer too small for tag name. Seek into the next char. (Possible Edge-Case)
                                        while (--forcefulSkip >= -1 && (tagHintSearchBuffer[currentBufferPos] = reader.ReadChar()) != 'T')
                                        {
                                            currentBufferPos++;
                                        }
                                    }

                                    // Skipping here leaves the type digits unread; the outer loop
                                    // counts them down as ordinary characters until the next tab.
                                    if (exactMatch && currentBufferPos != text.Length && !(tagHintSearchBuffer[text.Length] == ' ' && tagHintSearchBuffer[text.Length + 1] == '('))
                                    {
                                        continue;
                                    }

                                    //Type reading
                                    typeChar = '\0';
                                    // Type digits end at the next record's tab, which is consumed
                                    // here, or when the block's count runs out.
                                    while (--forcefulSkip >= 0 && (typeChar = reader.ReadChar()) != '\t')
                                    {
                                        typeParser.Append(typeChar);
                                    }

                                    // Text is the full stored name rather than the search text.
                                    realizedLookup.Text = new string(tagHintSearchBuffer, 0, currentBufferPos);
                                    realizedLookup.TagType = (TagType)int.Parse(typeParser.ToString());
                                    typeParser.Clear();
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            return realizedLookup;
        }

        /// <summary>
        /// Created on first access as 26 empty lists; GetAdvancedSuggestionsFor picks one by
        /// UsedKnownTagsByPopularity.
        /// </summary>
        private List<TagLookup>[] KnownTagsByPopularity
        {
            get
            {
                if (knownTagsByPopularity == null)
                {
                    knownTagsByPopularity = new List<TagLookup>[26];
                    for (int i = 0; i < knownTagsByPopularity.Length; i++)
                    {
                        knownTagsByPopularity[i] = new List<TagLookup>();
                    }
                }
                return knownTagsByPopularity;
            }
        }

        /// <summary>
        /// Ready only when the flag is set and a bundle stream is loaded; the setter changes the
        /// flag alone, so setting it true without a stream still reads false.
        /// </summary>
        public bool IsReady
        {
            get { return isReady && tagStream != null; }
            set { isReady = value; }
        }

        private bool isReady = false;

        /// <summary>
        /// Decodes one uppercase hex digit, e.g. '7' to 7 and 'C' to 12; lowercase letters and
        /// other characters give -1.
        /// </summary>
        private int HexCharToInt(char h)
        {
            // 0 - 9
            if (h >= '0' && h <= '9')
                return h - 48;
            // A - F
            else if (h >= 'A' && h <= 'F')
                return h - 65 + 10;

            return -1;
        }

        /// <summary>
        /// True when every character is 0-9 or A-F; FindMatch uses it to tell a hint marker from
        /// some other underscore.
        /// </summary>
        private bool IsHexChar(params char[] buffer)
        {
            foreach (char c in buffer)
            {
                if ((c < '0' || c > '9') && (c < 'A' || c > 'F'))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Reads four hex digits, most significant first; e.g. "01A0" gives 416.
        /// </summary>
        private short Hex4CharToShort(char[] buffer)
        {
            return (short)(HexCharToInt(buffer[3]) | HexCharToInt(buffer[2]) << 4 | HexCharToInt(buffer[1]) << 8 | HexCharToInt(buffer[0]) << 12);
        }

        /// <summary>
        /// Same digit order as Hex4CharToShort, but unsigned, so "FFFF" gives 65535; Initialize
        /// uses it for hint block positions.
        /// </summary>
        private ushort Hex4CharToUShort(char[] buffer)
        {
            return (ushort)(HexCharToInt(buffer[3]) | HexCharToInt(buffer[2]) << 4 | HexCharToInt(buffer[1]) << 8 | HexCharToInt(buffer[0]) << 12);
        }

        /// <summary>
        /// Reads eight hex digits, most significant first; e.g. "00000100" gives 256, and
        /// "FFFFFFFF" gives -1 once the top digit fills the sign bit.
        /// </summary>
        private int Hex8CharToInt(char[] buffer)
        {
            return HexCharToInt(buffer[7]) | HexCharToInt(buffer[6]) << 4 | HexCharToInt(buffer[5]) << 8 | HexCharToInt(buffer[4]) << 12 | HexCharToInt(buffer[3]) << 16 | HexCharToInt(buffer[2]) << 20 | HexCharToInt(buffer[1]) << 24 | HexCharToInt(buffer[0]) << 28;
        }

        /// <summary>
        /// True when the profile Fqdn differs from the one the last Initialize recorded;
        /// LoadedBooruFQDN starts empty, so a non-empty Fqdn reads true before the first load.
        /// </summary>
        internal bool RequiresReloading
        {
            get
            {
                return Settings != null && !LoadedBooruFQDN.Equals(Settings.Fqdn);
            }
        }

        /// <summary>
        /// Refreshes the cache through UpdateTagBundle. Unless the bundle is already loaded for the
        /// same Fqdn, it then reads the cached file: a header of three eight-hex-digit fields (hint
        /// data length, hint step and tag stream length), then the hint entries, then the tag text,
        /// which is copied into tagStream. Load errors are swallowed and leave IsReady false, and
        /// IsInitializing is cleared before returning.
        /// </summary>
        internal async Task Initialize()
        {
            if (IsInitializing)
                return;

            IsInitializing = true;
            await UpdateTagBundle();

            // A changed profile Fqdn invalidates the loaded bundle and forces the load below.
            if (RequiresReloading)
            {
                IsReady = false;
            }

            // Recorded before loading, so RequiresReloading turns false even if the load fails;
            // IsReady then stays false, and the next call tries the load again.
            LoadedBooruFQDN = Settings.Fqdn;
            if (IsReady)
            {
                IsInitializing = false;
                return;
            }

            IsReady = false;
            try
            {
                using (var fileStream = await GetTagBundleStreamAsync(Settings.Fqdn))
                {
                    // A null stream, such as a repeat request for the fqdn already opened, skips
                    // the load, and IsReady then depends on whatever tagStream already holds.
                    if (fileStream != null)
                    {
                        using (var tempStream = Compression.GetDecompressionStreamFor(new BufferedStream( fileStream, 16384), CompressionAlgorithm.GZip))
                        using (var reader = new BinaryReader(tempStream, Encoding.UTF8))
                        {
                            //Read metadata

                            //Hint Bundle Size
                            char[] bundleSize = new char[8];
                            char char1 = '\0', char2 = '\0', char3 = '\0';

                            for (var i = 0; i < 8; i++)
                            {
                                bundleSize[i] = reader.ReadChar();
                            }
                            // Measured in characters of hint data: the loop below consumes seven
                            // per entry, so e.g. a value of 21 yields three entries.
                            var hintBundleCount = Hex8CharToInt(bundleSize);

                            for (var i = 0; i < 8; i++)
                            {
                                bundleSize[i] = reader.ReadChar();
                            }
                            // Size of one hint block in bytes of tagStream; FindMatch multiplies a
                            // hint position by it to seek.
                            tagHintStep = Hex8CharToInt(bundleSize);

                            for (var i = 0; i < 8; i++)
                            {
                                bundleSize[i] = reader.ReadChar();
                            }
                            // Only sizes the MemoryStream's initial capacity; the copy below takes
                            // everything left in the decompressed data.
                            tagStreamLength = Hex8CharToInt(bundleSize);

                            //Read hints
                            tagHints = new Dictionary<char, Dictionary<char, Dictionary<char, ushort>>>();
                            char storedChars1 = '\0', storedChars2 = '\0';
                            Dictionary<char, Dictionary<char, ushort>> workingObject1 = null;
                            Dictionary<char, ushort> workingObject2 = null;
                            // Each entry is three key characters and four hex digits of a block
                            // position. Entries must arrive grouped by first character and then by
                            // second, because an inner dictionary is created only when that
                            // character changes; a first character that reappears after another
                            // one makes Add throw, which the catch turns into a failed load.
                            for (int i = 0; i < hintBundleCount; i += 7)
                            {
                                char1 = reader.ReadChar();
                                char2 = reader.ReadChar();
                                char3 = reader.ReadChar();

                                for (var j = 0; j < 4; j++)
                                {
                                    bundleSize[j] = reader.ReadChar();
                                }

                                if (storedChars1 != char1)
                                {
                                    tagHints.Add(char1, workingObject1 = new Dictionary<char, Dictionary<char, ushort>>());
                                    storedChars1 = char1;

                                    workingObject1.Add(char2, workingObject2 = new Dictionary<char, ushort>());
                                    storedChars2 = char2;
                                }
                                else if (storedChars2 != char2)
                                {
                                    workingObject1.Add(char2, workingObject2 = new Dictionary<char, ushort>());
                                    storedChars2 = char2;
                                }

                                // E.g. the entry "cat0012" maps c, then a, then t to block 18.
                                workingObject2.Add(char3, Hex4CharToUShort(bundleSize));
                            }

                            // Load the rest of the main tag hint index
                            var previousTagStream = tagStream;
                            // The new stream is assigned before the old one is disposed, so
                            // tagStream is not left pointing at a disposed stream; the copy leaves
                            // the position at the end, which GetTagStreamReader rewinds.
                            tagStream = new MemoryStream((int)tagStreamLength);
                            tempStream.CopyTo(tagStream);
                            previousTagStream?.Dispose();
                        }
                    }
                }

                // Also reached when no file was opened; IsReady then reads true only if an earlier
                // load left a tagStream.
                IsReady = true;
            }
            catch (InvalidDataException) { }
            catch (Exception) { }
            IsInitializing = false;
        }

        /// <summary>
        /// Queued under the list's own lock, the same lock IdentifyIfPending holds while invoking
        /// and removing callbacks.
        /// </summary>
        private void AddOnTagsIdentifiedCallback(Action action)
        {
            lock (onTagsIdentifiedNotify)
            {
                onTagsIdentifiedNotify.Add(action);
            }
        }

        /// <summary>
        /// Resolves types for an explicit list, or for the shared queue when none is given; the
        /// shared queue also requires Settings.IsEnabled. Entries are sorted ordinally and looked
        /// up one distinct text at a time while both the list and tagStream are locked. The found
        /// types are written to the references only after the locks are released, and callbacks
        /// queued by AddPendingToIdentify run once the list is empty.
        /// </summary>
        internal async Task IdentifyIfPending(List<TagReference> pendingToIdentify = null)
        {
            bool AllowToRun = true;

            if (pendingToIdentify != null)
            {
                // An explicit list skips the Settings.IsEnabled check, so GetSmartShareLink gets
                // types either way.
                if (!IsReady || pendingToIdentify.Count == 0)
                {
                    return;
                }
            }
            else
            {
                pendingToIdentify = this.pendingToIdentify;
                if (!IsReady || pendingToIdentify.Count == 0 || !Settings.IsEnabled)
                {
                    return;
                }
            }

            if (pendingToIdentify.Count > 0)
            {
                // Since we allow inconsistent data input in one bulk, we need to sort them in order to identify tags in one loop
                List<(TagReference, TagType)> pendingMap = new List<(TagReference, TagType)>();
                // Locks are taken in the order this list, then tagStream.
                lock (pendingToIdentify)
                {
                    // Assuming overhead for comparing rest of string
                    pendingToIdentify.Sort((TagReference a, TagReference b) => { return string.CompareOrdinal(a.Text, b.Text); });

                    // Begin finding all tags types.
                    ushort lastValidHint = 0;

                    TagLookup found;
                    TagReference next;

                    lock (tagStream)
                    {
                        using (var reader = GetTagStreamReader())
                        {
                            while (pendingToIdentify.Count > 0)
                            {
                                next = pendingToIdentify.ElementAt(0);

                                // Only entries whose type, ignoring the IsBlacklisted and
                                // InvalidPopularityWeight flags, is Unknown are looked up; the
                                // others are still removed below, together with their repeats.
                                if ((next.Type & ~(TagType.IsBlacklisted | TagType.InvalidPopularityWeight)) == TagType.Unknown)
                                {
                                    if (StaticTagTypesMappings.TryGetValue(next.Text, out TagType staticTagType))
                                    {
                                        pendingMap.Add((next, staticTagType));
                                    }
                                    else
                                    {
                                        // Exact search, so e.g. "cat" can resolve to a stored "cat
                                        // (animal)" but not to "cat ears"; a miss is recorded as
                                        // UnknownI.
                                        found = FindMatch(next.Text, true, reader, ref lastValidHint);
                                        if (found.Text != null)
                                        {
                                            pendingMap.Add((next, found.TagType));
                                        }
                                        else
                                        {
                                            pendingMap.Add((next, TagType.UnknownI));
                                        }
                                    }
                                }

                                // Skip repeated
                                int skipCount = 1;
                                // Entries with the same text are dropped after this one; they
                                // receive the type found for it when the results are applied below.
                                bool nextMapped = pendingMap.Count > 0 && ReferenceEquals(pendingMap[pendingMap.Count - 1].Item1, next);
                                // The list is sorted, so all repeats of next's text are adjacent;
                                // e.g. ["a", "a", "b"] looks up "a" once and removes two entries.
                                for (; skipCount < pendingToIdentify.Count && next.Text.Equals(pendingToIdentify[skipCount].Text, StringComparison.Ordinal); skipCount++)
                                {
                                    var repeating = pendingToIdentify.ElementAt(skipCount);
                                    // next.Type still holds its old value here, because the found
                                    // types are only applied after the loop.
                                    repeating.Type = next.Type; // Annotating repeats.
                                    if (nextMapped)
                                    {
                                        pendingMap.Add((repeating, pendingMap[pendingMap.Count - 1].Item2));
                                    }
                                }
                                pendingToIdentify.RemoveRange(0, skipCount);

                                if (!AllowToRun)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }

                // Types are written only now, after both locks are released.
                foreach (var tuple in pendingMap)
                {
                    tuple.Item1.Type = tuple.Item2;
                }
                pendingMap.Clear();

                // The loop above drains the list, so queued callbacks run after every pass that
                // gets this far; each runs once, and its exceptions are ignored.
                if (pendingToIdentify.Count == 0 && onTagsIdentifiedNotify.Count > 0)
                {
                    lock(onTagsIdentifiedNotify)
                    {
                        while (onTagsIdentifiedNotify.Count > 0)
                        {
                            try
                            {
                                onTagsIdentifiedNotify[0].Invoke();
                            }
                            catch (Exception)
                            {
                            }
                            onTagsIdentifiedNotify.RemoveAt(0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Queues one reference whose type, ignoring the IsBlacklisted and InvalidPopularityWeight
        /// flags, is zero and which is not already queued; this path has no separator check and no
        /// callback.
        /// </summary>
        internal void AddPendingToIdentify(TagReference tagReference)
        {
            lock (pendingToIdentify)
            {
                if ((tagReference.Type & ~(TagType.IsBlacklisted | TagType.InvalidPopularityWeight)) == 0 && !pendingToIdentify.Contains(tagReference))
                    pendingToIdentify.Add(tagReference);
            }
        }

        /// <summary>
        /// Queues the references that are still Unknown, are not separators and are not already
        /// queued. The callback is registered only if at least one reference was added, so when
        /// nothing new is queued it is never invoked.
        /// </summary>
        internal void AddPendingToIdentify(IEnumerable<TagReference> tagReferences, Action addOnTagsIdentifiedCallback = null)
        {
            if (tagReferences == null || tagReferences.Count() == 0)
                return;

            bool disableCallback = false;

            lock (pendingToIdentify)
            {
                foreach (var tagReference in tagReferences)
                {
                    if ((tagReference.Type & ~(TagType.IsBlacklisted | TagType.InvalidPopularityWeight)) == TagType.Unknown && !tagReference.IsTagSeparator && !pendingToIdentify.Contains(tagReference))
                    {
                        pendingToIdentify.Add(tagReference);
                        disableCallback = true;
                    }
                }
            }

            if (addOnTagsIdentifiedCallback != null && disableCallback)
                AddOnTagsIdentifiedCallback(addOnTagsIdentifiedCallback);
        }

        /// <summary>
        /// Lazy prefix search over knownTags, which must be sorted in the same ordinal order as
        /// comparer. Each binary search starts at the slot after the last hit, and a negative
        /// result is complemented into the first entry not below text, where names starting with
        /// text begin. It stops at limit results, ten filtered names, the first name without the
        /// prefix, or the end of the list; e.g. over ["ca", "cat", "cat ears", "dog"] a search for
        /// "cat" yields "cat" and "cat ears".
        /// </summary>
        internal IEnumerable<TagReference> GetSuggestionsFor(string text, int limit = 3, IEnumerable<TagReference> excludeTags = null)
        {
            // As this is an iterator, these checks run when the result is first enumerated, not
            // when the method is called.
            if (!IsReady || !Settings.UseLocalTagSuggestions)
            {
                yield break;
            }

            TagLookup search = new TagLookup
            {
                Text = text,
            };

            int tagsAdded = 0;
            int tagsFiltered = 0;
            int mightHaveFoundAt = 0;

            var res = new List<TagReference>();
            // Filtered names include excluded and rejected ones; ten of them end the search even
            // if fewer than limit suggestions were found.
            while (tagsAdded < limit && tagsFiltered < 10 && (mightHaveFoundAt >= 0 && mightHaveFoundAt < knownTags.Count))
            {
                mightHaveFoundAt = knownTags.BinarySearch(mightHaveFoundAt, knownTags.Count - mightHaveFoundAt, search, comparer);
                if (mightHaveFoundAt < 0)
                {
                    // The complement turns BinarySearch's negative result into the insertion
                    // index; e.g. -3 becomes 2.
                    mightHaveFoundAt = ~mightHaveFoundAt;
                }

                if (mightHaveFoundAt >= 0 && mightHaveFoundAt < knownTags.Count)
                {
                    var tag = knownTags[mightHaveFoundAt];

                    // In sorted order the first name without the prefix ends the run of names that
                    // have it.
                    if (!tag.Text.StartsWith(text, StringComparison.Ordinal))
                    {
                        yield break;
                    }

                    // Tags in excludeTags, when given, are counted as filtered.
                    if (excludeTags != null && excludeTags.Any(x => x.CompositeText.Equals(tag.Text, StringComparison.Ordinal)))
                    {
                        tagsFiltered++;
                    }
                    else if (SuperSafeFilterManager.IsTagAcceptable(tag.Text, tag.TagType, Settings))
                    {
                        tagsAdded++;
                        yield return new TagReference
                        {
                            Type = tag.TagType,
                            CompositeText = tag.Text,
                            TagHighlight = TagHighlight.Suggestion
                        };
                    }
                    else
                    {
                        tagsFiltered++;
                    }

                    mightHaveFoundAt += 1; //We just want to make sure we will not find the same suggestion again
                }
            }

            yield break;
        }

        /// <summary>
        /// Eager prefix search over the bundle itself: a non-exact FindMatch finds the first name
        /// starting with text, and FindNextMatch walks through the following ones with the same
        /// reader, all under lock (tagStream). Results are collected into a list before returning,
        /// stopping at limit accepted names or ten filtered ones; unlike in GetSuggestionsFor, the
        /// readiness checks run at the call.
        /// </summary>
        internal IEnumerable<TagReference> GetAdvancedSuggestionsFor(string text, int limit = 3, IEnumerable<TagReference> excludeTags = null)
        {
            if (!IsReady || !Settings.UseLocalTagSuggestions)
            {
                return Enumerable.Empty<TagReference>();
            }

            TagLookup search = new TagLookup
            {
                Text = text,
            };

            int sourceIndex = UsedKnownTagsByPopularity;
            int tagsAdded = 0;
            int tagsFiltered = 0;

            List<TagReference> res = new List<TagReference>();
            List<TagLookup> knownTagsByPopularityList = KnownTagsByPopularity[sourceIndex];
            ushort suggestionTempBufferPos = 0;
            lock (tagStream)
            {
                using (var reader = GetTagStreamReader())
                {
                    var tag = FindMatch(text, false, reader, ref suggestionTempBufferPos);
                    if (tag.Text != null)
                    {
                        while (tag.Text != null)
                        {
                            // Excluded names are compared with CompositeText ordinally and count
                            // toward the limit of ten filtered names, as do names that
                            // SuperSafeFilterManager rejects.
                            if (excludeTags != null && excludeTags.Any(x => x.CompositeText.Equals(tag.Text, StringComparison.Ordinal)))
                            {
                                tagsFiltered++;
                            }
                            else if (SuperSafeFilterManager.IsTagAcceptable(tag.Text, tag.TagType, Settings))
                            {
                                tagsAdded++;
                                res.Add(new TagReference
                                {
                                    Type = tag.TagType,
                                    CompositeText = tag.Text,
                                    TagHighlight = TagHighlight.Suggestion
                                });
                            }
                            else
                            {
                                tagsFiltered++;
                            }


                            if (tagsAdded >= limit)
                            {
                                break;
                            }
                            else if (tagsFiltered >= 10)
                            {
                                break;
                            }

                            tag = FindNextMatch(text, reader);
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Resolves the post's tag types first, then builds a line naming the characters and
        /// artists, with names found in settingsSet.RuntimeSettings.Tags first, and the site,
        /// followed by the post URL or, if there is none, the source URL.
        /// </summary>
        internal async Task<string> GetSmartShareLink(ImageDataItem idi, SettingsSet settingsSet, string characterResultDelimiter = "**", string artistResultDelimiter = "**")
        {
            // The copied list holds the same TagReference objects, so the types found are written
            // onto idi.Tags' entries, which the filters below then read.
            await IdentifyIfPending(new List<TagReference>(idi.Tags));

            // Joins names between resultDelimiter marks, showing only two before the overflow text
            // once there are more than three; e.g. with "**", ["A","B","C"] gives **A, B and C**,
            // ["A","B","C","D"] gives **A, B and more**, and an empty list gives the bare
            // placeholder without delimiters.
            var joinNamesWithCommasAndAnd = new Func<List<string>, string, string, string, string>
                (
                    (List<string> names, string emptyEnumeratorPlaceholder, string andMorePlaceholder, string resultDelimiter) =>
                    {
                        if (names.Count() <= 0)
                        {
                            return emptyEnumeratorPlaceholder;
                        }

                        string results = resultDelimiter;
                        int limit = Math.Min(3, names.Count);
                        bool appended = false;
                        for (int i = 0; i < names.Count; i++)
                        {
                            if (appended)
                            {
                                if (i >= names.Count() - 1)
                                {
                                    results += " and ";
                                }
                                else if (i >= limit - 1)
                                {
                                    results += andMorePlaceholder;
                                    break;
                                }
                                else
                                {
                                    results += ", ";
                                }
                            }

                            results += names[i];
                            appended = true;
                        }
                        results += resultDelimiter;
                        return results;
                    }
                );

            // OrderByDescending on a bool puts names present in RuntimeSettings.Tags first and
            // keeps the original order within each group; with no characters the text reads Work.
            var characters = joinNamesWithCommasAndAnd(
                idi.Tags
                .Where((tag) => tag.Type == TagType.Character)
                .OrderByDescending((tag) => settingsSet.RuntimeSettings.Tags.Any((favTag) => favTag.CompositeText.Equals(tag.CompositeText, StringComparison.Ordinal)))
                .Select((tag) => tag.CompositeText)
                .ToList(),
                "Work",
                " and more",
                characterResultDelimiter
            );

            var artists = joinNamesWithCommasAndAnd(
                idi.Tags
                .Where((tag) => tag.Type == TagType.Artist)
                .OrderByDescending((tag) => settingsSet.RuntimeSettings.Tags.Any((favTag) => favTag.CompositeText.Equals(tag.CompositeText, StringComparison.Ordinal)))
                .Select((tag) => tag.CompositeText)
                .ToList(),
                "an unknown artist",
                " et al.",
                artistResultDelimiter
            );

            // Falls back from the profile's Name to its FQDN and then to a fixed phrase; e.g. with
            // no typed tags and no profile it reads "Work by an unknown artist at some site".
            string link = $"{characters} by {artists} at {settingsSet.LocalSettings.SelectedBooruProfileItem?.Name ?? settingsSet.LocalSettings.SelectedBooruProfileItem?.FQDN ?? "some site"}";
            // Only one link is added: the post URL when present, otherwise the source URL.
            if (!string.IsNullOrWhiteSpace(idi.PostLink))
            {
                link += Environment.NewLine + "Post URL: " + idi.PostLink;
            }
            else if (!string.IsNullOrWhiteSpace(idi.SourceLink))
            {
                link += Environment.NewLine + "Source URL: " + idi.SourceLink;
            }
            return link;
        }

        /// <summary>
        /// TrimEnd removes every trailing slash before hashing, so "host/" and "host" share one MD5
        /// key; the Fqdn comes from the settings passed in, while the server table comes from the
        /// current Settings.
        /// </summary>
        internal bool CanGetAdvancedTagSuggestions(ITagIdentifierSettings settings)
        {
            var srcFqdn = settings.Fqdn.EndsWith('/') ? settings.Fqdn.TrimEnd('/') : settings.Fqdn;
            return Settings.AvailableTagSuggestionsServers.ContainsKey(ChecksumHelper.GetChecksumFor(srcFqdn, ChecksumAlgorithm.MD5));
        }

        /// <summary>
        /// Asks the tag-suggestions server mapped to the MD5 of the trimmed Fqdn, with a path made
        /// of the filter flag, that hash and the escaped text. Up to three suggestions are returned
        /// after excluded texts are dropped, the first marked OptimalSuggestion when the response
        /// reports FoundOptimal; failures and empty responses give an empty sequence.
        /// </summary>
        internal async Task<IEnumerable<TagReference>> GetAdvancedSuggestionsV2(string text, ITagIdentifierSettings settings, IEnumerable<TagReference> excludeTags = null)
        {
            try
            {
                var srcFqdn = settings.Fqdn.EndsWith('/') ? settings.Fqdn.TrimEnd('/') : settings.Fqdn;
                string url;
                if (Settings.AvailableTagSuggestionsServers.TryGetValue(ChecksumHelper.GetChecksumFor(srcFqdn, ChecksumAlgorithm.MD5), out url))
                {
                    // Sends 0 when Settings.IsEnabled is true and 1 otherwise.
                    var safeFilter = Settings.IsEnabled ? 0 : 1;
                    Uri endpoint = new Uri($"{url}/tag-suggestions/{safeFilter}/{ChecksumHelper.GetChecksumFor(srcFqdn, ChecksumAlgorithm.MD5)}/{Uri.EscapeDataString(text)}");

                    var result = await Web.GetURLJsonAs<TagSuggestionsResponse>(_appInfo.HttpClient, _appInfo.GetHttpRequestTo(endpoint));

                    var suggestionsResponse = result;
                    if (suggestionsResponse?.Tags != null && suggestionsResponse.Tags.Length > 0)
                    {
                        // Lazily evaluated: excludeTags is consulted when the caller enumerates,
                        // and the index i counts the suggestions left after exclusion, so the
                        // optimal mark goes to the first one that survives.
                        return suggestionsResponse.Tags
                            .Where(x => excludeTags == null || !excludeTags.Any(y => x.Text.Equals(y.Text)))
                            .Select((x, i) => new TagReference { CompositeText = x.Text, Type = x.Type, TagHighlight = suggestionsResponse.FoundOptimal && i == 0 ? TagHighlight.OptimalSuggestion : TagHighlight.Suggestion })
                            .Take(3);
                    }
                }
            }
            catch (Exception) { }

            return Enumerable.Empty<TagReference>();
        }

        /// <summary>
        /// Separators are added only when the cloud setting GroupTagsByType is true; a missing
        /// settings set or missing cloud settings counts as false.
        /// </summary>
        private bool UseTagSeparators
        {
            get
            {
                SettingsSet settingsSet;
                return (settingsSet = State.SettingsSet) != null && settingsSet.CloudSettings?.GroupTagsByType == true;
            }
        }
        private TagType[] TagTypesOrder = new TagType[] { TagType.Selected, TagType.Character, TagType.Species, TagType.Copyright, TagType.Artist, TagType.Metadata, TagType.General };

        /// <summary>
        /// Rebuilds ViewingTags into groups, each led by a read-only separator entry: the typed
        /// groups, then Other(s), Metadata, General, Rating(s) and Blacklist(s). The new order is
        /// computed from a snapshot, and the collection is then edited through
        /// Marshaller.MarshalTask under a lock on ViewingTags.
        /// </summary>
        internal void AddMissingSeparators(ObservableCollection<TagReference> ViewingTags, bool initialSelectedGrouping = false)
        {
            if (!UseTagSeparators)
                return;

            TagReference[] existingTags = null;
            lock (ViewingTags)
            {
                existingTags = ViewingTags.Select((x) => x).ToArray();
            }
            var tagsMappedByType = new Dictionary<TagType, List<TagReference>>();
            var tagsMappedByAll = new List<TagReference>();

            foreach (var order in TagTypesOrder)
            {
                var tagWrapper = new List<TagReference>();
                tagsMappedByType.Add(order, tagWrapper);
            }

            // Adds the Selected flag to selected tags that are neither blacklisted nor separators,
            // so that SelectedOrDeterminantTagType puts them under Current tag(s).
            if (initialSelectedGrouping)
            {
                foreach (var tag in existingTags)
                {
                    if (tag.IsSelected && !tag.IsBlacklisted && !tag.IsTagSeparator)
                    {
                        tag.Type |= TagType.Selected;
                    }
                }
            }

            foreach (var tag in existingTags)
            {
                // Only tags whose SelectedOrDeterminantTagType is exactly one of the seven types
                // are grouped here; blacklisted, separator and read-only tags, and tags of any
                // other type, go to the groups built from the remainder below.
                if (tagsMappedByType.ContainsKey(tag.SelectedOrDeterminantTagType) && !tag.IsBlacklisted && !tag.IsTagSeparator && !tag.IsReadOnly)
                {
                    tagsMappedByType[tag.SelectedOrDeterminantTagType].Add(tag);
                }
            }

            foreach (var tagsList in tagsMappedByType.Values)
            {
                // Each group is sorted by ordinal comparison of Text.
                tagsList.Sort((TagReference a, TagReference b) => { return string.CompareOrdinal(a.Text, b.Text); });
                tagsMappedByAll.AddRange(tagsList);
            }

            var expectedOrder = new List<TagReference>();
            foreach (var tagType in TagTypesOrder)
            {
                if (tagsMappedByType[tagType].Count > 0)
                {
                    switch (tagType)
                    {
                        case TagType.Selected:
                            // The header is plural when the group has more than one tag, e.g.
                            // "Current tags" for two; the Species, General and Metadata headers
                            // keep one form.
                            expectedOrder.Add(new TagReference() { Type = tagType, Text = "Current tag" + (tagsMappedByType[tagType].Count > 1 ? "s" : ""), IsSelected = false, IsReadOnly = true, TagHighlight = TagHighlight.Separator });
                            expectedOrder.AddRange(tagsMappedByType[tagType]);
                            break;
                        case TagType.Artist:
                            expectedOrder.Add(new TagReference() { Type = tagType, Text = "Artist" + (tagsMappedByType[tagType].Count > 1 ? "s" : ""), IsSelected = false, IsReadOnly = true, TagHighlight = TagHighlight.Separator });
                            expectedOrder.AddRange(tagsMappedByType[tagType]);
                            break;
                        case TagType.Copyright:
                            expectedOrder.Add(new TagReference() { Type = tagType, Text = "Copyright" + (tagsMappedByType[tagType].Count > 1 ? "s" : ""), IsSelected = false, IsReadOnly = true, TagHighlight = TagHighlight.Separator });
                            expectedOrder.AddRange(tagsMappedByType[tagType]);
                            break;
                        case TagType.Character:
                            expectedOrder.Add(new TagReference() { Type = tagType, Text = "Character" + (tagsMappedByType[tagType].Count > 1 ? "s" : ""), IsSelected = false, IsReadOnly = true, TagHighlight = TagHighlight.Separator });
                            expectedOrder.AddRange(tagsMappedByType[tagType]);
                            break;
                        case TagType.Species:
                            expectedOrder.Add(new TagReference() { Type = tagType, Text = "Species", IsSelected = false, IsReadOnly = true, TagHighlight = TagHighlight.Separator });
                            expectedOrder.AddRange(tagsMappedByType[tagType]);
                            break;
                    }
                }
            }

            // The remainder is everything not grouped above, minus separators; it splits into
            // non-rating tags that are not blacklisted, blacklisted non-rating tags, and rating
            // tags, each ordered by Text with the default culture-aware string comparison.
            var otherTags = existingTags.Except(tagsMappedByAll).Where(x => !x.IsTagSeparator);
            var otherTagsSafe = otherTags
                            .Where((x) => !x.IsBlacklisted && x.Type != TagType.Rating)
                            .OrderBy((x) => x.Text);

            var otherTagsBlacklisted = otherTags
                            .Where((x) => x.IsBlacklisted && x.Type != TagType.Rating)
                            .OrderBy((x) => x.Text);

            var otherTagsRating = otherTags
                            .Where((x) => x.Type == TagType.Rating)
                            .OrderBy((x) => x.Text);



            if (otherTagsSafe.Count() > 0)
            {
                // The Other(s) header is typed UnknownI, as is the Blacklist(s) header below.
                expectedOrder.Add(new TagReference() { Type = TagType.UnknownI, Text = "Other" + (otherTagsSafe.Count() > 1 ? "s" : ""), IsSelected = false, IsReadOnly = true, TagHighlight = TagHighlight.Separator });
                expectedOrder.AddRange(otherTagsSafe);
            }

            foreach (var tagType in TagTypesOrder)
            {
                if (tagsMappedByType[tagType].Count > 0)
                {
                    switch (tagType)
                    {
                        case TagType.General:
                            expectedOrder.Add(new TagReference() { Type = tagType, Text = "General", IsSelected = false, IsReadOnly = true, TagHighlight = TagHighlight.Separator });
                            expectedOrder.AddRange(tagsMappedByType[tagType]);
                            break;
                        case TagType.Metadata:
                            expectedOrder.Add(new TagReference() { Type = tagType, Text = "Metadata", IsSelected = false, IsReadOnly = true, TagHighlight = TagHighlight.Separator });
                            expectedOrder.AddRange(tagsMappedByType[tagType]);
                            break;
                    }
                }
            }

            if (otherTagsRating.Count() > 0)
            {
                expectedOrder.Add(new TagReference() { Type = TagType.Rating, Text = "Rating" + (otherTagsRating.Count() > 1 ? "s" : ""), IsSelected = false, IsReadOnly = true, TagHighlight = TagHighlight.Separator });
                expectedOrder.AddRange(otherTagsRating);
            }

            if (otherTagsBlacklisted.Count() > 0)
            {
                expectedOrder.Add(new TagReference() { Type = TagType.UnknownI, Text = "Blacklist" + (otherTagsBlacklisted.Count() > 1 ? "s" : ""), IsSelected = false, IsReadOnly = true, TagHighlight = TagHighlight.Separator });
                expectedOrder.AddRange(otherTagsBlacklisted);
            }

            // Edits ViewingTags in place rather than replacing it: a slot whose CompositeText or
            // TagHighlight differs gets the expected entry inserted there, pushing the old item
            // right, and items beyond the expected length are trimmed at the end. E.g. a view of
            // [X, A] against an expected [A]: A is inserted at 0, giving [A, X, A], and trimming
            // leaves [A].
            Action actionFunc = () =>
            {
                lock (ViewingTags)
                {
                    for (int i = 0; i < expectedOrder.Count; i++)
                    {
                        // Past the current end of the collection, the remaining expected entries
                        // are appended.
                        if (ViewingTags.Count <= i)
                       { 
                            ViewingTags.Add(expectedOrder[i]);
                       }
                        else if (string.CompareOrdinal(expectedOrder[i].CompositeText, ViewingTags[i].CompositeText) != 0 || expectedOrder[i].TagHighlight != ViewingTags[i].TagHighlight)
                        {
                            if (expectedOrder[i].CompositeText != ViewingTags[i].CompositeText || expectedOrder[i].TagHighlight != ViewingTags[i].TagHighlight)
                            {
                                ViewingTags.Insert(i, expectedOrder[i]);
                            }
                            else
                            {
                                ViewingTags.RemoveAt(i--);
                            }
                        }
                    }

                    while (ViewingTags.Count > expectedOrder.Count)
                    {
                        ViewingTags.RemoveAt(expectedOrder.Count);
                    }
                    expectedOrder = null;
                }
            };
            // The collection edits all happen inside actionFunc, which is handed to
            // Marshaller.MarshalTask.
            Marshaller.MarshalTask(actionFunc);
        }
    }
}
