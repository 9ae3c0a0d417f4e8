// Stands in for Android.Views: the view tree, windows, menus, inflaters, input events and gesture detectors.
// There is no drawing and no real layout: sizes are nominal (screen size, explicit sizes, or the parent's).
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;
using Android.Views.Animations;
using AndroidStandIn;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8,
    }

    [Flags]
    public enum GravityFlags
    {
        NoGravity = 0,
        CenterHorizontal = 1,
        Left = 3,
        Right = 5,
        CenterVertical = 16,
        Top = 48,
        Bottom = 80,
        Center = 17,
        Start = 8388611,
        End = 8388613,
    }

    public enum TextAlignment
    {
        Inherit = 0,
        Gravity = 1,
        TextStart = 2,
        TextEnd = 3,
        Center = 4,
        ViewStart = 5,
        ViewEnd = 6,
    }

    public enum OverScrollMode
    {
        Always = 0,
        IfContentScrolls = 1,
        Never = 2,
    }

    [Flags]
    public enum SoftInput
    {
        StateUnspecified = 0,
        StateUnchanged = 1,
        StateHidden = 2,
        StateAlwaysHidden = 3,
        StateVisible = 4,
        AdjustResize = 16,
        AdjustPan = 32,
    }

    [Flags]
    public enum WindowManagerFlags
    {
        KeepScreenOn = 0x80,
        Fullscreen = 0x400,
        TranslucentStatus = 0x4000000,
        TranslucentNavigation = 0x8000000,
        DrawsSystemBarBackgrounds = unchecked((int)0x80000000),
    }

    public enum Keycode
    {
        Unknown = 0,
        Back = 4,
        Enter = 66,
    }

    public enum KeyEventActions
    {
        Down = 0,
        Up = 1,
    }

    public class KeyEvent : Java.Lang.Object
    {
        public KeyEvent(KeyEventActions action, Keycode code) { Action = action; KeyCode = code; }
        public KeyEventActions Action { get; }
        public Keycode KeyCode { get; }
    }

    [Flags]
    public enum MotionEventActions
    {
        Down = 0,
        Up = 1,
        Move = 2,
        Cancel = 3,
        PointerDown = 5,
        PointerUp = 6,
        Mask = 255,
    }

    public class MotionEvent : Java.Lang.Object
    {
        readonly float x, y;
        internal readonly float span;
        /// <summary>A touch at (x, y); with two fingers, <paramref name="span"/> is the distance between them.</summary>
        public MotionEvent(MotionEventActions action, float x, float y, int pointerCount = 1, float span = 0, long downTime = 0, long eventTime = 0)
        { Action = action; this.x = x; this.y = y; PointerCount = pointerCount; this.span = span; DownTime = downTime; EventTime = eventTime == 0 ? downTime : eventTime; }
        public MotionEventActions Action { get; }
        public long DownTime { get; }
        public long EventTime { get; }
        public MotionEventActions ActionMasked => Action & MotionEventActions.Mask;
        public int PointerCount { get; }
        public float GetX() => x;
        public float GetY() => y;
        /// <summary>
        /// RawX and RawY equal GetX and GetY here; on Android the raw values are screen
        /// coordinates, while GetX and GetY are relative to the view.
        /// </summary>
        public float RawX => x;
        public float RawY => y;
    }

    public interface IViewParent : IJavaObject
    {
        IViewParent Parent { get; }
        void RequestLayout();
    }

    public class View : Java.Lang.Object
    {
        static int nextGeneratedId = 1;
        IOnClickListener clickListener;
        IOnLongClickListener longClickListener;
        IOnTouchListener touchListener;
        ViewStates visibility;
        ViewTreeObserver ownObserver;
        internal int laidOutWidth, laidOutHeight;

        public View(Context context) { Context = context; }
        public View(Context context, IAttributeSet attrs) : this(context) { }
        public View(Context context, IAttributeSet attrs, int defStyleAttr) : this(context) { }
        public View(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : this(context) { }
        protected View(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { Context = Android.App.Application.Context; }

        public Context Context { get; }
        public int Id { get; set; } = -1;
        public Java.Lang.Object Tag { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Clickable { get; set; }
        public bool LongClickable { get; set; }
        public bool Focusable { get; set; }
        public bool Selected { get; set; }
        public bool Activated { get; set; }
        public bool HasFocus { get; private set; }
        /// <summary>
        /// One flag serves both here; on Android HasFocus is also true when a descendant holds
        /// focus, while IsFocused is not.
        /// </summary>
        public bool IsFocused => HasFocus;
        public float Alpha { get; set; } = 1f;
        public float ScaleX { get; set; } = 1f;
        public float ScaleY { get; set; } = 1f;
        public float TranslationX { get; set; }
        public float TranslationY { get; set; }
        public float Elevation { get; set; }
        public Drawable Background { get; set; }
        public ColorStateList BackgroundTintList { get; set; }
        public TextAlignment TextAlignment { get; set; }
        public OverScrollMode OverScrollMode { get; set; }
        public GravityFlags ForegroundGravity { get; private set; }
        public Android.Views.Animations.Animation Animation { get; private set; }
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
        public IViewParent Parent { get; internal set; }

        public ViewStates Visibility
        {
            get => visibility;
            set { visibility = value; RequestLayout(); }
        }

        public bool IsShown
        {
            get
            {
                // A view with no parent counts as shown here when it is visible; Android returns
                // false for a view that is not attached to a window.
                for (View v = this; v != null; v = v.Parent as View)
                    if (v.Visibility != ViewStates.Visible)
                        return false;
                return true;
            }
        }

        public View RootView
        {
            get
            {
                View v = this;
                while (v.Parent is View p)
                    v = p;
                return v;
            }
        }

        /// <summary>
        /// Listeners added while a view has no parent stay on its own observer after it is added to
        /// a parent; Android merges them into the attached tree's observer.
        /// </summary>
        public ViewTreeObserver ViewTreeObserver => RootView == this ? ownObserver ??= new ViewTreeObserver() : RootView.ViewTreeObserver;

        public int PaddingLeft { get; private set; }
        public int PaddingTop { get; private set; }
        public int PaddingRight { get; private set; }
        public int PaddingBottom { get; private set; }
        /// <summary>
        /// Start and End always mean left and right here; Android swaps them in right-to-left
        /// layouts.
        /// </summary>
        public int PaddingStart => PaddingLeft;
        public int PaddingEnd => PaddingRight;
        public void SetPadding(int left, int top, int right, int bottom) { PaddingLeft = left; PaddingTop = top; PaddingRight = right; PaddingBottom = bottom; }

        public int Width => laidOutWidth;
        public int Height => laidOutHeight;
        public int MeasuredWidth { get; private set; }
        public int MeasuredHeight { get; private set; }
        public int Left { get; set; }
        public int Top { get; set; }
        public int Right => Left + Width;
        public int Bottom => Top + Height;
        public int ScrollX { get; private set; }
        public int ScrollY { get; private set; }

        public void Measure(int widthMeasureSpec, int heightMeasureSpec) => OnMeasure(widthMeasureSpec, heightMeasureSpec);
        protected virtual void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
            => SetMeasuredDimension(MeasureSpec.GetSize(widthMeasureSpec), MeasureSpec.GetSize(heightMeasureSpec));
        protected void SetMeasuredDimension(int measuredWidth, int measuredHeight) { MeasuredWidth = measuredWidth; MeasuredHeight = measuredHeight; }
        protected virtual void OnSizeChanged(int w, int h, int oldw, int oldh) { }
        protected virtual void OnDraw(Canvas canvas) { }
        protected virtual void OnLayout(bool changed, int left, int top, int right, int bottom) { }
        public virtual bool OnTouchEvent(MotionEvent e) => false;
        public virtual bool DispatchKeyEvent(KeyEvent e) => false;
        public virtual bool DispatchKeyEventPreIme(KeyEvent e) => false;
        public virtual bool DispatchKeyShortcutEvent(KeyEvent e) => false;

        internal void PerformLayout(int width, int height)
        {
            OnMeasure(MeasureSpec.MakeMeasureSpec(width, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(height, MeasureSpecMode.Exactly));
            int oldw = laidOutWidth, oldh = laidOutHeight;
            laidOutWidth = width;
            laidOutHeight = height;
            if (oldw != width || oldh != height)
                OnSizeChanged(width, height, oldw, oldh);
            OnLayout(oldw != width || oldh != height, Left, Top, Left + width, Top + height);
        }

        public void RequestLayout() => Device.Current?.RequestLayout();
        public void Invalidate() { }
        public void PostInvalidate() { }
        public void ForceLayout() => RequestLayout();

        public void SetBackgroundColor(Color color) => Background = new ColorDrawable(color);
        public void SetBackgroundDrawable(Drawable drawable) => Background = drawable;
        public void SetBackgroundResource(int resid) => Background = DrawableLoader.Load(Context, resid);
        public void SetForegroundGravity(GravityFlags gravity) => ForegroundGravity = gravity;
        public void BringToFront() { if (Parent is ViewGroup g) g.MoveToFront(this); }

        public event EventHandler Click;
        public event EventHandler<LongClickEventArgs> LongClick;
        public event EventHandler<TouchEventArgs> Touch;
        public event EventHandler<FocusChangeEventArgs> FocusChange;
        public event EventHandler<ScrollChangeEventArgs> ScrollChange;
        public event EventHandler<UnhandledKeyEventEventArgs> UnhandledKeyEvent;

        public void SetOnClickListener(IOnClickListener l) { clickListener = l; Clickable = true; }
        public void SetOnLongClickListener(IOnLongClickListener l) { longClickListener = l; LongClickable = true; }
        public void SetOnTouchListener(IOnTouchListener l) => touchListener = l;

        internal bool HasClickHandler => clickListener != null || Click != null;
        internal bool HasLongClickHandler => longClickListener != null || LongClick != null;

        /// <summary>
        /// Both the listener and the Click handlers run here; in Xamarin.Android the Click event is
        /// carried by the single click listener, so SetOnClickListener replaces it.
        /// </summary>
        public virtual bool PerformClick()
        {
            bool handled = false;
            if (clickListener != null) { clickListener.OnClick(this); handled = true; }
            if (Click != null) { Click(this, EventArgs.Empty); handled = true; }
            return handled;
        }

        public bool CallOnClick() => PerformClick();

        public virtual bool PerformLongClick()
        {
            if (longClickListener != null && longClickListener.OnLongClick(this))
                return true;
            if (LongClick != null)
            {
                var args = new LongClickEventArgs(true);
                LongClick(this, args);
                return args.Handled;
            }
            return false;
        }

        /// <summary>Delivers a touch the way Android does: touch listener, Touch event, then OnTouchEvent.</summary>
        public bool DispatchTouchEvent(MotionEvent e)
        {
            // The touch listener runs even when Enabled is false, and ViewGroup does not route
            // touches to children; Android skips the listener on disabled views and hit-tests
            // children first.
            if (touchListener != null && touchListener.OnTouch(this, e))
                return true;
            if (Touch != null)
            {
                var args = new TouchEventArgs(true, e);
                Touch(this, args);
                if (args.Handled)
                    return true;
            }
            return OnTouchEvent(e);
        }

        internal bool RaiseUnhandledKeyEvent(KeyEvent e)
        {
            if (UnhandledKeyEvent == null)
                return false;
            var args = new UnhandledKeyEventEventArgs(true, e);
            UnhandledKeyEvent(this, args);
            return args.Handled;
        }

        /// <summary>
        /// Any view takes focus and true is returned; Android returns false for views that are not
        /// focusable, visible and enabled, and a ViewGroup may pass focus to a descendant.
        /// </summary>
        public bool RequestFocus()
        {
            if (RootView is View root)
                root.ClearFocusBelow();
            SetFocus(true);
            return true;
        }

        public void ClearFocus() => SetFocus(false);

        void SetFocus(bool focus)
        {
            if (HasFocus == focus)
                return;
            HasFocus = focus;
            FocusChange?.Invoke(this, new FocusChangeEventArgs(true, focus));
        }

        void ClearFocusBelow()
        {
            SetFocus(false);
            if (this is ViewGroup g)
                foreach (var c in g.Children)
                    c.ClearFocusBelow();
        }

        public void ScrollTo(int x, int y)
        {
            int oldX = ScrollX, oldY = ScrollY;
            ScrollX = x;
            ScrollY = y;
            if (oldX != x || oldY != y)
            {
                ScrollChange?.Invoke(this, new ScrollChangeEventArgs(this, x, y, oldX, oldY));
                ViewTreeObserver.RaiseScrollChanged();
            }
        }

        public void ScrollBy(int x, int y) => ScrollTo(ScrollX + x, ScrollY + y);

        public bool Post(Action action) { Device.Require().Post(action); return true; }
        public bool PostDelayed(Action action, long delayMillis) { Device.Require().PostDelayed(action, delayMillis); return true; }

        public ViewPropertyAnimator Animate() => new ViewPropertyAnimator(this);
        public void StartAnimation(Android.Views.Animations.Animation animation) { Animation = animation; animation.Run(); }
        public void ClearAnimation() => Animation = null;

        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);
        public View FindViewById(int id) => id == -1 ? null : FindViewTraversal(id);
        internal virtual View FindViewTraversal(int id) => Id == id ? this : null;

        /// <summary>
        /// The first id returned here is 2 and there is no wrap-around; Android starts at 1 and
        /// wraps back to 1 after 0x00FFFFFF.
        /// </summary>
        public static int GenerateViewId() => System.Threading.Interlocked.Increment(ref nextGeneratedId);

        public interface IOnClickListener : IJavaObject
        {
            void OnClick(View v);
        }

        public interface IOnLongClickListener : IJavaObject
        {
            bool OnLongClick(View v);
        }

        public interface IOnTouchListener : IJavaObject
        {
            bool OnTouch(View v, MotionEvent e);
        }

        public class LongClickEventArgs : EventArgs
        {
            public LongClickEventArgs(bool handled) { Handled = handled; }
            public bool Handled { get; set; }
        }

        public class TouchEventArgs : EventArgs
        {
            public TouchEventArgs(bool handled, MotionEvent e) { Handled = handled; Event = e; }
            public bool Handled { get; set; }
            public MotionEvent Event { get; }
        }

        public class FocusChangeEventArgs : EventArgs
        {
            public FocusChangeEventArgs(bool handled, bool hasFocus) { Handled = handled; HasFocus = hasFocus; }
            public bool Handled { get; set; }
            public bool HasFocus { get; }
        }

        public class ScrollChangeEventArgs : EventArgs
        {
            public ScrollChangeEventArgs(View v, int scrollX, int scrollY, int oldScrollX, int oldScrollY)
            { V = v; ScrollX = scrollX; ScrollY = scrollY; OldScrollX = oldScrollX; OldScrollY = oldScrollY; }
            public View V { get; }
            public int ScrollX { get; }
            public int ScrollY { get; }
            public int OldScrollX { get; }
            public int OldScrollY { get; }
        }

        public class UnhandledKeyEventEventArgs : EventArgs
        {
            public UnhandledKeyEventEventArgs(bool handled, KeyEvent e) { Handled = handled; Event = e; }
            public bool Handled { get; set; }
            public KeyEvent Event { get; }
        }

        public enum MeasureSpecMode
        {
            Unspecified = 0,
            Exactly = 0x40000000,
            AtMost = unchecked((int)0x80000000),
        }

        public static class MeasureSpec
        {
            public static int MakeMeasureSpec(int size, MeasureSpecMode mode) => (size & 0x3FFFFFFF) | (int)mode;
            public static int GetSize(int measureSpec) => measureSpec & 0x3FFFFFFF;
            public static MeasureSpecMode GetMode(int measureSpec) => (MeasureSpecMode)(measureSpec & unchecked((int)0xC0000000));
        }
    }

    public class ViewGroup : View, IViewParent
    {
        internal readonly List<View> Children = new List<View>();

        public ViewGroup(Context context) : base(context) { }
        public ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public ViewGroup(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        protected ViewGroup(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        IViewParent IViewParent.Parent => Parent;

        public int ChildCount => Children.Count;
        public View GetChildAt(int index) => index >= 0 && index < Children.Count ? Children[index] : null;
        public int IndexOfChild(View child) => Children.IndexOf(child);

        public void AddView(View child) => AddView(child, -1);
        public void AddView(View child, int index) => AddView(child, index, child.LayoutParameters ?? GenerateDefaultLayoutParams());
        public void AddView(View child, LayoutParams @params) => AddView(child, -1, @params);
        public void AddView(View child, int width, int height) => AddView(child, -1, CreateLayoutParams(width, height));
        public virtual void AddView(View child, int index, LayoutParams @params)
        {
            // Android throws IllegalStateException with this message, so code catching that type
            // misses this plain Java.Lang.Exception.
            if (child.Parent != null)
                throw new Java.Lang.Exception("The specified child already has a parent. You must call removeView() on the child's parent first.");
            child.LayoutParameters = @params;
            child.Parent = this;
            // An index past the end appends here; Android throws IndexOutOfBoundsException for it
            // and appends only for negative indexes.
            if (index < 0 || index > Children.Count)
                Children.Add(child);
            else
                Children.Insert(index, child);
            RequestLayout();
        }

        public void RemoveView(View view)
        {
            if (Children.Remove(view))
                view.Parent = null;
            RequestLayout();
        }

        public void RemoveViewAt(int index) => RemoveView(Children[index]);

        public void RemoveAllViews()
        {
            foreach (var c in Children)
                c.Parent = null;
            Children.Clear();
            RequestLayout();
        }

        internal void MoveToFront(View child)
        {
            if (Children.Remove(child))
                Children.Add(child);
        }

        protected virtual LayoutParams GenerateDefaultLayoutParams() => CreateLayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
        internal virtual LayoutParams CreateLayoutParams(int width, int height) => new LayoutParams(width, height);

        internal override View FindViewTraversal(int id)
        {
            if (Id == id)
                return this;
            foreach (var c in Children)
            {
                var found = c.FindViewTraversal(id);
                if (found != null)
                    return found;
            }
            return null;
        }

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int FillParent = -1;
            public const int WrapContent = -2;

            public LayoutParams(int width, int height) { Width = width; Height = height; }
            public LayoutParams(LayoutParams source) : this(source.Width, source.Height) { }
            public int Width { get; set; }
            public int Height { get; set; }
        }

        public class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height) { }
            public MarginLayoutParams(LayoutParams source) : base(source) { }
            public int LeftMargin { get; set; }
            public int TopMargin { get; set; }
            public int RightMargin { get; set; }
            public int BottomMargin { get; set; }
            public int MarginStart { get => LeftMargin; set => LeftMargin = value; }
            public int MarginEnd { get => RightMargin; set => RightMargin = value; }
            public void SetMargins(int left, int top, int right, int bottom) { LeftMargin = left; TopMargin = top; RightMargin = right; BottomMargin = bottom; }
        }
    }

    public class TextureView : View
    {
        public TextureView(Context context) : base(context) { }
        public TextureView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        protected TextureView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        /// <summary>
        /// Always true here; Android reports true only once the view's SurfaceTexture exists, which
        /// is not before the view is attached.
        /// </summary>
        public bool IsAvailable => true;
    }

    public class ViewTreeObserver : Java.Lang.Object
    {
        readonly List<IOnPreDrawListener> preDrawListeners = new List<IOnPreDrawListener>();

        public event EventHandler ScrollChanged;
        public event EventHandler GlobalLayout;

        public void AddOnPreDrawListener(IOnPreDrawListener listener) => preDrawListeners.Add(listener);
        public void RemoveOnPreDrawListener(IOnPreDrawListener listener) => preDrawListeners.Remove(listener);
        /// <summary>
        /// Always true here; on Android an observer stops being alive once it is merged into
        /// another, and using it then throws IllegalStateException.
        /// </summary>
        public bool IsAlive => true;

        internal void RaiseScrollChanged() => ScrollChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>Runs after a layout pass, as Android does before it draws a frame.</summary>
        internal void DispatchLayoutAndPreDraw()
        {
            GlobalLayout?.Invoke(this, EventArgs.Empty);
            // OnPreDraw results are ignored; Android cancels the frame's drawing when any listener
            // returns false.
            foreach (var l in preDrawListeners.ToArray())
                l.OnPreDraw();
        }

        public interface IOnPreDrawListener : IJavaObject
        {
            bool OnPreDraw();
        }
    }

    /// <summary>
    /// Each call sets the property at once; duration, delay and interpolator are ignored and Start
    /// and Cancel do nothing, while Android animates over time and Animate returns one cached
    /// animator per view.
    /// </summary>
    public class ViewPropertyAnimator : Java.Lang.Object
    {
        readonly View view;
        internal ViewPropertyAnimator(View view) { this.view = view; }
        public ViewPropertyAnimator ScaleX(float value) { view.ScaleX = value; return this; }
        public ViewPropertyAnimator ScaleY(float value) { view.ScaleY = value; return this; }
        public ViewPropertyAnimator Alpha(float value) { view.Alpha = value; return this; }
        public ViewPropertyAnimator TranslationY(float value) { view.TranslationY = value; return this; }
        public ViewPropertyAnimator TranslationYBy(float value) { view.TranslationY += value; return this; }
        public ViewPropertyAnimator TranslationXBy(float value) { view.TranslationX += value; return this; }
        public ViewPropertyAnimator SetDuration(long duration) => this;
        public ViewPropertyAnimator SetStartDelay(long delay) => this;
        public ViewPropertyAnimator SetInterpolator(ITimeInterpolator interpolator) => this;
        public void Start() { }
        public void Cancel() { }
    }

    public interface ITimeInterpolator : IJavaObject
    {
    }

    public class Display : Java.Lang.Object
    {
        public void GetSize(Point outSize)
        {
            var m = Android.Content.Res.Resources.Default.DisplayMetrics;
            outSize.X = m.WidthPixels;
            outSize.Y = m.HeightPixels;
        }

        public void GetMetrics(DisplayMetrics outMetrics)
        {
            var m = Android.Content.Res.Resources.Default.DisplayMetrics;
            outMetrics.WidthPixels = m.WidthPixels;
            outMetrics.HeightPixels = m.HeightPixels;
            outMetrics.Density = m.Density;
            outMetrics.ScaledDensity = m.ScaledDensity;
            outMetrics.Xdpi = m.Xdpi;
            outMetrics.Ydpi = m.Ydpi;
        }
    }

    public interface IWindowManager : IJavaObject
    {
        Display DefaultDisplay { get; }
    }

    internal sealed class WindowManagerImpl : Java.Lang.Object, IWindowManager
    {
        public Display DefaultDisplay { get; } = new Display();
    }

    public class Window : Java.Lang.Object
    {
        public WindowManagerFlags Flags { get; private set; }
        public Color StatusBarColor { get; private set; }
        public Color NavigationBarColor { get; private set; }
        public SoftInput SoftInputMode { get; private set; }
        public void AddFlags(WindowManagerFlags flags) => Flags |= flags;
        public void ClearFlags(WindowManagerFlags flags) => Flags &= ~flags;
        public void SetStatusBarColor(Color color) => StatusBarColor = color;
        public void SetNavigationBarColor(Color color) => NavigationBarColor = color;
        public void SetSoftInputMode(SoftInput mode) => SoftInputMode = mode;
    }

    /// <summary>Builds views from the app's layout XML (see AndroidStandIn.LayoutLoader).</summary>
    public class LayoutInflater : Java.Lang.Object
    {
        public LayoutInflater(Context context) { Context = context; }
        public Context Context { get; }
        public static LayoutInflater From(Context context) => new LayoutInflater(context);
        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);
        public View Inflate(int resource, ViewGroup root, bool attachToRoot) => LayoutLoader.Inflate(Context, resource, root, attachToRoot);
    }

    /// <summary>Fills menus from the app's menu XML (see AndroidStandIn.LayoutLoader).</summary>
    public class MenuInflater : Java.Lang.Object
    {
        readonly Context context;
        public MenuInflater(Context context) { this.context = context; }
        public void Inflate(int menuRes, IMenu menu) => LayoutLoader.InflateMenu(context, menuRes, (Menu)menu);
    }

    public interface IMenu : IJavaObject
    {
        IMenuItem FindItem(int id);
        IMenuItem GetItem(int index);
        int Size();
        IMenuItem Add(int groupId, int itemId, int order, string title);
        void Clear();
        bool HasVisibleItems { get; }
    }

    public interface ISubMenu : IMenu
    {
        IMenuItem Item { get; }
    }

    public interface IMenuItem : IJavaObject
    {
        int ItemId { get; }
        int GroupId { get; }
        View ActionView { get; }
        Drawable Icon { get; }
        string TitleFormatted { get; }
        bool IsVisible { get; }
        bool IsEnabled { get; }
        bool IsChecked { get; }
        bool IsCheckable { get; }
        bool HasSubMenu { get; }
        ISubMenu SubMenu { get; }
        IMenuItem SetActionView(int resId);
        IMenuItem SetActionView(View view);
        IMenuItem SetEnabled(bool enabled);
        IMenuItem SetIcon(Drawable icon);
        IMenuItem SetIcon(int iconRes);
        IMenuItem SetVisible(bool visible);
        IMenuItem SetTitle(string title);
        IMenuItem SetChecked(bool isChecked);
        IMenuItem SetCheckable(bool checkable);
    }

    internal class Menu : Java.Lang.Object, IMenu
    {
        internal readonly Context Context;
        internal readonly List<MenuItem> Items = new List<MenuItem>();
        internal Menu(Context context) { Context = context; }

        public IMenuItem FindItem(int id)
        {
            foreach (var i in Items)
            {
                if (i.ItemId == id)
                    return i;
                if (i.SubMenuImpl?.FindItem(id) is IMenuItem found)
                    return found;
            }
            return null;
        }

        public IMenuItem GetItem(int index) => Items[index];
        public int Size() => Items.Count;
        public void Clear() => Items.Clear();
        public bool HasVisibleItems => Items.Exists(i => i.IsVisible);

        public IMenuItem Add(int groupId, int itemId, int order, string title)
        {
            // The order argument is ignored and items keep insertion order; Android places each
            // item by its order value.
            var item = new MenuItem(this, groupId, itemId, title);
            Items.Add(item);
            return item;
        }
    }

    internal sealed class SubMenu : Menu, ISubMenu
    {
        internal SubMenu(Context context, IMenuItem item) : base(context) { Item = item; }
        public IMenuItem Item { get; }
    }

    internal sealed class MenuItem : Java.Lang.Object, IMenuItem
    {
        readonly Menu menu;
        internal SubMenu SubMenuImpl;
        internal MenuItem(Menu menu, int groupId, int itemId, string title) { this.menu = menu; GroupId = groupId; ItemId = itemId; TitleFormatted = title; }

        public int ItemId { get; }
        public int GroupId { get; }
        public View ActionView { get; private set; }
        public Drawable Icon { get; private set; }
        public string TitleFormatted { get; private set; }
        public bool IsVisible { get; private set; } = true;
        public bool IsEnabled { get; private set; } = true;
        public bool IsChecked { get; private set; }
        public bool IsCheckable { get; private set; }
        public bool HasSubMenu => SubMenuImpl != null;
        public ISubMenu SubMenu => SubMenuImpl;

        public IMenuItem SetActionView(int resId) => SetActionView(new LayoutInflater(menu.Context).Inflate(resId, null, false));
        public IMenuItem SetActionView(View view) { ActionView = view; return this; }
        public IMenuItem SetEnabled(bool enabled) { IsEnabled = enabled; return this; }
        public IMenuItem SetIcon(Drawable icon) { Icon = icon; return this; }
        public IMenuItem SetIcon(int iconRes) { Icon = DrawableLoader.Load(menu.Context, iconRes); return this; }
        public IMenuItem SetVisible(bool visible) { IsVisible = visible; return this; }
        public IMenuItem SetTitle(string title) { TitleFormatted = title; return this; }
        public IMenuItem SetChecked(bool isChecked) { IsChecked = isChecked; return this; }
        public IMenuItem SetCheckable(bool checkable) { IsCheckable = checkable; return this; }
        public override string ToString() => TitleFormatted;
    }

    public class GestureDetector : Java.Lang.Object
    {
        readonly IOnGestureListener listener;
        /// <summary>
        /// The listener is stored but never called; Android calls its OnDown, OnSingleTapUp,
        /// OnScroll, OnFling and OnLongPress.
        /// </summary>
        public GestureDetector(Context context, IOnGestureListener listener) { this.listener = listener; }

        public event EventHandler<DoubleTapEventArgs> DoubleTap;
        public event EventHandler<SingleTapConfirmedEventArgs> SingleTapConfirmed;

        const int DoubleTapTimeout = 300, LongPressTimeout = 500;
        int tapCount;
        bool awaitingSecondTap, inSecondTap;

        /// <summary>
        /// As Android does: a Down that comes while a tap waits for its confirmation (300 ms) is a double tap,
        /// raised at once; otherwise a Down followed by Up is a single tap, confirmed once the wait passes.
        /// </summary>
        public bool OnTouchEvent(MotionEvent e)
        {
            switch (e.ActionMasked)
            {
                case MotionEventActions.Down:
                    // No distance check: Android also needs the second Down to land near the
                    // first, within the double-tap slop.
                    if (awaitingSecondTap)
                    {
                        awaitingSecondTap = false;
                        inSecondTap = true;
                        DoubleTap?.Invoke(this, new DoubleTapEventArgs(true, e));
                    }
                    return true;
                case MotionEventActions.Up:
                    if (inSecondTap)
                    {
                        inSecondTap = false;
                        return true;
                    }
                    // A finger held past the long-press time makes no tap.
                    if (e.EventTime - e.DownTime > LongPressTimeout)
                        return true;
                    awaitingSecondTap = true;
                    int tap = ++tapCount;
                    Device.Require().PostDelayed(() =>
                    {
                        if (tap != tapCount || !awaitingSecondTap)
                            return;
                        awaitingSecondTap = false;
                        SingleTapConfirmed?.Invoke(this, new SingleTapConfirmedEventArgs(true, e));
                    }, DoubleTapTimeout);
                    return true;
            }
            // Moves and other actions go unhandled here; Android passes moves to the listener's
            // OnScroll and returns its result.
            return false;
        }

        public interface IOnGestureListener : IJavaObject
        {
        }

        public class SimpleOnGestureListener : Java.Lang.Object, IOnGestureListener
        {
        }

        public class DoubleTapEventArgs : EventArgs
        {
            public DoubleTapEventArgs(bool handled, MotionEvent e) { Handled = handled; Event = e; }
            public bool Handled { get; set; }
            public MotionEvent Event { get; }
        }

        public class SingleTapConfirmedEventArgs : EventArgs
        {
            public SingleTapConfirmedEventArgs(bool handled, MotionEvent e) { Handled = handled; Event = e; }
            public bool Handled { get; set; }
            public MotionEvent Event { get; }
        }
    }

    public class ScaleGestureDetector : Java.Lang.Object
    {
        readonly IOnScaleGestureListener listener;
        public ScaleGestureDetector(Context context, IOnScaleGestureListener listener) { this.listener = listener; }
        public float ScaleFactor { get; private set; } = 1f;
        public bool IsInProgress => span > 0;
        float span;

        /// <summary>
        /// As Android does: two fingers down begin a scale, each move scales by the ratio of their new
        /// distance to the last one, and a finger up ends it.
        /// </summary>
        public bool OnTouchEvent(MotionEvent e)
        {
            if (e.PointerCount < 2 || e.ActionMasked == MotionEventActions.PointerUp)
            {
                if (IsInProgress)
                    listener.OnScaleEnd(this);
                span = 0;
            }
            else if (!IsInProgress)
            {
                // Begins on the first two-finger event; Android waits until the span reaches a
                // minimum and moves past a slop before calling OnScaleBegin.
                if (listener.OnScaleBegin(this))
                    span = e.span;
            }
            else if (e.span != span)
            {
                ScaleFactor = e.span / span;
                if (listener.OnScale(this))
                    span = e.span;
            }
            return true;
        }

        public interface IOnScaleGestureListener : IJavaObject
        {
            bool OnScale(ScaleGestureDetector detector);
            bool OnScaleBegin(ScaleGestureDetector detector);
            void OnScaleEnd(ScaleGestureDetector detector);
        }

        public class SimpleOnScaleGestureListener : Java.Lang.Object, IOnScaleGestureListener
        {
            public virtual bool OnScale(ScaleGestureDetector detector) => false;
            public virtual bool OnScaleBegin(ScaleGestureDetector detector) => true;
            public virtual void OnScaleEnd(ScaleGestureDetector detector) { }
        }
    }
}

namespace Android.Views.Animations
{
    public interface IInterpolator : ITimeInterpolator
    {
    }

    public class DecelerateInterpolator : Java.Lang.Object, IInterpolator
    {
        public DecelerateInterpolator() { }
        public DecelerateInterpolator(float factor) { }
    }

    /// <summary>Animations finish at once: the end is reported when the animation is started.</summary>
    public abstract class Animation : Java.Lang.Object
    {
        public long Duration { get; set; }
        public bool FillAfter { get; set; }
        public event EventHandler<AnimationStartEventArgs> AnimationStart;
        public event EventHandler<AnimationEndEventArgs> AnimationEnd;

        internal void Run()
        {
            AnimationStart?.Invoke(this, new AnimationStartEventArgs(this));
            Device.Require().Post(() => AnimationEnd?.Invoke(this, new AnimationEndEventArgs(this)));
        }

        public class AnimationStartEventArgs : EventArgs
        {
            public AnimationStartEventArgs(Animation animation) { Animation = animation; }
            public Animation Animation { get; }
        }

        public class AnimationEndEventArgs : EventArgs
        {
            public AnimationEndEventArgs(Animation animation) { Animation = animation; }
            public Animation Animation { get; }
        }
    }

    public class AlphaAnimation : Animation
    {
        public AlphaAnimation(float fromAlpha, float toAlpha) { FromAlpha = fromAlpha; ToAlpha = toAlpha; }
        public float FromAlpha { get; }
        public float ToAlpha { get; }
    }
}

namespace Android.Views.InputMethods
{
    [Flags]
    public enum ImeAction
    {
        Unspecified = 0,
        ImeNull = 0,
        None = 1,
        Go = 2,
        Search = 3,
        Send = 4,
        Next = 5,
        Done = 6,
        Previous = 7,
        NoFullscreen = 0x2000000,
        ImeFlagNoExtractUi = 0x10000000,
    }

    [Flags]
    public enum ImeFlags
    {
        NoFullscreen = 0x2000000,
        NoExtractUi = 0x10000000,
    }

    [Flags]
    public enum ShowFlags
    {
        Implicit = 1,
        Forced = 2,
    }

    [Flags]
    public enum HideSoftInputFlags
    {
        None = 0,
        ImplicitOnly = 1,
        NotAlways = 2,
    }

    public class InputMethodManager : Java.Lang.Object
    {
        /// <summary>
        /// Does nothing here: no soft keyboard is shown or hidden.
        /// </summary>
        public void ToggleSoftInput(int showFlags, int hideFlags) { }
        public void ToggleSoftInput(ShowFlags showFlags, HideSoftInputFlags hideFlags) { }
    }
}
