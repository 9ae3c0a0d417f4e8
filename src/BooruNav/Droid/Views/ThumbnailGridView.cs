/*
 * RecyclerView registered for layout inflation that republishes each size change as a C# event
 * with the new and old dimensions. No other behavior is added to the base class.
 */
using System;

using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;

namespace BooruNav.Droid.Views
{
    [Register("boorunav.Droid.Views.ThumbnailGridView")]
    public class ThumbnailGridView : RecyclerView
    {
        public delegate void SizeChangedHandler(int width, int height, int oldWidth, int oldHeight);
        public event SizeChangedHandler SizeChanged;

        public ThumbnailGridView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public ThumbnailGridView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public ThumbnailGridView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
        }

        /// <summary>
        /// The event fires after the base class has handled the resize, so handlers see the view at
        /// its new size; nothing happens without subscribers.
        /// </summary>
        protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
            base.OnSizeChanged(w, h, oldw, oldh);

            SizeChanged?.Invoke(w, h, oldw, oldh);
        }
    }
}
