/*
 * ImageView whose drawing skips missing or recycled bitmaps and discards any exception thrown
 * while drawing. It also raises DeviceResourcesManager.MaximumTextureSizeForDevice whenever a
 * canvas allows a wider bitmap than the width stored there. Size changes are exposed as an event
 * that includes the sender.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using BooruNav.Services;

namespace BooruNav.Droid.Views
{
    [Register("boorunav.Droid.Views.ThreadSafeImageView")]
    public class ThreadSafeImageView : ImageView
    {
        public ThreadSafeImageView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public ThreadSafeImageView(Context context) : base(context)
        {
            Initialize();
        }

        public ThreadSafeImageView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Initialize();
        }

        public ThreadSafeImageView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
            Initialize();
        }

        void Initialize()
        {

        }

        protected override void OnDraw(Canvas canvas)
        {
            try
            {
                // Drawing a recycled bitmap throws on Android, so the frame is left empty instead.
                if (Drawable is BitmapDrawable bitmapDrawable)
                {
                    if (bitmapDrawable.Bitmap == null || bitmapDrawable.Bitmap.IsRecycled)
                    {
                        return;
                    }
                }

                // we only care about the width part, beause the width will often be higher than the height, thus limiting the size of supported textures
                if (DeviceResourcesManager.MaximumTextureSizeForDevice.Item1 < canvas.MaximumBitmapWidth)
                {
                    DeviceResourcesManager.MaximumTextureSizeForDevice = (canvas.MaximumBitmapWidth, canvas.MaximumBitmapHeight);
                }

                // Any exception from the base draw is swallowed, so the view shows nothing for
                // that frame instead of crashing.
                base.OnDraw(canvas);
            }
            catch (Exception)
            {
                // nothing can be done in case of an error
                // canvas might seize being for some reason
            }
        }

        // Size changed hack
        public delegate void SizeChangedHandler(object sender, int width, int height, int oldWidth, int oldHeight);
        public event SizeChangedHandler SizeChanged;

        protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
            base.OnSizeChanged(w, h, oldw, oldh);

            // The sender is passed along, so one handler can serve several image views.
            SizeChanged?.Invoke(this, w, h, oldw, oldh);
        }
    }
}
