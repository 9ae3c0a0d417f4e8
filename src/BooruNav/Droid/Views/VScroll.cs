/*
 * ScrollView registered for inflation that does no touch scrolling of its own, because touch
 * events are always reported as unhandled.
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
    [Register("boorunav.Droid.Views.VScroll")]
    public class VScroll : ScrollView
    {
        public VScroll(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public VScroll(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Initialize();
        }

        public VScroll(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
            Initialize();
        }

        void Initialize()
        {

        }

        public override bool OnTouchEvent(MotionEvent e)
        {
            // Returns false without calling the base handler, so this view never scrolls from
            // touch here and the event goes back to its parent as unhandled.
            return false;
        }
    }
}
