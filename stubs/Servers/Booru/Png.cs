// Stand-in for the booru sites' image files: real PNG pictures of the stated size, made on request.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Servers.Booru
{
    /// <summary>
    /// The real sites serve the uploaded works themselves. Here each picture is a PNG computed from
    /// its size and seed and cached for the life of the process, so the same post and variant
    /// always give identical bytes.
    /// </summary>
    public static class Png
    {
        private static readonly ConcurrentDictionary<(int, int, int), byte[]> cache = new();

        /// <summary>
        /// A picture of the given size in a colour taken from the seed, crossed by a lighter
        /// diagonal band, so sizes and posts can be told apart at a glance.
        /// </summary>
        public static byte[] Make(int width, int height, int seed)
            => cache.GetOrAdd((Math.Max(1, width), Math.Max(1, height), seed), key => Encode(key.Item1, key.Item2, key.Item3));

        private static byte[] Encode(int width, int height, int seed)
        {
            var color = new[] { (byte)(60 + seed * 53 % 160), (byte)(60 + seed * 97 % 160), (byte)(60 + seed * 31 % 160) };
            var raw = new byte[(width * 3 + 1) * height];
            for (int y = 0, i = 0; y < height; y++)
            {
                raw[i++] = 0;
                for (int x = 0; x < width; x++)
                    for (int c = 0; c < 3; c++)
                        raw[i++] = Math.Abs(x * height / width - y) < height / 10 + 1 ? (byte)(color[c] + 60) : color[c];
            }

            using var output = new MemoryStream();
            output.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            var header = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(header, width);
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
            header[8] = 8; // bits per channel
            header[9] = 2; // RGB
            WriteChunk(output, "IHDR", header);
            using (var compressed = new MemoryStream())
            {
                using (var zlib = new ZLibStream(compressed, CompressionLevel.Fastest, true))
                    zlib.Write(raw);
                WriteChunk(output, "IDAT", compressed.ToArray());
            }
            WriteChunk(output, "IEND", Array.Empty<byte>());
            return output.ToArray();
        }

        private static void WriteChunk(Stream output, string type, byte[] data)
        {
            var buffer = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(buffer, data.Length);
            output.Write(buffer);
            var typeAndData = new byte[4 + data.Length];
            Encoding.ASCII.GetBytes(type).CopyTo(typeAndData, 0);
            data.CopyTo(typeAndData, 4);
            output.Write(typeAndData);
            BinaryPrimitives.WriteUInt32BigEndian(buffer, Crc32(typeAndData));
            output.Write(buffer);
        }

        private static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (var b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return ~crc;
        }
    }
}
