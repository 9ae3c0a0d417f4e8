/*
 * ViewPager that republishes each size change as a plain C# event carrying the new and old width
 * and height, raised after the base class has processed the change.
 */
using System;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;
using Android.Views;
using AndroidX.ViewPager.Widget;

namespace BooruNav.Droid.Views
{
    [Register("boorunav.Droid.Views.PostFlipViewer")]
    public class PostFlipViewer : ViewPager
    {
        public delegate void SizeChangedHandler(int width, int height, int oldWidth, int oldHeight);
        public event SizeChangedHandler SizeChanged;
        
        public PostFlipViewer(Context context) : base(context)
        {
        }

        public PostFlipViewer(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public PostFlipViewer(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }
        
        protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
            base.OnSizeChanged(w, h, oldw, oldh);

            // Raised after the base handling, so subscribers see the updated size; nothing happens
            // when there are no subscribers.
            SizeChanged?.Invoke(w, h, oldw, oldh);
        }
    }
}
