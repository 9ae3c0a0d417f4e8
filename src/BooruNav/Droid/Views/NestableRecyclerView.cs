/*
 * RecyclerView that discards the measure specs given by its parent and measures itself from the
 * screen size stored in BooruNav.State.Screen. The other constructors and Initialize add nothing
 * beyond the base class.
 */
using System;

using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Util;
using Android.Views;

using AndroidX.RecyclerView.Widget;

namespace BooruNav.Droid.Views
{
    [Register("boorunav.Droid.Views.NestableRecyclerView")]
    public class NestableRecyclerView : RecyclerView
    {
        public NestableRecyclerView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public NestableRecyclerView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Initialize();
        }

        public NestableRecyclerView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
            Initialize();
        }

        void Initialize()
        {

        }

        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            // The raw screen sizes cast to int are used as measure specs. Their top mode bits are
            // zero, so Android reads them as UNSPECIFIED with that size, whatever limits the
            // parent set.
            base.OnMeasure((int)BooruNav.State.Screen.Width, (int)BooruNav.State.Screen.Height);
        }
    }
}
