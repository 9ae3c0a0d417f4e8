/*
 * Picks the stream wrapper that matches a stored file's compression algorithm, inflating when
 * reading and deflating when writing. Each wrapper is built without leaveOpen, so disposing it
 * also disposes the stream it wraps. Compressed output is complete only once the wrapper is
 * disposed.
 */
using System.IO;
using System.IO.Compression;

namespace DalbeNia.Services
{
    /// <summary>
    /// Wraps streams for the <see cref="CompressionAlgorithm"/> of a stored file. GZipFast writes
    /// ordinary GZip at the fastest level, so it reads back like GZip.
    /// </summary>
    internal static class Compression
    {
        internal static Stream GetDecompressionStreamFor(Stream stream, CompressionAlgorithm compressionAlgorithm)
        {
            switch (compressionAlgorithm)
            {
                case CompressionAlgorithm.Deflate:
                    return new DeflateStream(stream, CompressionMode.Decompress);
                case CompressionAlgorithm.GZip:
                case CompressionAlgorithm.GZipFast:
                    return new GZipStream(stream, CompressionMode.Decompress);
                // Any other value, None included, hands back the given stream itself.
                default:
                    return stream;
            }
        }

        internal static Stream GetCompressionStreamFor(Stream stream, CompressionAlgorithm compressionAlgorithm)
        {
            switch (compressionAlgorithm)
            {
                case CompressionAlgorithm.Deflate:
                    // Optimal favors smaller output over speed.
                    return new DeflateStream(stream, CompressionLevel.Optimal);
                case CompressionAlgorithm.GZip:
                    return new GZipStream(stream, CompressionLevel.Optimal);
                case CompressionAlgorithm.GZipFast:
                    return new GZipStream(stream, CompressionLevel.Fastest);
                default:
                    return stream;
            }
        }
    }
}
