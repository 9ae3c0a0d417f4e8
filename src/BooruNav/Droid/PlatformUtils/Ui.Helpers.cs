/*
 * Android view helpers. One sizes a ListView to the summed height of every item view plus
 * dividers. The other recolors a drawable according to its concrete type, unwrapping wrappers
 * recursively.
 */
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Util;
using Android.Views;
using Android.Widget;
using Java.Lang;
using DalbeNia.Emvvm.Interfaces;
using VideoView = Android.Widget.VideoView;

namespace BooruNav.Droid.PlatformUtils
{
	internal static class UI
	{
		public static bool SetListViewHeightBasedOnItems(this ListView listView, BaseAdapter notYetLinkedAdapter = null)
		{
			// The adapter already set on the list takes precedence over the one passed in.
			BaseAdapter linkedAdapter = (BaseAdapter) listView.Adapter ?? notYetLinkedAdapter;
			// The adapter must be bound through IBindable; otherwise nothing is resized and false
			// is returned.
			if (linkedAdapter != null && ((IBindable)linkedAdapter).IsBound)
			{
				int cachedCount = linkedAdapter.Count;
				int totalHeight = 0;
				for (int i = 0; i < cachedCount; i++)
				{
					View listItem = linkedAdapter.GetView(i, null, listView);
					if (listItem != null)
					{
						// Items not yet laid out report zero height, so they are measured with
						// unspecified specs (0, 0) and the measured height is used.
						if (listItem.Height <= 0)
						{
							listItem.Measure(0, 0);
							totalHeight += listItem.MeasuredHeight;
						}
						else
							totalHeight += listItem.Height;
					}
				}

				// Dividers sit only between items: with 4 items of 50 px and 2 px dividers, the
				// height is 200 + 6 = 206.
				int totalDividerHeight = cachedCount > 0 ? listView.DividerHeight * (cachedCount - 1) : 0;

				ViewGroup.LayoutParams par = listView.LayoutParameters;
				par.Height = totalHeight + totalDividerHeight;
				listView.LayoutParameters = par;
				listView.RequestLayout();
				return true;
			}
			else
				return false;
		}

		/// <summary>
		/// Returns the parent's width when the parent is a View with a positive width, else 0.
		/// </summary>
		private static int getParentWidth(IViewParent parent)
		{
			if ((parent as View) != null)
			{
				int parentWidth = ((View) parent).Width;
				if (parentWidth > 0)
					return parentWidth;
			}

			return 0;
		}

		public static bool SetDrawableColor(Drawable drawable, Color color)
		{
			// Wrappers are unwrapped recursively; a drawable of any type not handled here is left
			// unchanged, and false is returned.
			if (drawable is DrawableWrapper wrapper)
				return SetDrawableColor (wrapper.Drawable, color);
			else if (drawable is ShapeDrawable shapeDrawable)
			{
				shapeDrawable.Paint.Color = color;
				return true;
			}
			else if (drawable is GradientDrawable gradientDrawable)
			{
				gradientDrawable.SetColor((int)color);
				return true;
			}
			else if (drawable is ColorDrawable colorDrawable)
			{
				colorDrawable.Color = color;
				return true;
			}
			return false;
		}

	}
}
