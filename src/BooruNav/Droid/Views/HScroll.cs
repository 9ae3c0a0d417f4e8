/*
 * Horizontal scroll view registered under a fixed Java name so layouts can inflate it; Initialize
 * is empty, so it behaves like HorizontalScrollView.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace BooruNav.Droid.Views
{
	[Register("boorunav.Droid.Views.HScroll")]
	public class HScroll : HorizontalScrollView
    {
        /// <summary>
        /// Used when wrapping an existing Java instance; it does not call Initialize.
        /// </summary>
        public HScroll(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public HScroll(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Initialize();
        }

        public HScroll(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
            Initialize();
        }

        void Initialize()
        {

        }
    }
}
