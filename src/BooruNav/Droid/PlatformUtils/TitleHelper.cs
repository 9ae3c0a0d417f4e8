/*
 * Extension that wraps a string in a SpannableString colored over its full length, optionally
 * storing it in a shared cache keyed by text and color.
 */
using Android.Graphics;
using Android.Text;
using Android.Text.Style;
using DalbeNia.Services;

namespace BooruNav.Droid.PlatformUtils
{
	public static class TitleHelper
	{
		public static SpannableString PaintText(this string text, Color color, bool mayUseCache = false)
		{
			// Null and empty both become a single space, so the span always covers at least one
			// character.
			text = text ?? string.Empty;
			if (string.IsNullOrEmpty(text))
				text = " ";
			SpannableString spanString = null;
			if (mayUseCache)
				ElementCache<SpannableString>.GetSharedElement((text, color));
			if (spanString == null)
			{
				spanString = new SpannableString(text);
				// ExclusiveExclusive keeps the span from growing over text inserted at either end.
				spanString.SetSpan(new ForegroundColorSpan(color), 0, text.Length, SpanTypes.ExclusiveExclusive);
				if (mayUseCache)
					ElementCache<SpannableString>.StoreSharedElement((text, color), spanString);
			}
			return spanString;
		}
	}
}
