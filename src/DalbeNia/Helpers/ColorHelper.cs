using Android.Graphics;
using System;
using System.Globalization;

namespace DalbeNia.Helpers
{
    /// <summary>
    /// Colors from hex strings ("#RRGGBB", or "#AARRGGBB" with alpha first, as Android writes
    /// them) and simple color arithmetic.
    /// </summary>
    internal static class ColorHelper
    {
        internal static Color PlatformColorFromHexString(string hex)
            => ColorOrNullFromHexString(hex)?.GetPlatformColor() ?? throw new FormatException($"\"{hex}\" is not a #RRGGBB or #AARRGGBB color.");

        /// <summary>
        /// The color's channels, or null for null or anything that is not #RRGGBB or #AARRGGBB.
        /// </summary>
        internal static (int R, int G, int B, int A)? ColorOrNullFromHexString(string hex)
        {
            if (hex == null || !hex.StartsWith("#") || (hex.Length != 7 && hex.Length != 9)
                || !uint.TryParse(hex.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint value))
                return null;
            if (hex.Length == 7)
                value |= 0xFF000000;
            return ((int)(value >> 16) & 0xFF, (int)(value >> 8) & 0xFF, (int)value & 0xFF, (int)(value >> 24));
        }

        internal static Color GetPlatformColor(this (int R, int G, int B, int A) color)
            => Color.Argb(color.A, color.R, color.G, color.B);

        /// <summary>
        /// Mixes every channel (alpha too): 0 gives <paramref name="color"/>, 1 gives
        /// <paramref name="other"/>.
        /// </summary>
        internal static Color BlendColors(this Color color, Color other, double factor)
        {
            int Mix(byte a, byte b) => (int)Math.Round(a + (b - a) * factor);
            return Color.Argb(Mix(color.A, other.A), Mix(color.R, other.R), Mix(color.G, other.G), Mix(color.B, other.B));
        }

        /// <summary>
        /// The same color with alpha set to <paramref name="alpha"/> (0 to 1).
        /// </summary>
        internal static Color SetAlpha(this Color color, double alpha)
            => Color.Argb((int)Math.Round(Math.Clamp(alpha, 0, 1) * 255), color.R, color.G, color.B);

        /// <summary>
        /// The same color with its alpha multiplied by <paramref name="factor"/>.
        /// </summary>
        internal static Color MultiplyAlpha(this Color color, double factor)
            => Color.Argb((int)Math.Round(Math.Clamp(color.A * factor, 0, 255)), color.R, color.G, color.B);
    }
}
