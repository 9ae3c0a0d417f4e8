using System.IO;
using System.Threading.Tasks;
using Android.Graphics;
using BooruNav.Interfaces;

namespace BooruNav.Droid.PlatformUtils
{
    /// <summary>
    /// Decodes the pictures that BasicImageData downloads and shows itself (the BooruNav display
    /// handler rather than Glide).
    /// </summary>
    internal static class BitmapHelper
    {
        /// <summary>
        /// Width and height of the picture in the stream, 0 where it cannot be decoded. The MIME type
        /// is not read (null), so the caller keeps the one it has.
        /// </summary>
        internal static async Task<(double, double, string)> GetBitmapDimensionsFromStream(Stream stream)
        {
            var bitmap = await DecodeAsync(stream).ConfigureAwait(false);
            return bitmap == null ? (0, 0, null) : (bitmap.Width, bitmap.Height, null);
        }

        /// <summary>
        /// The picture in the stream, decoded whole; the decode size is not applied.
        /// </summary>
        internal static Task<Bitmap> GetResizedBitmapFromStream(Stream stream, (double Width, double Height, string MimeType, VisualContentType VisualContentType) media, (double Width, double Height) decodeSize, bool resize) => DecodeAsync(stream);

        private static async Task<Bitmap> DecodeAsync(Stream stream)
        {
            var memory = new MemoryStream();
            await stream.CopyToAsync(memory).ConfigureAwait(false);
            return await BitmapFactory.DecodeByteArrayAsync(memory.GetBuffer(), 0, (int)memory.Length).ConfigureAwait(false);
        }
    }
}
