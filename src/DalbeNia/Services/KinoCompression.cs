using System.IO.Compression;

namespace DalbeNia.Services
{
    /// <summary>
    /// Describes the compression algorithm to be
    /// applied by a Compression helper class
    /// </summary>
    enum CompressionAlgorithm
    {
        None,
        Deflate,
        GZip,
        GZipFast
    }

    /// <summary>
    /// Envelopes a compression response
    /// </summary>
    struct CompressionOperationResponse
    {
        /// <summary>
        /// As a struct, an unset response has Success false and null Bytes, Data and Message.
        /// </summary>
        internal byte[] Bytes;
        internal string Data;
        internal string Message;
        internal bool Success;
    }
}
