// Stands in for Google Material Components (Google.Android.Material.*) as their Xamarin binding exposes them.
using System;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Google.Android.Material.AppBar
{
    /// <summary>
    /// Reduces Material views to plain layouts. AppBarLayout only records its expanded flag.
    /// NavigationView keeps a Menu that InflateMenu fills, and it raises NavigationItemSelected
    /// from SelectItem, which stands for a tap on a drawer item.
    /// </summary>
    public class AppBarLayout : LinearLayout
    {
        public AppBarLayout(Context context) : base(context) { Orientation = global::Android.Widget.Orientation.Vertical; }
        public AppBarLayout(Context context, IAttributeSet attrs) : base(context, attrs) { Orientation = global::Android.Widget.Orientation.Vertical; }
        protected AppBarLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public bool Expanded { get; private set; } = true;
        public void SetExpanded(bool expanded) => Expanded = expanded;
        /// <summary>
        /// The animate flag is ignored: the state changes at once, with no animation.
        /// </summary>
        public void SetExpanded(bool expanded, bool animate) => Expanded = expanded;

        internal override ViewGroup.LayoutParams CreateLayoutParams(int width, int height) => new LayoutParams(width, height);

        public new class LayoutParams : LinearLayout.LayoutParams
        {
            public const int ScrollFlagNoScroll = 0;
            public const int ScrollFlagScroll = 1;
            public const int ScrollFlagExitUntilCollapsed = 2;
            public const int ScrollFlagEnterAlways = 4;
            public const int ScrollFlagSnap = 16;

            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(ViewGroup.LayoutParams source) : base(source) { }
            public int ScrollFlags { get; set; }
        }
    }

    public class CollapsingToolbarLayout : FrameLayout
    {
        public CollapsingToolbarLayout(Context context) : base(context) { }
        public CollapsingToolbarLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
        protected CollapsingToolbarLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        public string Title { get; set; }
    }
}

namespace Google.Android.Material.Navigation
{
    /// <summary>A drawer menu; its items come from the layout's app:menu attribute.</summary>
    public class NavigationView : FrameLayout
    {
        internal readonly Menu menu;

        public NavigationView(Context context) : base(context) { menu = new Menu(context); }
        public NavigationView(Context context, IAttributeSet attrs) : base(context, attrs) { menu = new Menu(context); }
        protected NavigationView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { menu = new Menu(Context); }

        public IMenu Menu => menu;
        public int HeaderCount => ChildCount;
        public View GetHeaderView(int index) => GetChildAt(index);
        public void InflateMenu(int resId) => new MenuInflater(Context).Inflate(resId, menu);
        public View InflateHeaderView(int res) => new LayoutInflater(Context).Inflate(res, this, true);
        /// <summary>
        /// Does nothing in this stub, whereas Material marks the item as checked in the drawer.
        /// </summary>
        public void SetCheckedItem(int id) { }

        public event EventHandler<NavigationItemSelectedEventArgs> NavigationItemSelected;

        /// <summary>A tap on a drawer item.</summary>
        public bool SelectItem(IMenuItem item)
        {
            if (NavigationItemSelected == null)
                return false;
            // Handled starts as true, so a handler that leaves it unchanged counts as handling the
            // tap.
            var args = new NavigationItemSelectedEventArgs(true, item);
            NavigationItemSelected(this, args);
            return args.Handled;
        }

        public class NavigationItemSelectedEventArgs : EventArgs
        {
            public NavigationItemSelectedEventArgs(bool handled, IMenuItem menuItem) { Handled = handled; MenuItem = menuItem; }
            public bool Handled { get; set; }
            public IMenuItem MenuItem { get; }
        }
    }
}

namespace Google.Android.Material.BottomNavigation { internal static class _NamespaceAnchor { } }
namespace Google.Android.Material.Button { internal static class _NamespaceAnchor { } }
namespace Google.Android.Material.CheckBox { internal static class _NamespaceAnchor { } }
namespace Google.Android.Material.Dialog { internal static class _NamespaceAnchor { } }
namespace Google.Android.Material.FloatingActionButton { internal static class _NamespaceAnchor { } }
namespace Google.Android.Material.Internal { internal static class _NamespaceAnchor { } }
namespace Google.Android.Material.ProgressIndicator { internal static class _NamespaceAnchor { } }
namespace Google.Android.Material.Tabs { internal static class _NamespaceAnchor { } }
namespace Google.Android.Material.TextField { internal static class _NamespaceAnchor { } }
