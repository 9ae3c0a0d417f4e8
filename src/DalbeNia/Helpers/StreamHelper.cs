using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace DalbeNia.Helpers
{
    internal static class StreamHelper
    {
        /// <summary>
        /// Reads the rest of the stream as UTF-8 text (a byte order mark, if any, picks the encoding).
        /// </summary>
        internal static async Task<string> ReadFullyAsStringAsync(this Stream stream)
        {
            using var reader = new StreamReader(stream, Encoding.UTF8, true, 16384, true);
            return await reader.ReadToEndAsync().ConfigureAwait(false);
        }
    }
}
