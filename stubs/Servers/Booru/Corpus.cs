// Stand-in for the booru sites: the one corpus of posts that every dialect serves, and the search
// rules they share.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Servers.Booru
{
    public sealed class CorpusTag
    {
        public string Name { get; set; }
        /// <summary>general, artist, character, copyright, meta or species.</summary>
        public string Type { get; set; }
    }

    public sealed class CorpusPost
    {
        public long Id { get; set; }
        /// <summary>s, q or e.</summary>
        public string Rating { get; set; }
        public int Score { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string Source { get; set; }
        public DateTime Created { get; set; }
        public long? Parent_Id { get; set; }
        public List<CorpusTag> Tags { get; set; }

        public string RatingWord => Rating switch { "s" => "safe", "q" => "questionable", _ => "explicit" };

        public IEnumerable<string> TagNames(string type) => Tags.Where(t => t.Type == type).Select(t => t.Name);
    }

    public sealed class Corpus
    {
        public List<CorpusPost> Posts { get; set; }

        public static Corpus Load(string path = null)
        {
            using var stream = path != null
                ? File.OpenRead(path)
                : typeof(Corpus).Assembly.GetManifestResourceStream("Servers.Booru.corpus.json");
            var corpus = JsonSerializer.Deserialize<Corpus>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            corpus.Posts = corpus.Posts.OrderByDescending(p => p.Id).ToList();
            return corpus;
        }

        /// <summary>
        /// The posts matching every term, newest first. Terms: "tag", "-tag", "rating:x" and
        /// "-rating:x" (x by its first letter), and, where <paramref name="bareRatings"/>, the
        /// words safe, questionable (or suggestive) and explicit. A tag matches by its name, or
        /// by the prefixed form Philomena sites show ("artist:name", "oc:name"), with '_' and ' '
        /// alike and case ignored. "all" and empty terms match everything.
        /// </summary>
        public List<CorpusPost> Search(IEnumerable<string> terms, bool bareRatings = false)
        {
            var result = Posts.AsEnumerable();
            foreach (var raw in terms.Select(Normalize).Where(t => t.Length > 0 && t != "all"))
            {
                var negated = raw.StartsWith('-');
                var term = negated ? raw.Substring(1) : raw;
                Func<CorpusPost, bool> match;
                if (term.StartsWith("rating:") && term.Length > "rating:".Length)
                    match = p => p.Rating[0] == term["rating:".Length];
                else if (bareRatings && term is "safe" or "questionable" or "suggestive" or "explicit")
                    match = p => p.Rating[0] == (term == "suggestive" ? 'q' : term[0]);
                else
                    match = p => p.Tags.Any(t => Normalize(t.Name) == term || Normalize(PhilomenaName(t)) == term);
                result = result.Where(p => match(p) != negated).ToList();
            }
            return result.ToList();
        }

        /// <summary>
        /// Tag names starting with the text, most used first, with their post counts.
        /// </summary>
        public List<(CorpusTag Tag, int Count)> Autocomplete(string prefix, int limit)
        {
            var text = Normalize(prefix ?? string.Empty).TrimEnd('*');
            return Posts.SelectMany(p => p.Tags)
                .GroupBy(t => t.Name)
                .Select(g => (Tag: g.First(), Count: g.Count()))
                .Where(x => text.Length > 0 && Normalize(x.Tag.Name).StartsWith(text))
                .OrderByDescending(x => x.Count).ThenBy(x => x.Tag.Name)
                .Take(limit)
                .ToList();
        }

        public CorpusPost Find(long id) => Posts.FirstOrDefault(p => p.Id == id);

        public static string PhilomenaName(CorpusTag tag) => tag.Type switch
        {
            "artist" => "artist:" + tag.Name,
            "character" => "oc:" + tag.Name,
            _ => tag.Name
        };

        private static string Normalize(string text) => text.Trim().Replace('_', ' ').ToLowerInvariant();
    }
}
