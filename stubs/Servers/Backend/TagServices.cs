// Stand-in for the app's tag-bundle and tag-suggestion services, and for the back-end's static
// pictures: computed from the booru sites' corpus (Booru/corpus.json).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Servers.Booru;

namespace Servers.Backend
{
    public static class TagServices
    {
        /// <summary>A corpus tag type as the value of the app's TagType enum.</summary>
        public static int TypeValue(string type) => type switch
        {
            "artist" => 2,
            "copyright" => 4,
            "character" => 8,
            "species" => 16,
            "meta" => 128,
            _ => 1
        };

        /// <summary>Lower case, spaces for underscores: the form the app keeps tags in.</summary>
        public static string Normalize(string tag) => tag.Trim().Replace('_', ' ').ToLowerInvariant();

        public static string Md5(string text)
            => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

        /// <summary>
        /// The bundle text that the app's TagIdentifier reads, before gzip. Header: three 8-digit
        /// upper-case hex numbers (hint section length, hint step, tag data length). Hints: 7
        /// chars each, the first 3 chars of a tag ('N' pads shorter tags, and shorter prefixes)
        /// and the 4-digit hex offset of its block in steps. Tag data: one block per 3-char key, "_XXXXXXXX_" (chars
        /// until the next block) then "\t{tag}T{type}" entries in ordinal order, padded with spaces
        /// so every block starts at a multiple of the step. A final block of spaces lets the
        /// reader, which stops a little before the end, reach the last tag.
        /// </summary>
        public static string BuildBundle(IEnumerable<(string Name, int Type)> tags)
        {
            var groups = tags
                .Select(t => (Name: Normalize(t.Name), t.Type))
                .Where(t => t.Name.Length > 0 && t.Name.All(c => c < 128 && c != '\t' && c != 'T'))
                .GroupBy(t => t.Name, StringComparer.Ordinal).Select(g => g.First())
                .OrderBy(t => t.Name, StringComparer.Ordinal)
                .GroupBy(t => HintKey(t.Name))
                .ToList();

            for (var step = 16; ; step *= 2)
            {
                var hints = new StringBuilder();
                var data = new StringBuilder();
                var keys = new HashSet<string>();

                foreach (var group in groups)
                {
                    var entries = string.Concat(group.Select(t => "\t" + t.Name + "T" + t.Type));
                    var padding = (step - (10 + entries.Length) % step) % step;
                    // The block is also the start for one- and two-char searches ("c", "ca") that
                    // no earlier block holds.
                    var name = group.First().Name;
                    foreach (var key in new[] { HintKey(name.Substring(0, 1)), HintKey(name.Substring(0, Math.Min(2, name.Length))), group.Key })
                    {
                        if (keys.Add(key))
                        {
                            hints.Append(key).Append((data.Length / step).ToString("X4"));
                        }
                    }
                    data.Append('_').Append((entries.Length + padding).ToString("X8")).Append('_')
                        .Append(entries).Append(' ', padding);
                }

                if (data.Length / step > ushort.MaxValue)
                {
                    continue;
                }

                data.Append('_').Append(128.ToString("X8")).Append('_').Append(' ', 128);

                return hints.Length.ToString("X8") + step.ToString("X8") + data.Length.ToString("X8") + hints + data;
            }
        }

        private static string HintKey(string name) => (name + "NN").Substring(0, 3);

        public static byte[] Gzip(string text)
        {
            using var output = new MemoryStream();
            using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
            {
                var bytes = Encoding.ASCII.GetBytes(text);
                gzip.Write(bytes, 0, bytes.Length);
            }
            return output.ToArray();
        }

        /// <summary>
        /// Suggestions for what the user typed, from the corpus posts (only safe ones when
        /// safeOnly). When the text is a tag: that tag first ("fo" true), then the tags seen most
        /// often with it. Otherwise the tags that start with the text, most used first.
        /// </summary>
        public static JsonObject Suggest(Corpus corpus, string text, bool safeOnly)
        {
            text = Normalize(text);
            var types = corpus.Posts.SelectMany(p => p.Tags).GroupBy(t => Normalize(t.Name)).ToDictionary(g => g.Key, g => TypeValue(g.First().Type));
            var posts = corpus.Posts
                .Where(p => !safeOnly || p.Rating == "s")
                .Select(p => p.Tags.Select(t => Normalize(t.Name)).ToList())
                .ToList();
            var counts = posts.SelectMany(t => t).GroupBy(t => t).ToDictionary(g => g.Key, g => g.Count());

            List<string> found;
            var exact = counts.ContainsKey(text);

            if (exact)
            {
                found = posts.Where(p => p.Contains(text)).SelectMany(p => p).Where(t => t != text)
                    .GroupBy(t => t).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
                    .Select(g => g.Key).Prepend(text).Take(10).ToList();
            }
            else
            {
                found = counts.Keys.Where(t => t.StartsWith(text, StringComparison.Ordinal))
                    .OrderByDescending(t => counts[t]).ThenBy(t => t, StringComparer.Ordinal).Take(10).ToList();
            }

            var list = new JsonArray();
            foreach (var tag in found)
            {
                list.Add(new JsonObject { ["x"] = tag, ["y"] = types[tag] });
            }
            return new JsonObject { ["t"] = list, ["fo"] = exact };
        }

        /// <summary>A PNG of one colour, derived from the name.</summary>
        public static byte[] Png(string name, int width, int height)
        {
            var colour = MD5.HashData(Encoding.UTF8.GetBytes(name));
            var row = new byte[1 + width * 3];
            for (var x = 0; x < width; x++)
            {
                row[1 + x * 3] = colour[0];
                row[2 + x * 3] = colour[1];
                row[3 + x * 3] = colour[2];
            }

            using var pixels = new MemoryStream();
            using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal))
            {
                for (var y = 0; y < height; y++)
                {
                    zlib.Write(row, 0, row.Length);
                }
            }

            using var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            WriteBigEndian(header, 0, (uint)width);
            WriteBigEndian(header, 4, (uint)height);
            header[8] = 8;
            header[9] = 2;
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", pixels.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static void Chunk(Stream png, string type, byte[] content)
        {
            var bytes = new byte[12 + content.Length];
            WriteBigEndian(bytes, 0, (uint)content.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, bytes, 4);
            content.CopyTo(bytes, 8);
            WriteBigEndian(bytes, 8 + content.Length, Crc32(bytes, 4, 4 + content.Length));
            png.Write(bytes, 0, bytes.Length);
        }

        private static void WriteBigEndian(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        private static uint Crc32(byte[] buffer, int offset, int count)
        {
            var crc = 0xFFFFFFFFu;
            for (var i = offset; i < offset + count; i++)
            {
                crc ^= buffer[i];
                for (var bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
                }
            }
            return ~crc;
        }
    }
}
