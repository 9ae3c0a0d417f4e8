using System.Globalization;

namespace DalbeNia.Helpers
{
    internal static class ConversionHelper
    {
        private static readonly string[] units = { "B", "KB", "MB", "GB", "TB" };

        /// <summary>
        /// Formats a byte count with 1024-based units, e.g. 1536 gives "1.5 KB" and 512 gives "512 B".
        /// </summary>
        internal static string ConvertBytesToString(long bytes)
        {
            double value = bytes;
            int unit = 0;
            while (System.Math.Abs(value) >= 1024 && unit < units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            return value.ToString(unit == 0 ? "0" : "0.#", CultureInfo.InvariantCulture) + " " + units[unit];
        }
    }
}
