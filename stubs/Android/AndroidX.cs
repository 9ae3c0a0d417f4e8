// Stands in for the AndroidX libraries (AppCompat, CardView, ConstraintLayout, CoordinatorLayout, Core, DrawerLayout,
// RecyclerView, ViewPager) as their Xamarin bindings expose them.
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidStandIn;

namespace AndroidX.AppCompat.App
{
    public abstract class ActionBar : Java.Lang.Object
    {
        public virtual int Height => 0;
        /// <summary>
        /// Only records the flag; the toolbar's NavigationIcon is left as it is, unlike AppCompat,
        /// which shows the up indicator on the toolbar.
        /// </summary>
        public abstract void SetDisplayHomeAsUpEnabled(bool showHomeAsUp);
        public abstract void SetHomeButtonEnabled(bool enabled);
        public abstract string Title { get; set; }
    }

    internal sealed class ToolbarActionBar : ActionBar
    {
        readonly AndroidX.AppCompat.Widget.Toolbar toolbar;
        internal ToolbarActionBar(AndroidX.AppCompat.Widget.Toolbar toolbar) { this.toolbar = toolbar; }
        internal bool HomeAsUp { get; private set; }
        public override int Height => toolbar.Height;
        public override void SetDisplayHomeAsUpEnabled(bool showHomeAsUp) => HomeAsUp = showHomeAsUp;
        public override void SetHomeButtonEnabled(bool enabled) { }
        public override string Title { get => toolbar.Title; set => toolbar.Title = value; }
    }

    public class AppCompatActivity : Activity
    {
        public AppCompatActivity() { }
        protected AppCompatActivity(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public ActionBar SupportActionBar { get; private set; }
        internal AndroidX.AppCompat.Widget.Toolbar SupportToolbar { get; private set; }

        public void SetSupportActionBar(AndroidX.AppCompat.Widget.Toolbar toolbar)
        {
            SupportToolbar = toolbar;
            SupportActionBar = toolbar == null ? null : new ToolbarActionBar(toolbar);
            if (toolbar != null && toolbar.Title == null)
                toolbar.Title = Title;
        }

        private protected override void OnTitleChanged(string newTitle)
        {
            if (SupportActionBar != null)
                SupportActionBar.Title = newTitle;
        }
    }

    public class AppCompatDialog : Java.Lang.Object, IDialogInterface
    {
        public bool IsShowing { get; private set; }
        public virtual void Show() { IsShowing = true; Device.Current?.DialogShown(this); }
        public virtual void Dismiss() { IsShowing = false; Device.Current?.DialogGone(this); }
        public virtual void Cancel() => Dismiss();
    }

    /// <summary>A dialog with up to three buttons; the host lists it on the screen and presses its buttons.</summary>
    public class AlertDialog : AppCompatDialog
    {
        internal string Title, Message;
        internal readonly SortedDictionary<int, (string text, EventHandler<DialogClickEventArgs> handler)> Buttons = new SortedDictionary<int, (string, EventHandler<DialogClickEventArgs>)>();
        internal bool Cancelable = true;

        public const int ButtonPositive = -1;
        public const int ButtonNegative = -2;
        public const int ButtonNeutral = -3;

        /// <summary>Presses a button (<see cref="ButtonPositive"/>, ...): the dialog closes and the button's handler runs.</summary>
        public void PressButton(int which)
        {
            if (!Buttons.TryGetValue(which, out var b))
                return;
            Dismiss();
            b.handler?.Invoke(this, new DialogClickEventArgs(which));
        }

        public class Builder : Java.Lang.Object
        {
            readonly AlertDialog dialog = new AlertDialog();
            public Builder(Context context) { }
            /// <summary>
            /// The icon id is ignored, unlike AppCompat's builder, which shows the icon beside the
            /// title.
            /// </summary>
            public Builder SetIcon(int iconId) => this;
            public Builder SetTitle(string title) { dialog.Title = title; return this; }
            public Builder SetMessage(string message) { dialog.Message = message; return this; }
            public Builder SetCancelable(bool cancelable) { dialog.Cancelable = cancelable; return this; }
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { dialog.Buttons[ButtonPositive] = (text, handler); return this; }
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { dialog.Buttons[ButtonNegative] = (text, handler); return this; }
            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) { dialog.Buttons[ButtonNeutral] = (text, handler); return this; }
            /// <summary>
            /// Every call returns the same dialog object, unlike AppCompat, where each Create
            /// builds a new dialog from the builder's settings.
            /// </summary>
            public AlertDialog Create() => dialog;
            public AlertDialog Show() { dialog.Show(); return dialog; }
        }
    }
}

namespace AndroidX.AppCompat.Widget
{
    public class Toolbar : ViewGroup
    {
        public Toolbar(Context context) : base(context) { }
        public Toolbar(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public Toolbar(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        protected Toolbar(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public string Title { get; set; }
        public Java.Lang.ICharSequence TitleFormatted
        {
            get => Title == null ? null : new Java.Lang.String(Title);
            set => Title = value?.ToString();
        }
        public Android.Graphics.Drawables.Drawable NavigationIcon { get; set; }
        public Android.Graphics.Drawables.Drawable OverflowIcon { get; set; }
    }

    public class AppCompatButton : Button
    {
        public AppCompatButton(Context context) : base(context) { }
        public AppCompatButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public AppCompatButton(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        protected AppCompatButton(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
    }
}

namespace AndroidX.CardView.Widget
{
    public class CardView : FrameLayout
    {
        public CardView(Context context) : base(context) { }
        public CardView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        protected CardView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        public void SetCardBackgroundColor(Color color) => SetBackgroundColor(color);
        public float Radius { get; set; }
    }
}

namespace AndroidX.ConstraintLayout.Widget
{
    public class ConstraintLayout : ViewGroup
    {
        public ConstraintLayout(Context context) : base(context) { }
        public ConstraintLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public ConstraintLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        protected ConstraintLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        internal override ViewGroup.LayoutParams CreateLayoutParams(int width, int height) => new LayoutParams(width, height);

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(ViewGroup.LayoutParams source) : base(source) { }
        }
    }

    public class ConstraintSet : Java.Lang.Object
    {
        readonly Dictionary<int, (int w, int h)> sizes = new Dictionary<int, (int, int)>();
        /// <summary>
        /// Clone copies nothing and ApplyTo changes nothing, so the sizes recorded here never reach
        /// the layout's children, unlike ConstraintLayout, where ApplyTo sets the constraints on
        /// them.
        /// </summary>
        public void Clone(ConstraintLayout constraintLayout) { }
        public void ConstrainDefaultWidth(int viewId, int width) => sizes[viewId] = (width, sizes.TryGetValue(viewId, out var s) ? s.h : 0);
        public void ConstrainDefaultHeight(int viewId, int height) => sizes[viewId] = (sizes.TryGetValue(viewId, out var s) ? s.w : 0, height);
        public void ApplyTo(ConstraintLayout constraintLayout) { }
    }
}

namespace AndroidX.CoordinatorLayout.Widget
{
    public class CoordinatorLayout : ViewGroup
    {
        public CoordinatorLayout(Context context) : base(context) { }
        public CoordinatorLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
        protected CoordinatorLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
    }
}

namespace AndroidX.Core.App
{
    /// <summary>A fresh install has no runtime permission; a request is granted, as the user allowing it.</summary>
    public static class ActivityCompat
    {
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            Device.Require().Grant(permissions);
            var results = Array.ConvertAll(permissions, _ => Permission.Granted);
            Device.Require().Post(() => activity.OnRequestPermissionsResult(requestCode, permissions, results));
        }
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static Permission CheckSelfPermission(Context context, string permission)
            => Device.Require().IsGranted(permission) ? Permission.Granted : Permission.Denied;
        public static Android.Graphics.Drawables.Drawable GetDrawable(Context context, int id) => DrawableLoader.Load(context, id);
        /// <summary>
        /// The id is ignored and black is returned, unlike AndroidX, which returns the color
        /// resource the id names.
        /// </summary>
        public static Color GetColor(Context context, int id) => Color.Black;
    }
}

namespace AndroidX.Core.Content.Resources
{
    public static class ResourcesCompat
    {
        /// <summary>
        /// The theme is ignored and no context is passed to the loader, unlike AndroidX, which
        /// resolves the drawable against the given resources and theme.
        /// </summary>
        public static Android.Graphics.Drawables.Drawable GetDrawable(Android.Content.Res.Resources res, int id, Android.Content.Res.Resources.Theme theme) => DrawableLoader.Load(null, id);
    }
}

namespace AndroidX.Core.Graphics
{
    internal static class _NamespaceAnchor { }
}

namespace AndroidX.Core.Graphics.Drawable
{
    public static class DrawableCompat
    {
        public static void SetTint(Android.Graphics.Drawables.Drawable drawable, int tint) => drawable.SetTint(tint);
        public static void SetTint(Android.Graphics.Drawables.Drawable drawable, Color tint) => drawable.SetTint((int)tint);
        public static void SetTintList(Android.Graphics.Drawables.Drawable drawable, ColorStateList tint) => drawable.SetTintList(tint);
        public static Android.Graphics.Drawables.Drawable Wrap(Android.Graphics.Drawables.Drawable drawable) => drawable;
    }
}

namespace AndroidX.Core.View
{
    public static class ViewCompat
    {
        public static void SetBackgroundTintList(Android.Views.View view, ColorStateList tintList) => view.BackgroundTintList = tintList;
    }

    public static class GravityCompat
    {
        public const int Start = (int)GravityFlags.Start;
        public const int End = (int)GravityFlags.End;
    }
}

namespace AndroidX.Core.Widget
{
    public static class CompoundButtonCompat
    {
        public static void SetButtonTintList(CompoundButton button, ColorStateList tint) => button.ButtonTintList = tint;
    }

    public class NestedScrollView : FrameLayout
    {
        public NestedScrollView(Context context) : base(context) { }
        public NestedScrollView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        protected NestedScrollView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
    }
}

namespace AndroidX.DrawerLayout.Widget
{
    /// <summary>The first child is the content; the others are drawers, shown only while open.</summary>
    public class DrawerLayout : ViewGroup
    {
        readonly HashSet<Android.Views.View> open = new HashSet<Android.Views.View>();

        public DrawerLayout(Context context) : base(context) { }
        public DrawerLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
        protected DrawerLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public event EventHandler<DrawerStateChangedEventArgs> DrawerStateChanged;
        public event EventHandler<DrawerOpenedEventArgs> DrawerOpened;
        public event EventHandler<DrawerClosedEventArgs> DrawerClosed;

        internal bool IsDrawerView(Android.Views.View child) => Children.IndexOf(child) > 0;

        /// <summary>
        /// The gravity is ignored and the first drawer child is always returned, unlike
        /// DrawerLayout, which picks the drawer whose layout gravity matches the gravity argument.
        /// </summary>
        Android.Views.View Drawer(int gravity)
        {
            for (int i = 1; i < Children.Count; i++)
                return Children[i];
            return null;
        }

        public bool IsDrawerOpen(Android.Views.View drawer) => open.Contains(drawer);
        public bool IsDrawerOpen(int gravity) => Drawer(gravity) is Android.Views.View d && open.Contains(d);
        public void OpenDrawer(int gravity) { if (Drawer(gravity) is Android.Views.View d) OpenDrawer(d); }
        public void CloseDrawer(int gravity) { if (Drawer(gravity) is Android.Views.View d) CloseDrawer(d); }
        public void CloseDrawers() { foreach (var d in new List<Android.Views.View>(open)) CloseDrawer(d); }

        public void OpenDrawer(Android.Views.View drawer)
        {
            // Any non-null view is accepted, unlike DrawerLayout, which throws for a view that is
            // not a drawer child.
            if (drawer == null || !open.Add(drawer))
                return;
            // The drawer opens at once, with settling (2) then idle (0) raised in the same call,
            // unlike DrawerLayout, which animates the drawer and reports state changes and slide
            // events as it moves.
            DrawerStateChanged?.Invoke(this, new DrawerStateChangedEventArgs(2));
            DrawerOpened?.Invoke(this, new DrawerOpenedEventArgs(drawer));
            DrawerStateChanged?.Invoke(this, new DrawerStateChangedEventArgs(0));
        }

        public void CloseDrawer(Android.Views.View drawer)
        {
            if (drawer == null || !open.Remove(drawer))
                return;
            DrawerStateChanged?.Invoke(this, new DrawerStateChangedEventArgs(2));
            DrawerClosed?.Invoke(this, new DrawerClosedEventArgs(drawer));
            DrawerStateChanged?.Invoke(this, new DrawerStateChangedEventArgs(0));
        }

        public class DrawerStateChangedEventArgs : EventArgs
        {
            public DrawerStateChangedEventArgs(int newState) { NewState = newState; }
            public int NewState { get; }
        }

        public class DrawerOpenedEventArgs : EventArgs
        {
            public DrawerOpenedEventArgs(Android.Views.View drawerView) { DrawerView = drawerView; }
            public Android.Views.View DrawerView { get; }
        }

        public class DrawerClosedEventArgs : EventArgs
        {
            public DrawerClosedEventArgs(Android.Views.View drawerView) { DrawerView = drawerView; }
            public Android.Views.View DrawerView { get; }
        }
    }
}

namespace AndroidX.RecyclerView.Widget
{
    /// <summary>Lays out every item (bounded) at the next layout pass after the adapter or its data changes.</summary>
    public class RecyclerView : ViewGroup
    {
        Adapter adapter;
        LayoutManager layoutManager;
        internal readonly List<ViewHolder> holders = new List<ViewHolder>();
        internal bool itemsDirty;
        internal const int NominalRowHeight = 300;
        public const int NoPosition = -1;

        public RecyclerView(Context context) : base(context) { }
        public RecyclerView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public RecyclerView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }
        protected RecyclerView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public bool HasFixedSize { get; set; }
        public bool NestedScrollingEnabled { get; set; } = true;
        public Adapter GetAdapter() => adapter;
        public LayoutManager GetLayoutManager() => layoutManager;

        public void SetAdapter(Adapter newAdapter)
        {
            adapter?.Detach(this);
            foreach (var h in holders)
                adapter?.OnViewRecycled(h);
            foreach (var h in holders)
                RemoveView(h.ItemView);
            holders.Clear();
            adapter = newAdapter;
            adapter?.Attach(this);
            MarkDirty();
        }

        public void SetLayoutManager(LayoutManager layout)
        {
            layoutManager = layout;
            if (layout != null)
                layout.recyclerView = this;
            MarkDirty();
        }

        internal void MarkDirty()
        {
            itemsDirty = true;
            RequestLayout();
        }

        int Rows => layoutManager is GridLayoutManager g ? (holders.Count + Math.Max(1, g.SpanCount) - 1) / Math.Max(1, g.SpanCount) : holders.Count;
        public int ComputeVerticalScrollRange() => Math.Max(Height, Rows * NominalRowHeight);
        public int ComputeVerticalScrollExtent() => Height;
        public int ComputeVerticalScrollOffset() => ScrollY;
        /// <summary>
        /// Assumes every row is NominalRowHeight pixels high. Android's RecyclerView uses the
        /// laid-out sizes of its items instead. For example, with a span of 3, position 7 scrolls
        /// to 7 / 3 * 300 = 600.
        /// </summary>
        public void ScrollToPosition(int position) => ScrollVertically(position / Span * NominalRowHeight - ScrollY);
        /// <summary>
        /// Jumps at once, unlike RecyclerView, which animates the scroll.
        /// </summary>
        public void SmoothScrollToPosition(int position) => ScrollToPosition(position);
        internal int Span => layoutManager is GridLayoutManager g ? g.SpanCount : 1;

        /// <summary>Moves the content by <paramref name="dy"/> pixels within its range; the scroll listeners hear of it.</summary>
        internal void ScrollVertically(int dy) => ScrollTo(0, Math.Clamp(ScrollY + dy, 0, ComputeVerticalScrollRange() - ComputeVerticalScrollExtent()));

        /// <summary>Binds one holder per item, reusing holders of the same view type, and recycles the rest.</summary>
        internal void Populate()
        {
            itemsDirty = false;
            if (adapter == null || layoutManager == null)
                return;
            layoutManager.OnLayoutChildren(new Recycler(), new State());
            // Every item up to Device.MaxItems gets a bound holder, unlike RecyclerView, which
            // creates and binds holders only for the items that fit on screen.
            int count = Math.Min(adapter.ItemCount, Device.MaxItems);
            for (int i = 0; i < count; i++)
            {
                int type = adapter.GetItemViewType(i);
                ViewHolder holder = i < holders.Count && holders[i].ItemViewType == type ? holders[i] : null;
                if (holder == null)
                {
                    if (i < holders.Count)
                    {
                        adapter.OnViewRecycled(holders[i]);
                        RemoveView(holders[i].ItemView);
                    }
                    holder = adapter.OnCreateViewHolder(this, type);
                    holder.ItemViewType = type;
                    if (holder.ItemView.Parent is ViewGroup p)
                        p.RemoveView(holder.ItemView);
                    if (i < holders.Count)
                        holders[i] = holder;
                    else
                        holders.Add(holder);
                    AddView(holder.ItemView, i);
                }
                holder.position = i;
                adapter.OnBindViewHolder(holder, i);
            }
            while (holders.Count > count)
            {
                var h = holders[holders.Count - 1];
                holders.RemoveAt(holders.Count - 1);
                adapter.OnViewRecycled(h);
                RemoveView(h.ItemView);
            }
        }

        public abstract class Adapter : Java.Lang.Object
        {
            readonly List<RecyclerView> attached = new List<RecyclerView>();

            protected Adapter() { }
            protected Adapter(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

            public abstract int ItemCount { get; }
            public abstract ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType);
            public abstract void OnBindViewHolder(ViewHolder holder, int position);
            public virtual int GetItemViewType(int position) => 0;
            public virtual long GetItemId(int position) => -1;
            public bool HasStableIds { get; set; }
            public virtual void OnViewRecycled(Java.Lang.Object holder) { }
            public virtual bool OnFailedToRecycleView(Java.Lang.Object holder) => false;

            internal void Attach(RecyclerView rv) => attached.Add(rv);
            internal void Detach(RecyclerView rv) => attached.Remove(rv);

            void Changed()
            {
                foreach (var rv in attached.ToArray())
                    rv.MarkDirty();
            }

            public void NotifyDataSetChanged() => Changed();
            /// <summary>
            /// Every notification, however narrow, marks the whole list dirty, so the next layout
            /// binds every item again. RecyclerView instead updates only the named range, with item
            /// animations.
            /// </summary>
            public void NotifyItemChanged(int position) => Changed();
            public void NotifyItemInserted(int position) => Changed();
            public void NotifyItemRemoved(int position) => Changed();
            public void NotifyItemMoved(int fromPosition, int toPosition) => Changed();
            public void NotifyItemRangeChanged(int positionStart, int itemCount) => Changed();
            public void NotifyItemRangeInserted(int positionStart, int itemCount) => Changed();
            public void NotifyItemRangeRemoved(int positionStart, int itemCount) => Changed();
        }

        public abstract class ViewHolder : Java.Lang.Object
        {
            internal int position = -1;

            protected ViewHolder(Android.Views.View itemView) { ItemView = itemView ?? throw new ArgumentNullException(nameof(itemView)); }
            protected ViewHolder(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

            public Android.Views.View ItemView { get; }
            public int ItemViewType { get; internal set; }
            public int AdapterPosition => position;
            public int LayoutPosition => position;
            public int BindingAdapterPosition => position;
        }

        public abstract class LayoutManager : Java.Lang.Object
        {
            internal RecyclerView recyclerView;

            protected LayoutManager() { }
            protected LayoutManager(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

            public bool AutoMeasureEnabled { get; set; } = true;
            public int Width => recyclerView?.Width ?? 0;
            public int Height => recyclerView?.Height ?? 0;
            public int PaddingLeft => recyclerView?.PaddingLeft ?? 0;
            public int PaddingRight => recyclerView?.PaddingRight ?? 0;
            public int PaddingTop => recyclerView?.PaddingTop ?? 0;
            public int PaddingBottom => recyclerView?.PaddingBottom ?? 0;
            public int ItemCount => recyclerView?.adapter?.ItemCount ?? 0;
            public virtual void OnLayoutChildren(Recycler recycler, State state) { }
        }

        public sealed class Recycler : Java.Lang.Object
        {
        }

        public class State : Java.Lang.Object
        {
        }
    }

    public class LinearLayoutManager : RecyclerView.LayoutManager
    {
        public const int Horizontal = 0;
        public const int Vertical = 1;

        public LinearLayoutManager(Context context) : this(context, Vertical, false) { }
        public LinearLayoutManager(Context context, int orientation, bool reverseLayout) { Orientation = orientation; ReverseLayout = reverseLayout; }
        protected LinearLayoutManager(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public int Orientation { get; set; }
        public bool ReverseLayout { get; set; }

        // Rows of the nominal height, each holding the span count of items, from the scroll offset down.
        public int FindFirstVisibleItemPosition() => recyclerView == null || recyclerView.holders.Count == 0 ? RecyclerView.NoPosition : recyclerView.ScrollY / RecyclerView.NominalRowHeight * recyclerView.Span;
        public int FindLastVisibleItemPosition() => recyclerView == null ? RecyclerView.NoPosition
            : Math.Min(recyclerView.holders.Count, (recyclerView.ScrollY + recyclerView.Height + RecyclerView.NominalRowHeight - 1) / RecyclerView.NominalRowHeight * recyclerView.Span) - 1;
        /// <summary>
        /// Does nothing, unlike LinearLayoutManager, which scrolls so the item sits at the given
        /// offset.
        /// </summary>
        public void ScrollToPositionWithOffset(int position, int offset) { }
    }

    public class GridLayoutManager : LinearLayoutManager
    {
        int spanCount;

        public GridLayoutManager(Context context, int spanCount) : base(context) { SpanCount = spanCount; }
        public GridLayoutManager(Context context, int spanCount, int orientation, bool reverseLayout) : base(context, orientation, reverseLayout) { SpanCount = spanCount; }
        protected GridLayoutManager(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public int SpanCount
        {
            get => spanCount;
            // A value below 1 is raised to 1, unlike GridLayoutManager, which throws for a span
            // count below 1.
            set => spanCount = Math.Max(1, value);
        }
    }
}

namespace AndroidX.ViewPager.Widget
{
    /// <summary>Keeps the current page and one page on each side instantiated, as Android's default offscreen limit does.</summary>
    public class ViewPager : ViewGroup
    {
        PagerAdapter adapter;
        int currentItem;
        internal readonly SortedDictionary<int, Java.Lang.Object> pages = new SortedDictionary<int, Java.Lang.Object>();
        internal bool itemsDirty;

        public ViewPager(Context context) : base(context) { }
        public ViewPager(Context context, IAttributeSet attrs) : base(context, attrs) { }
        protected ViewPager(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        /// <summary>
        /// Takes any value, unlike ViewPager, which raises a limit below 1 to 1.
        /// </summary>
        public int OffscreenPageLimit { get; set; } = 1;
        public event EventHandler<PageSelectedEventArgs> PageSelected;
        public event EventHandler<PageScrolledEventArgs> PageScrolled;
        public event EventHandler<PageScrollStateChangedEventArgs> PageScrollStateChanged;

        public PagerAdapter Adapter
        {
            get => adapter;
            set
            {
                if (adapter != null)
                {
                    foreach (var p in pages)
                        adapter.DestroyItem(this, p.Key, p.Value);
                    pages.Clear();
                    adapter.pager = null;
                }
                adapter = value;
                currentItem = 0;
                if (adapter != null)
                    adapter.pager = this;
                MarkDirty();
            }
        }

        public int CurrentItem
        {
            get => currentItem;
            set => SetCurrentItem(value, true);
        }

        /// <summary>
        /// The smoothScroll argument is ignored. PageScrolled and PageScrollStateChanged are never
        /// raised, unlike ViewPager, which reports scroll progress and drag or settle states while
        /// a page change runs.
        /// </summary>
        public void SetCurrentItem(int item, bool smoothScroll)
        {
            if (adapter == null)
                return;
            item = Math.Clamp(item, 0, Math.Max(0, adapter.Count - 1));
            bool changed = item != currentItem;
            currentItem = item;
            Populate();
            if (changed)
                PageSelected?.Invoke(this, new PageSelectedEventArgs(item));
        }

        internal void MarkDirty()
        {
            itemsDirty = true;
            RequestLayout();
        }

        internal void Populate()
        {
            itemsDirty = false;
            if (adapter == null)
                return;
            int count = adapter.Count;
            int from = Math.Max(0, currentItem - OffscreenPageLimit), to = Math.Min(count - 1, currentItem + OffscreenPageLimit);
            adapter.StartUpdate(this);
            foreach (var p in new List<KeyValuePair<int, Java.Lang.Object>>(pages))
            {
                if (p.Key < from || p.Key > to)
                {
                    pages.Remove(p.Key);
                    adapter.DestroyItem(this, p.Key, p.Value);
                }
            }
            for (int i = from; i <= to; i++)
                if (!pages.ContainsKey(i))
                    pages[i] = adapter.InstantiateItem(this, i);
            if (pages.TryGetValue(currentItem, out var current))
                adapter.SetPrimaryItem(this, currentItem, current);
            adapter.FinishUpdate(this);
        }

        /// <summary>Page views that are not the current page are off screen.</summary>
        internal bool IsOffscreen(Android.Views.View child)
        {
            if (adapter == null || !pages.TryGetValue(currentItem, out var current))
                return false;
            return !adapter.IsViewFromObject(child, current);
        }

        public class PageSelectedEventArgs : EventArgs
        {
            public PageSelectedEventArgs(int position) { Position = position; }
            public int Position { get; }
        }

        public class PageScrolledEventArgs : EventArgs
        {
            public PageScrolledEventArgs(int position, float positionOffset, int positionOffsetPixels) { Position = position; PositionOffset = positionOffset; PositionOffsetPixels = positionOffsetPixels; }
            public int Position { get; }
            public float PositionOffset { get; }
            public int PositionOffsetPixels { get; }
        }

        public class PageScrollStateChangedEventArgs : EventArgs
        {
            public PageScrollStateChangedEventArgs(int state) { State = state; }
            public int State { get; }
        }
    }

    public abstract class PagerAdapter : Java.Lang.Object
    {
        internal ViewPager pager;

        public const int PositionUnchanged = -1;
        public const int PositionNone = -2;

        protected PagerAdapter() { }
        protected PagerAdapter(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public abstract int Count { get; }
        public abstract bool IsViewFromObject(Android.Views.View view, Java.Lang.Object @object);
        public virtual Java.Lang.Object InstantiateItem(ViewGroup container, int position) => throw new NotSupportedException();
        public virtual void DestroyItem(ViewGroup container, int position, Java.Lang.Object @object) => throw new NotSupportedException();
        public virtual int GetItemPosition(Java.Lang.Object @object) => PositionUnchanged;
        public virtual void StartUpdate(ViewGroup container) { }
        public virtual void FinishUpdate(ViewGroup container) { }
        public virtual void SetPrimaryItem(ViewGroup container, int position, Java.Lang.Object @object) { }

        /// <summary>Pages whose position is now <see cref="PositionNone"/> are destroyed and built again.</summary>
        public virtual void NotifyDataSetChanged()
        {
            if (pager == null)
                return;
            foreach (var p in new List<KeyValuePair<int, Java.Lang.Object>>(pager.pages))
            {
                // Only PositionNone is acted on. A page reporting a new position keeps its old key
                // here, unlike ViewPager, which moves the page to the position that
                // GetItemPosition returns.
                if (GetItemPosition(p.Value) == PositionNone)
                {
                    pager.pages.Remove(p.Key);
                    DestroyItem(pager, p.Key, p.Value);
                }
            }
            pager.MarkDirty();
        }
    }
}
