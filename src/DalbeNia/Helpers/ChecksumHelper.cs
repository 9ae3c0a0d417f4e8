/*
 * Extension helpers that turn text into a lowercase hex digest of its UTF-8 bytes using MD5,
 * SHA-256 or double SHA-256, and re-encode hex strings as base64. The hex output of GetChecksumFor
 * can be passed to HexToB64 to get the same digest bytes in base64.
 */
using DalbeNia.Enums;
using System;
using System.Security.Cryptography;
using System.Text;

namespace DalbeNia.Helpers
{
    internal static class ChecksumHelper
    {
        // Converts hex string into base64 string
        internal static string HexToB64(this string inputHex)
        {
            // Each byte takes two hex characters and an odd trailing character is dropped, e.g.
            // "abc" gives the single byte 0xAB.
            byte[] inputBytes = new byte[inputHex.Length / 2];
            for (int i = 0; i < inputBytes.Length; i++)
            {
                inputBytes[i] = Convert.ToByte(inputHex.Substring(i * 2, 2), 16);
            }
            return Convert.ToBase64String(inputBytes);
        }

        // Converts input string into its hex checksum using the given algorithm
        internal static string GetChecksumFor(this string input, ChecksumAlgorithm checksumAlgorithm)
        {
            // A null input is hashed as the empty string.
            input ??= string.Empty;

            string result;

            switch (checksumAlgorithm)
            {
                case ChecksumAlgorithm.MD5:
                    using (MD5 md5 = MD5.Create())
                    {
                        byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
                        StringBuilder stringBuilder = new StringBuilder();

                        // Each byte becomes two lowercase hex digits, so the 16-byte MD5 digest
                        // gives 32 characters.
                        foreach (byte b in hash)
                            stringBuilder.Append(b.ToString("x2"));

                        result = stringBuilder.ToString();
                    }
                    break;
                case ChecksumAlgorithm.SHA256:
                    using (SHA256 sha256 = SHA256.Create())
                    {
                        byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
                        StringBuilder stringBuilder = new StringBuilder();

                        // The 32-byte SHA-256 digest gives 64 hex characters.
                        foreach (byte b in hash)
                            stringBuilder.Append(b.ToString("x2"));

                        result = stringBuilder.ToString();
                    }
                    break;
                case ChecksumAlgorithm.SHA256x2:
                    using (SHA256 sha256x2 = SHA256.Create())
                    {
                        // The second pass hashes the raw 32-byte first digest, not its hex text.
                        byte[] hashX2 = sha256x2.ComputeHash(sha256x2.ComputeHash(Encoding.UTF8.GetBytes(input)));
                        StringBuilder stringBuilder = new StringBuilder();

                        foreach (byte b in hashX2)
                            stringBuilder.Append(b.ToString("x2"));

                        result = stringBuilder.ToString();
                    }
                    break;
                default:
                    // Any other algorithm value returns the input unchanged rather than a digest.
                    return input;
            }

            return result;
        }
    }
}
