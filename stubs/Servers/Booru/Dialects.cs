// Stand-in for the booru sites: each site's answers, computed from the request and the corpus in
// the form that kind of site gives them (JSON, XML or HTML pages). Unknown paths answer 404 in
// plain text, so that the adapters for other kinds of site fail cleanly on them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Servers.Booru
{
    /// <summary>
    /// Serve chooses an answer by site name and path, searches the one corpus shared by every site
    /// and writes JSON, XML or an HTML page. The real sites each keep their own posts and host
    /// their files elsewhere. Here every site's posts come from the same corpus, and every picture
    /// URL points back to the requesting host, where a PNG is made on demand.
    /// </summary>
    public static class Dialects
    {
        /// <summary>
        /// Posts on one list page of the HTML sites and of the APIs that take no page size.
        /// </summary>
        public const int FixedPageSize = 20;

        private static readonly Regex ImagePath = new Regex(@"^/img/(\d+)/(full|sample|preview|w\d+)(?:_\d+)?\.\w+$|^/assets/thumbnail_(\d+)\.\w+$|^/images/(\d+)\.\w+$|^/t\d+/(\d+)\.jpg$|^/api/data/(\d+)-(full|w\d+)$");

        public static Task Serve(HttpContext context, string site, Corpus corpus)
        {
            var request = context.Request;
            var path = request.Path.Value ?? "/";
            var query = request.Query;
            var image = ImagePath.Match(path);
            if (image.Success)
                return Image(context, corpus, image);
            if (path == "/favicon.ico")
                return Send(context, "image/png", Png.Make(32, 32, site.Length));

            object json = null;
            string text = null, contentType = null;
            switch (site, path)
            {
                case ("danbooru", "/posts.json"):
                    // Danbooru caps limit at 200. Here any positive limit is used as given, and a
                    // limit of zero or less gives an empty list through Page.
                    json = Page(corpus.Search(Terms(query["tags"])), Int(query["page"], 1) - 1, Int(query["limit"], 20)).Select(p => Danbooru(context, p));
                    break;
                case ("danbooru", "/tags/autocomplete.json"):
                    json = corpus.Autocomplete(query["search[name_matches]"], 10).Select(x => new { name = x.Tag.Name, category = Category(x.Tag), post_count = x.Count });
                    break;
                case ("danbooru", "/autocomplete.json"):
                    json = corpus.Autocomplete(query["search[query]"], 10).Select(x => new { label = x.Tag.Name, category = Category(x.Tag), post_count = x.Count });
                    break;
                case ("shimmie", "/api/danbooru/find_posts/index.json"):
                {
                    var found = corpus.Search(Terms(query["tags"]));
                    var limit = Int(query["limit"], 20);
                    var offset = (Int(query["page"], 1) - 1) * limit;
                    (text, contentType) = (Xml("posts", new { count = found.Count, offset }, Page(found, offset / limit, limit).Select(p => ("post", (object)new
                    {
                        id = p.Id, tags = string.Join(" ", p.Tags.Select(t => t.Name)), file_name = $"{p.Id}.png", file_url = Url(context, p, "full"),
                        width = p.Width, height = p.Height, preview_url = Url(context, p, "preview"), preview_width = Size(p, "preview").Width,
                        preview_height = Size(p, "preview").Height, rating = p.Rating, score = p.Score, source = p.Source,
                        date = p.Created.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    }))), "application/xml");
                    break;
                }
                case ("shimmie", "/api/internal/autocomplete"):
                    json = corpus.Autocomplete(query["s"], Int(query["limit"], 10)).ToDictionary(x => x.Tag.Name, x => x.Count);
                    break;
                case ("shimmie", _) when path.StartsWith("/post/list"):
                {
                    // /post/list/{tags}/{page} or /post/list/{page}, pages from 1.
                    var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Skip(2).Select(Uri.UnescapeDataString).ToArray();
                    var page = segments.Length > 0 ? Int(segments[^1], 1) : 1;
                    var found = Page(corpus.Search(segments.Length > 1 ? Terms(segments[0]) : Array.Empty<string>()), page - 1, FixedPageSize);
                    (text, contentType) = (Html("<div class=\"shm-image-list\">" + string.Concat(found.Select(p =>
                        $"<a href=\"/post/view/{p.Id}\" class=\"thumb shm-thumb shm-thumb-link\" data-post-id=\"{p.Id}\" id=\"thumb_{p.Id}\">" +
                        $"<img id=\"thumb_{p.Id}\" title=\"{Encode(string.Join(" ", p.Tags.Select(Prefixed).Append($"score:{p.Score}").Append($"rating:{p.Rating}")))} // {p.Width}x{p.Height} // {p.Width * p.Height / 2048}KB\" " +
                        $"alt=\"post\" width=\"{Size(p, "preview").Width}\" height=\"{Size(p, "preview").Height}\" src=\"/img/{p.Id}/preview.png\"></a>\n")) + "</div>"), "text/html");
                    break;
                }
                case ("shimmie", _) when path.StartsWith("/post/view/") && corpus.Find(Int(path.Substring("/post/view/".Length), 0)) is CorpusPost post:
                    (text, contentType) = (Html($"<img alt=\"main image\" class=\"shm-main-image\" id=\"main_image\" src=\"/img/{post.Id}/full.png\">\n" +
                        $"<table class=\"image_info form\"><tr><th>Uploader</th><td>uploader</td></tr>\n<tr><th>Source</th>\n<td>{Encode(post.Source)}</td>\n</tr></table>"), "text/html");
                    break;
                case ("derpibooru", "/api/v1/json/search"):
                {
                    var found = corpus.Search(((string)query["q"] ?? string.Empty).Split(','), true);
                    json = new { total = found.Count, images = Page(found, Int(query["page"], 1) - 1, Int(query["per_page"], 25)).Select(p => Philomena(context, p)) };
                    break;
                }
                case ("e621", "/post/index.json"):
                    json = Page(corpus.Search(Terms(query["tags"])), Int(query["page"], 1) - 1, Int(query["limit"], 20)).Select(p => new
                    {
                        id = p.Id, parent_id = p.Parent_Id, sources = new[] { p.Source }, tags = string.Join(" ", p.Tags.Select(t => t.Name)), rating = p.Rating,
                        width = p.Width, height = p.Height, file_url = Url(context, p, "full"),
                        sample_url = Url(context, p, "sample"), sample_width = Size(p, "sample").Width, sample_height = Size(p, "sample").Height,
                        preview_url = Url(context, p, "preview"), preview_width = Size(p, "preview").Width, preview_height = Size(p, "preview").Height,
                        score = p.Score, change = new DateTimeOffset(p.Created).ToUnixTimeSeconds()
                    });
                    break;
                case ("e621v2", "/post/index.json"):
                    context.Response.StatusCode = 403;
                    (text, contentType) = ("{\"success\":false,\"reason\":\"Outdated API: use /posts.json\"}", "application/json");
                    break;
                case ("e621v2", "/posts.json"):
                    json = new
                    {
                        posts = Page(corpus.Search(Terms(query["tags"])), Int(query["page"], 1) - 1, Int(query["limit"], 20)).Select(p => new
                        {
                            id = p.Id, sources = new[] { p.Source }, rating = p.Rating,
                            tags = new[] { "general", "species", "character", "artist", "copyright", "meta" }.ToDictionary(type => type, type => p.TagNames(type).ToArray()),
                            file = new { width = p.Width, height = p.Height, ext = "png", url = Url(context, p, "full") },
                            sample = new { has = p.Width > 850, width = Size(p, "sample").Width, height = Size(p, "sample").Height, url = Url(context, p, "sample") },
                            preview = new { width = Size(p, "preview").Width, height = Size(p, "preview").Height, url = Url(context, p, "preview") }
                        })
                    };
                    break;
                case ("rails", "/posts.json"):
                case ("rails", "/search.json"):
                {
                    // Tags come as one query, q=a&&b.
                    var found = corpus.Search(((string)query["q"] ?? string.Empty).Split("&&", StringSplitOptions.RemoveEmptyEntries), true)
                        .Where(p => (string)query["filter_id"] != "1" || p.Rating != "e").ToList();
                    var images = Page(found, Int(query["page"], 1) - 1, FixedPageSize).Select(p => Philomena(context, p, true));
                    json = path == "/posts.json" ? new { total = found.Count, images } : new { total = found.Count, search = images };
                    break;
                }
                case ("gelbooru", "/index.php") when query["page"] == "dapi":
                {
                    var found = corpus.Search(Terms(query["tags"]));
                    var limit = Int(query["limit"], 100);
                    var page = Int(query["pid"], 0);
                    (text, contentType) = (Xml("posts", new { count = found.Count, offset = page * limit }, Page(found, page, limit).Select(p => ("post", (object)new
                    {
                        height = p.Height, score = p.Score, file_url = Url(context, p, "full"), parent_id = p.Parent_Id?.ToString() ?? string.Empty,
                        sample_url = Url(context, p, "sample"), sample_width = Size(p, "sample").Width, sample_height = Size(p, "sample").Height,
                        preview_url = Url(context, p, "preview"), rating = p.Rating, tags = " " + string.Join(" ", p.Tags.Select(t => t.Name)) + " ",
                        id = p.Id, width = p.Width, change = new DateTimeOffset(p.Created).ToUnixTimeSeconds(),
                        created_at = p.Created.ToString("ddd MMM dd HH:mm:ss '+0000' yyyy", CultureInfo.InvariantCulture), source = p.Source,
                        preview_width = Size(p, "preview").Width, preview_height = Size(p, "preview").Height
                    }))), "application/xml");
                    break;
                }
                case ("gelbooru", "/index.php") when query["page"] == "autocomplete2":
                    json = corpus.Autocomplete(query["term"], 10).Select(x => new { label = x.Tag.Name, category = GelbooruCategory(x.Tag), post_count = x.Count });
                    break;
                case ("gelbooru", "/index.php") when query["page"] == "autocomplete":
                    json = corpus.Autocomplete(query["term"], 10).Select(x => x.Tag.Name);
                    break;
                case ("gelbooru", "/autocomplete.php"):
                    json = corpus.Autocomplete(query["q"], 10).Select(x => new { label = $"{x.Tag.Name} ({x.Count})", value = x.Tag.Name });
                    break;
                case ("booru-org", "/index.php") when query["page"] == "post" && query["s"] == "list":
                {
                    // pid counts posts, not pages.
                    var found = corpus.Search(Terms(query["tags"])).Skip(Int(query["pid"], 0)).Take(FixedPageSize);
                    (text, contentType) = (Html("<div class=\"content\">" + string.Concat(found.Select(p =>
                        $"<span class=\"thumb\" id=\"s{p.Id}\"><a id=\"p{p.Id}\" href=\"index.php?page=post&amp;s=view&amp;id={p.Id}\">" +
                        $"<img src=\"{Url(context, p, "preview")}\" alt=\"post\" border=\"0\" title=\" {Encode(string.Join(" ", p.Tags.Select(Prefixed)))} score:{p.Score} rating:{p.RatingWord}\" class=\"preview\"/></a></span>\n")) + "</div>"), "text/html");
                    break;
                }
                case ("booru-org", "/index.php") when query["page"] == "post" && query["s"] == "view" && corpus.Find(Int(query["id"], 0)) is CorpusPost post:
                    (text, contentType) = (Html("<div id=\"tag_list\"><ul>\n" + string.Concat(post.Tags.Select(t =>
                        $"<li><a href=\"index.php?page=post&amp;s=list&amp;tags={Encode(t.Name)}\">{Encode(t.Name)}</a> {Count(corpus, t)}</li>\n")) +
                        $"<li>Statistics</li>\n<li>Id: {post.Id}</li>\n<li>Posted: {post.Created.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}<br />by uploader</li>\n" +
                        $"<li>Size: {post.Width}x{post.Height}</li>\n<li>Source: {Encode(post.Source)}</li>\n<li>Rating: {post.RatingWord}</li>\n<li>Score: {post.Score} </li>\n</ul></div>\n" +
                        $"<img alt=\"img\" src=\"{Url(context, post, "full")}\" id=\"image\" width=\"{post.Width}\" height=\"{post.Height}\" />"), "text/html");
                    break;
                case ("booru-us", "/index.php") when query["r"] == "posts/index":
                {
                    // page counts from 0; the page shown in bold counts from 1.
                    var page = Int(query["page"], 0);
                    var all = corpus.Search(Terms(query["q"]));
                    var found = Page(all, page, FixedPageSize);
                    var pages = (all.Count + FixedPageSize - 1) / FixedPageSize;
                    (text, contentType) = (Html(found.Count == 0
                        ? "<div class=\"container\">No results matched your search.</div>"
                        : "<div class=\"container\"><div class=\"thumbail-container\">" + string.Concat(found.Select(p =>
                            $"<div><a id=\"{p.Id}\" href=\"index.php?r=posts/view&amp;id={p.Id}\"><img src=\"{Origin(context)}/assets/thumbnail_{p.Id}.png\" " +
                            $"title=\"{Encode(string.Join(", ", p.Tags.Select(Prefixed).Append($"score:{p.Score}").Append($"rating:{p.RatingWord}")))}\" /></a></div>\n")) +
                            "</div><div class=\"pagination\">" + string.Concat(Enumerable.Range(1, pages).Select(n => n == page + 1 ? $"<b>{n}</b>" : $"<a href=\"index.php?r=posts/index&amp;page={n - 1}\">{n}</a>")) + "</div></div>"), "text/html");
                    break;
                }
                case ("booru-us", "/index.php") when query["r"] == "posts/view" && corpus.Find(Int(query["id"], 0)) is CorpusPost post:
                    (text, contentType) = (Html("<div class=\"container\"><ul>" + string.Concat(post.Tags.Select(t =>
                        $"<li class=\"{(t.Type is "species" ? "general" : t.Type is "meta" ? "metadata" : t.Type)}-tag\"><a href=\"index.php?r=posts/index&amp;q={Encode(t.Name)}\">{Encode(t.Name)}</a><span>{Count(corpus, t)}</span></li>")) +
                        $"<li class=\"info\">Score: {post.Score}</li><li class=\"info\">Size: {post.Width}w x {post.Height}h</li></ul>" +
                        $"<img src=\"{Origin(context)}/images/{post.Id}.png\" /></div>"), "text/html");
                    break;
                case ("cursor", "/api/query/entity"):
                {
                    // The cursor is the offset of the next page; none is given after the last.
                    var found = corpus.Search(Terms(query["query"]));
                    var offset = query.ContainsKey("cursor") ? int.Parse(Encoding.ASCII.GetString(Convert.FromBase64String(query["cursor"])), CultureInfo.InvariantCulture) : 0;
                    json = new
                    {
                        data = found.Skip(offset).Take(FixedPageSize).Select(p => new
                        {
                            key = p.Id.ToString(CultureInfo.InvariantCulture),
                            contentType = "image/png",
                            tags = p.Tags.ToDictionary(t => t.Name + t.Type switch { "artist" => "#artist", "character" => "#character", "copyright" => "#origin", _ => string.Empty }, t => 1),
                            ratings = new Dictionary<string, int> { ["safe"] = p.Rating == "s" ? 9 : 0, ["questionable"] = p.Rating == "q" ? 9 : 0, ["explicit"] = p.Rating == "e" ? 9 : 0 },
                            transforms = new Dictionary<string, string> { [""] = $"{p.Id}-full", ["w=1000:image/png"] = $"{p.Id}-w1000", ["w=300:image/png"] = $"{p.Id}-w300" },
                            attributes = new { width = p.Width, height = p.Height, color = new { r = 90, g = 90, b = 120, a = 1.0 }, edgeColor = new { r = 40, g = 40, b = 60, a = 1.0 } }
                        }),
                        cursor = offset + FixedPageSize < found.Count ? Convert.ToBase64String(Encoding.ASCII.GetBytes((offset + FixedPageSize).ToString(CultureInfo.InvariantCulture))) : null
                    };
                    break;
                }
                case ("cursor", "/api/query/tag"):
                    json = new { data = corpus.Autocomplete(query["prefix"], Int(query["limit"], 10)).ToDictionary(x => x.Tag.Name + x.Tag.Type switch { "artist" => "#artist", "character" => "#character", "copyright" => "#origin", _ => string.Empty }, x => x.Count) };
                    break;
                case ("konachan", "/post.json"):
                    json = Page(corpus.Search(Terms(query["tags"])), Int(query["page"], 1) - 1, Int(query["limit"], 20)).Select(p => new
                    {
                        id = p.Id, tags = string.Join(" ", p.Tags.Select(t => t.Name)), created_at = new DateTimeOffset(p.Created).ToUnixTimeSeconds(), source = p.Source,
                        score = p.Score, rating = p.Rating, parent_id = p.Parent_Id, file_url = Url(context, p, "full"), width = p.Width, height = p.Height,
                        sample_url = Url(context, p, "sample"), sample_width = Size(p, "sample").Width, sample_height = Size(p, "sample").Height,
                        preview_url = Url(context, p, "preview"), actual_preview_width = Size(p, "preview").Width, actual_preview_height = Size(p, "preview").Height
                    });
                    break;
                case ("konachan", "/tag.json"):
                    json = corpus.Autocomplete(query["name"], Int(query["limit"], 10)).Select(x => new { name = x.Tag.Name, count = x.Count, type = Category(x.Tag), ambiguous = false });
                    break;
                case ("ibsearch", "/api/v1/images.json"):
                    json = Page(corpus.Search(Terms(query["q"])), Int(query["page"], 1) - 1, Int(query["limit"], 20)).Select(p => new
                    {
                        id = p.Id, path = $"/img/{p.Id}/full.png", folder = p.Id / 1000, width = p.Width, height = p.Height,
                        tags = string.Join(" ", p.Tags.Select(t => t.Name)), rating = p.Rating, source = p.Source
                    });
                    break;
                case ("cure", "/booru/api/json"):
                {
                    var rating = (string)query["f"] ?? "a";
                    var found = corpus.Search(Terms(query["q"])).Where(p => rating == "a" || p.Rating == rating);
                    json = new
                    {
                        success = true, error = (string)null,
                        results = Page(found.ToList(), Int(query["p"], 1) - 1, Int(query["s"], 20)).Select(p => new
                        {
                            id = p.Id, url = Url(context, p, "full"), previewURL = Url(context, p, "preview"), page = $"{Origin(context)}/post/{p.Id}",
                            sourceURL = p.Source, tag = string.Join(" ", p.Tags.Select(t => t.Name)), rating = p.Rating, width = p.Width, height = p.Height
                        })
                    };
                    break;
                }
            }

            if (json != null)
                return Send(context, "application/json", JsonSerializer.SerializeToUtf8Bytes(json));
            if (text != null)
                return Send(context, contentType, Encoding.UTF8.GetBytes(text));
            context.Response.StatusCode = 404;
            return Send(context, "text/plain", Encoding.UTF8.GetBytes("Not found"));
        }

        private static Task Image(HttpContext context, Corpus corpus, Match match)
        {
            var id = long.Parse(match.Groups.Cast<Group>().Skip(1).First(g => g.Success && char.IsDigit(g.Value[0])).Value, CultureInfo.InvariantCulture);
            var variant = match.Groups[2].Success ? match.Groups[2].Value : match.Groups[7].Success ? match.Groups[7].Value
                : match.Groups[3].Success || match.Groups[5].Success ? "preview" : "full";
            if (corpus.Find(id) is not CorpusPost post)
            {
                context.Response.StatusCode = 404;
                return Send(context, "text/plain", Encoding.UTF8.GetBytes("Not found"));
            }
            var (width, height) = Size(post, variant);
            return Send(context, "image/png", Png.Make(width, height, Seed(post, variant)));
        }

        /// <summary>
        /// The size of a post's picture: "full" as stored, "sample" fitted to 850 wide,
        /// "preview" fitted into 150 by 150, "wN" fitted to N wide.
        /// </summary>
        public static (int Width, int Height) Size(CorpusPost post, string variant)
        {
            double scale = variant switch
            {
                "sample" => Math.Min(1.0, 850.0 / post.Width),
                "preview" => Math.Min(1.0, Math.Min(150.0 / post.Width, 150.0 / post.Height)),
                _ when variant.StartsWith('w') => Math.Min(1.0, int.Parse(variant.Substring(1), CultureInfo.InvariantCulture) / (double)post.Width),
                _ => 1.0
            };
            return ((int)(post.Width * scale), (int)(post.Height * scale));
        }

        private static int Seed(CorpusPost post, string variant) => (int)post.Id * 7 + variant.Length;

        private static string Origin(HttpContext context) => $"{context.Request.Scheme}://{context.Request.Host}";

        // The file name carries the post id, as a site's own names differ from post to post.
        private static string Url(HttpContext context, CorpusPost post, string variant) => $"{Origin(context)}/img/{post.Id}/{variant}_{post.Id}.png";

        private static IEnumerable<string> Terms(string tags) => (tags ?? string.Empty).Split(new[] { ' ', '+' }, StringSplitOptions.RemoveEmptyEntries);

        private static List<T> Page<T>(IList<T> items, int index, int size) => index < 0 || size <= 0 ? new List<T>() : items.Skip(index * size).Take(size).ToList();

        private static int Int(string value, int fallback) => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : fallback;

        private static int Count(Corpus corpus, CorpusTag tag) => corpus.Posts.Count(p => p.Tags.Any(t => t.Name == tag.Name));

        /// <summary>Danbooru's tag categories: 0 general, 1 artist, 3 copyright, 4 character, 5 meta.</summary>
        private static int Category(CorpusTag tag) => tag.Type switch { "artist" => 1, "copyright" => 3, "character" => 4, "meta" => 5, _ => 0 };

        private static string GelbooruCategory(CorpusTag tag) => tag.Type switch { "general" => "tag", "meta" => "metadata", "character" => "4", _ => tag.Type };

        /// <summary>A tag as list-page titles show it: "artist:", "character:" or "series:" before the name.</summary>
        private static string Prefixed(CorpusTag tag) => tag.Type switch { "artist" => "artist:", "character" => "character:", "copyright" => "series:", _ => string.Empty } + tag.Name;

        /// <summary>
        /// Danbooru gives each post's own file extension. Here file_ext is always "png", because
        /// every picture this stub serves is a PNG.
        /// </summary>
        private static object Danbooru(HttpContext context, CorpusPost p) => new
        {
            id = p.Id, created_at = p.Created, updated_at = p.Created, score = p.Score, source = p.Source, rating = p.Rating, parent_id = p.Parent_Id,
            image_width = p.Width, image_height = p.Height, file_ext = "png",
            tag_string = string.Join(" ", p.Tags.Select(t => t.Name)),
            tag_string_general = string.Join(" ", p.TagNames("general").Concat(p.TagNames("species"))),
            tag_string_artist = string.Join(" ", p.TagNames("artist")), tag_string_character = string.Join(" ", p.TagNames("character")),
            tag_string_copyright = string.Join(" ", p.TagNames("copyright")), tag_string_meta = string.Join(" ", p.TagNames("meta")),
            file_url = Url(context, p, "full"), has_large = p.Width > 850, large_file_url = Url(context, p, p.Width > 850 ? "sample" : "full"),
            preview_file_url = Url(context, p, "preview")
        };

        /// <summary>A post as Philomena sites give it: the rating among the tags, absolute picture URLs.</summary>
        private static object Philomena(HttpContext context, CorpusPost p, bool tagsAsText = false)
        {
            var tags = p.Tags.Select(t => Corpus.PhilomenaName(t).Replace('_', ' ')).Append(p.RatingWord).ToList();
            return new
            {
                id = p.Id, tags = tagsAsText ? (object)string.Join(", ", tags) : tags, source_url = p.Source, width = p.Width, height = p.Height,
                created_at = p.Created, updated_at = p.Created,
                representations = new { thumb = Url(context, p, "preview"), large = Url(context, p, "sample"), full = Url(context, p, "full") }
            };
        }

        private static string Encode(string text) => WebUtility.HtmlEncode(text ?? string.Empty);

        private static string Html(string body) => $"<!DOCTYPE html>\n<html><head><title>booru</title></head><body>\n{body}\n</body></html>";

        private static string Xml(string root, object rootAttributes, IEnumerable<(string Name, object Attributes)> children)
            => $"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<{root}{Attributes(rootAttributes)}>\n" + string.Concat(children.Select(c => $"<{c.Name}{Attributes(c.Attributes)}/>\n")) + $"</{root}>";

        private static string Attributes(object values)
            => string.Concat(values.GetType().GetProperties().Select(p => $" {p.Name}=\"{Encode(Convert.ToString(p.GetValue(values), CultureInfo.InvariantCulture))}\""));

        private static async Task Send(HttpContext context, string contentType, byte[] body)
        {
            context.Response.ContentType = contentType;
            context.Response.ContentLength = body.Length;
            await context.Response.Body.WriteAsync(body);
        }
    }
}
