using System;

namespace DalbeNia.Helpers
{
    /// <summary>
    /// Fits sizes into boxes keeping their aspect ratio, and maps values between ranges.
    /// </summary>
    internal static class ScaleHelper
    {
        /// <summary>
        /// Shrinks <paramref name="size"/> to fit inside <paramref name="box"/>; a size that already
        /// fits, or has no area, is returned unchanged (never upscales).
        /// </summary>
        internal static (double width, double height) DownscaleToFitDimensions((double width, double height) size, (double width, double height) box)
        {
            if (size.width <= box.width && size.height <= box.height)
                return size;
            return ScaleToFitDimensions(size, box);
        }

        /// <summary>
        /// Scales <paramref name="size"/> up or down so that it just fits inside <paramref name="box"/>.
        /// A size with no area is returned unchanged.
        /// </summary>
        internal static (double width, double height) ScaleToFitDimensions((double width, double height) size, (double width, double height) box)
        {
            if (size.width <= 0 || size.height <= 0)
                return size;
            double factor = Math.Min(box.width / size.width, box.height / size.height);
            return (size.width * factor, size.height * factor);
        }

        /// <summary>
        /// Shrinks <paramref name="size"/> to at most <paramref name="maxWidth"/> wide, keeping its
        /// aspect ratio; narrower sizes are returned unchanged.
        /// </summary>
        internal static (double width, double height) DownscaleToFitWidth((double width, double height) size, double maxWidth)
        {
            if (size.width <= maxWidth || size.width <= 0)
                return size;
            return (maxWidth, size.height * maxWidth / size.width);
        }

        /// <summary>
        /// Maps <c>value</c> from the range min..max onto the target range, e.g. 40 in 0..100 onto
        /// 0..250 gives 100.
        /// </summary>
        internal static double GetLinearScaledValueToTarget(this (double min, double value, double max) source, (double min, double max) target)
        {
            if (source.max == source.min)
                return target.min;
            return target.min + (source.value - source.min) / (source.max - source.min) * (target.max - target.min);
        }
    }
}
