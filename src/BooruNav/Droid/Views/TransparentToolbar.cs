/*
 * AppCompat Toolbar subclass with pass-through constructors only, and no behavior of its own
 * beyond the base Toolbar. Unlike the other views here, it carries no Register attribute.
 */
using System;

using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Util;
using Android.Views;
using AndroidX.AppCompat.Widget;

namespace BooruNav.Droid.Views
{
    public class TransparentToolbar : Toolbar
    {
        public TransparentToolbar(Context context) : base(context)
        {
        }

        public TransparentToolbar(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public TransparentToolbar(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }

        /// <summary>
        /// Used when wrapping an existing Java instance; like the other constructors, it only
        /// forwards to the base Toolbar.
        /// </summary>
        public TransparentToolbar(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        void Initialize()
        {

        }
    }
}
