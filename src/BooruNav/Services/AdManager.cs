/*
 * Maps each ad kind to its ad unit ID, answers false whenever asked whether an ad may be shown,
 * and records the local time of the first successful ad load.
 */
using Android.Content;
using System;

namespace BooruNav.Services
{
    internal static class AdManager
    {
        private static DateTime? FirstAdDisplayedAt;

        internal static bool CanDisplayNextAd(Ad ad)
        {
            return false;
        }

        internal static string GetNextAdUnitId(Ad ad)
            => ad switch
            {
                Ad.Main => "AD_UNIT_ID_MAIN", // Ad units received by AdMob
                Ad.Post => "AD_UNIT_ID_POST",
                _ => throw new Exception("ATTEMPTING TO DISPLAY UNKNOWN AD TYPE"),
            };

        internal static void AdHasBeenSuccessfullyLoaded(Ad ad)
        {
            // Only the first successful load sets the timestamp; later loads keep it.
            if (FirstAdDisplayedAt is null)
                FirstAdDisplayedAt = DateTime.Now;
        }
    }
}
