/*
 * Captures the current display's size, density and orientation into the shared State.Screen. Each
 * call replaces the previous Screen object.
 */
using Android.Content;
using Android.Content.Res;
using Android.Util;
using Android.Views;
using DalbeNia.Emvvm.Models;
using DalbeNia.Emvvm;
using DalbeNia.Emvvm.Helpers;
using Android.App;

namespace BooruNav.Droid.PlatformUtils
{
	public static class OrientationHelper
	{
		public static void UpdateScreenData(Activity activity)
		{
			Display display = activity.WindowManager.DefaultDisplay;
			Android.Graphics.Point size = new Android.Graphics.Point();
			// GetSize fills the point with the display size, stored as MaxWidth and MaxHeight,
			// while Width and Height come from DisplayMetrics.
			display.GetSize(size);
			int screenWidth = size.X;
			int screenHeight = size.Y;
			DisplayMetrics dM = activity.Resources.DisplayMetrics;
			State.Screen = new Screen
			{
				Orientation = ScreenHelper.ConvertToUniversalOrientation(Application.Context.Resources.Configuration.Orientation),
				RawDpiX = dM.Xdpi,
				RawDpiY = dM.Ydpi,
				Height = dM.HeightPixels,
				MaxHeight = screenHeight,
				Width = dM.WidthPixels,
				MaxWidth = screenWidth,
				ScaleFactor = dM.ScaledDensity
			};
		}
	}
}
