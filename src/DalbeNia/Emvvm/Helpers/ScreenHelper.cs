/*
 * Maps Android's configuration orientation to the library's own ScreenOrientation value.
 */
using DalbeNia.Emvvm.Enums;

namespace DalbeNia.Emvvm.Helpers
{
    internal static class ScreenHelper
    {
        internal static ScreenOrientation ConvertToUniversalOrientation(Android.Content.Res.Orientation orientation)
        {
            // Any value other than landscape or portrait, such as square or undefined, becomes
            // Unknown.
            return orientation switch
            {
                Android.Content.Res.Orientation.Landscape => ScreenOrientation.Landscape,
                Android.Content.Res.Orientation.Portrait => ScreenOrientation.Portrait,
                _ => ScreenOrientation.Unknown,
            };
        }
    }
}
