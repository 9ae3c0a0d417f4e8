/*
 * Converts between px, dp and sp using display metrics taken from the first Activity passed in and
 * cached in a static field for every later call. The direct conversions round up to the next whole
 * pixel or unit. The mixed dp/sp conversions go through pixels.
 */
using System;

using Android.Runtime;
using Android.Util;
using Android.App;

namespace BooruNav.Droid.PlatformUtils
{
    internal static class ComplexUnitTypeHelper
    {
        /// <summary>
        /// Filled once and never refreshed, so metrics from later activities or later density
        /// changes are not picked up.
        /// </summary>
        static DisplayMetrics __displayMetrics;
        internal static DisplayMetrics GetDisplayMetrics(Activity activity)
        {
            if (__displayMetrics == null)
            {
                __displayMetrics = activity.Resources.DisplayMetrics;
            }

            return __displayMetrics;
        }

        internal static int DpToPx (Activity activity, int dp)
        {
            var displayMetrics = GetDisplayMetrics(activity);
            // The float product is rounded up: 10dp at density 2.625 is 26.25, giving 27 px.
            return (int)Math.Ceiling((double)(dp * displayMetrics.Density));
        }

        internal static int SpToPx(Activity activity, int sp)
        {
            var displayMetrics = GetDisplayMetrics(activity);
            return (int)Math.Ceiling((double)(sp * displayMetrics.ScaledDensity));
        }

        internal static int PxToDp(Activity activity, int px)
        {
            var displayMetrics = GetDisplayMetrics(activity);
            return (int)Math.Ceiling((double)(px / displayMetrics.Density));
        }

        internal static int PxToSp(Activity activity, int px)
        {
            var displayMetrics = GetDisplayMetrics(activity);
            return (int)Math.Ceiling((double)(px / displayMetrics.ScaledDensity));
        }

        internal static int DpToSp(Activity activity, int dp)
        {
            var displayMetrics = GetDisplayMetrics(activity);
            // Rounds up through DpToPx, then truncates the division: 10dp with both densities
            // 2.625 gives 27 / 2.625 = 10.28, giving 10.
            return (int)(DpToPx(activity, dp) / displayMetrics.ScaledDensity);
        }

        internal static int SpToDp(Activity activity, int sp)
        {
            var displayMetrics = GetDisplayMetrics(activity);
            // Both steps round up, so the result can exceed the exact value by one.
            return PxToDp(activity, SpToPx(activity, sp));
        }
    }
}
