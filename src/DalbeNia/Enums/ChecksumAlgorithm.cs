namespace DalbeNia.Enums
{
    /// <summary>
    /// Contains the available checksum generation algorithms.
    /// </summary>
    enum ChecksumAlgorithm
    {
        /// <summary>
        /// Unknown is zero, so an unset algorithm reads as Unknown.
        /// </summary>
        Unknown,
        MD5,
        SHA256,
        SHA256x2
    }
}
