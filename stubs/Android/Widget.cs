// Stands in for Android.Widget: text, buttons, images, progress and seek bars, layouts, list views, spinners,
// adapters, filters and toasts. Adapter views ask their adapter for every item (bounded) at the next layout pass.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using AndroidStandIn;

namespace Android.Widget
{
    public enum Orientation
    {
        Horizontal = 0,
        Vertical = 1,
    }

    public enum ToastLength
    {
        Short = 0,
        Long = 1,
    }

    public enum LayoutRules
    {
        LeftOf = 0,
        RightOf = 1,
        Above = 2,
        Below = 3,
        AlignParentLeft = 9,
        AlignParentTop = 10,
        AlignParentRight = 11,
        AlignParentBottom = 12,
        CenterInParent = 13,
        CenterHorizontal = 14,
        CenterVertical = 15,
        AlignParentStart = 20,
        AlignParentEnd = 21,
    }

    public class TextView : View
    {
        string text = "";

        public TextView(Context context) : base(context) { }
        public TextView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public TextView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        protected TextView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public string Text
        {
            get => text;
            set
            {
                var old = text;
                var now = value ?? "";
                BeforeTextChanged?.Invoke(this, new TextChangedEventArgs(old, 0, old.Length, now.Length));
                text = now;
                TextChanged?.Invoke(this, new TextChangedEventArgs(now, 0, old.Length, now.Length));
                // AfterTextChanged receives null where Android passes the Editable, so any handler
                // that reads e.Editable gets null in this stub.
                AfterTextChanged?.Invoke(this, new AfterTextChangedEventArgs(null));
                OnTextChanged(now);
            }
        }

        internal virtual void OnTextChanged(string now) { }

        public Java.Lang.ICharSequence TextFormatted
        {
            get => new Java.Lang.String(Text);
            set => Text = value?.ToString();
        }

        /// <summary>
        /// The BufferType argument is ignored in this stub, while Android uses it to decide whether
        /// the text is kept as a plain, spannable or editable buffer.
        /// </summary>
        public void SetText(string value, BufferType type) => Text = value;

        public string Hint { get; set; }
        public Color CurrentTextColor { get; private set; } = Color.Black;
        public ColorStateList TextColors { get; private set; }
        public float TextSize { get; set; } = 14 * 2.625f;
        public Typeface Typeface { get; set; } = Typeface.Default;
        public GravityFlags Gravity { get; set; }
        public ImeAction ImeOptions { get; set; }
        public InputTypes InputType { get; set; }
        public TextUtils.TruncateAt Ellipsize { get; set; }
        public int MaxLines { get; private set; } = int.MaxValue;
        public int MinHeight { get; private set; }
        public Drawable TextCursorDrawable { get; set; }
        public Drawable TextSelectHandle { get; set; }
        public Drawable TextSelectHandleLeft { get; set; }
        public Drawable TextSelectHandleRight { get; set; }

        public void SetTextColor(Color color) => CurrentTextColor = color;
        public void SetTextColor(ColorStateList colors) { TextColors = colors; CurrentTextColor = new Color(colors.DefaultColor); }
        public void SetTextSize(ComplexUnitType unit, float size) => TextSize = TypedValue.ApplyDimension(unit, size, Context?.Resources.DisplayMetrics ?? Android.Content.Res.Resources.Default.DisplayMetrics);
        public void SetTypeface(Typeface tf, TypefaceStyle style) => Typeface = Typeface.Create(tf, style);
        public void SetTypeface(Typeface tf) => Typeface = tf;
        public void SetMaxLines(int maxLines) => MaxLines = maxLines;
        public void SetMinHeight(int minHeight) => MinHeight = minHeight;
        public void SetSingleLine(bool singleLine) => MaxLines = singleLine ? 1 : int.MaxValue;
        public void SetLines(int lines) => MaxLines = lines;

        public event EventHandler<TextChangedEventArgs> BeforeTextChanged;
        public event EventHandler<TextChangedEventArgs> TextChanged;
        public event EventHandler<AfterTextChangedEventArgs> AfterTextChanged;
        public event EventHandler<EditorActionEventArgs> EditorAction;

        /// <summary>The IME action key (Done, Next, ...) as the keyboard sends it.</summary>
        public bool OnEditorAction(ImeAction actionCode)
        {
            // When no listener handles the action, Android performs the standard operation for the
            // action code, such as moving focus on Next. This stub performs no such operation:
            // with no handler it returns false, and otherwise it returns only what the handler set
            // in Handled.
            if (EditorAction == null)
                return false;
            var args = new EditorActionEventArgs(true, actionCode, null);
            EditorAction(this, args);
            return args.Handled;
        }

        public class EditorActionEventArgs : EventArgs
        {
            public EditorActionEventArgs(bool handled, ImeAction actionId, KeyEvent e) { Handled = handled; ActionId = actionId; Event = e; }
            public bool Handled { get; set; }
            public ImeAction ActionId { get; }
            public KeyEvent Event { get; }
        }

        public enum BufferType
        {
            Normal = 0,
            Spannable = 1,
            Editable = 2,
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { Focusable = true; }
        public EditText(Context context, IAttributeSet attrs) : base(context, attrs) { Focusable = true; }
        public EditText(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { Focusable = true; }
        protected EditText(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        /// <summary>
        /// SetSelection and SelectAll are empty in this stub. Android moves the cursor or selects
        /// all of the text, and it throws for an index outside the text. Here nothing changes and
        /// no index is checked.
        /// </summary>
        public void SetSelection(int index) { }
        public void SelectAll() { }
    }

    public class AutoCompleteTextView : EditText
    {
        public AutoCompleteTextView(Context context) : base(context) { }
        public AutoCompleteTextView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public AutoCompleteTextView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        protected AutoCompleteTextView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        IListAdapter adapter;
        public IListAdapter Adapter
        {
            get => adapter;
            set
            {
                if (adapter is BaseAdapter o)
                    o.DataSetChanged -= AdapterDataSetChanged;
                adapter = value;
                if (adapter is BaseAdapter n)
                    n.DataSetChanged += AdapterDataSetChanged;
            }
        }
        public int Threshold { get; set; } = 2;
        public bool IsPopupShowing { get; private set; }
        public event EventHandler<AdapterView.ItemClickEventArgs> ItemClick;

        /// <summary>The drop-down's rows: the adapter builds one view for each suggestion shown.</summary>
        public void ShowDropDown()
        {
            IsPopupShowing = true;
            for (int i = 0; adapter != null && i < Math.Min(adapter.Count, Device.MaxItems); i++)
                adapter.GetView(i, null, dropDown ??= new ListView(Context));
        }
        public void DismissDropDown() => IsPopupShowing = false;
        ListView dropDown;

        /// <summary>As Android's drop-down observer: a change of the suggestions (posted to the UI thread) opens or closes the drop-down.</summary>
        void AdapterDataSetChanged() => Device.Require().Post(() =>
        {
            if (adapter != null && adapter.Count > 0 && (Text ?? "").Length >= Threshold)
            {
                if (HasFocus)
                    ShowDropDown();
            }
            else if (IsPopupShowing)
                DismissDropDown();
        });

        /// <summary>Typed text of at least Threshold characters is filtered through the adapter's filter; results open the drop-down.</summary>
        internal override void OnTextChanged(string now)
        {
            if (completing)
                return;
            if (now.Length < Threshold || Adapter is not IFilterable filterable || filterable.Filter is not Filter filter)
            {
                IsPopupShowing = false;
                return;
            }
            filter.InvokeFilter(now, count => { if (count > 0 && HasFocus) ShowDropDown(); else DismissDropDown(); });
        }

        bool completing;

        /// <summary>Picks the suggestion at a position, as a tap in the drop-down does: its text replaces the typed text, then ItemClick.</summary>
        public void PerformCompletion(int position)
        {
            IsPopupShowing = false;
            completing = true;
            try { Text = Adapter?.GetItem(position)?.ToString(); }
            finally { completing = false; }
            ItemClick?.Invoke(this, new AdapterView.ItemClickEventArgs(null, null, position, Adapter?.GetItemId(position) ?? position));
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) { Clickable = true; }
        public Button(Context context, IAttributeSet attrs) : base(context, attrs) { Clickable = true; }
        public Button(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { Clickable = true; }
        protected Button(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
    }

    public class CompoundButton : Button
    {
        bool isChecked;

        public CompoundButton(Context context) : base(context) { }
        public CompoundButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public CompoundButton(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        protected CompoundButton(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public ColorStateList ButtonTintList { get; set; }

        public virtual bool Checked
        {
            get => isChecked;
            set
            {
                if (isChecked == value)
                    return;
                isChecked = value;
                CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
                (Parent as RadioGroup)?.ChildChecked(this);
            }
        }

        public virtual void Toggle() => Checked = !Checked;

        public override bool PerformClick()
        {
            Toggle();
            // Android returns the result of the base performClick, which is false when no click
            // listener ran. This stub always returns true.
            return base.PerformClick() || true;
        }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }
            public bool IsChecked { get; }
        }
    }

    public class CheckBox : CompoundButton
    {
        public CheckBox(Context context) : base(context) { }
        public CheckBox(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public CheckBox(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        protected CheckBox(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
    }

    public class RadioButton : CompoundButton
    {
        public RadioButton(Context context) : base(context) { }
        public RadioButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public RadioButton(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        protected RadioButton(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        /// <summary>A radio button is not unchecked by tapping it again.</summary>
        public override void Toggle()
        {
            if (!Checked)
                Checked = true;
        }
    }

    public class Switch : CompoundButton
    {
        public Switch(Context context) : base(context) { }
        public Switch(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public Switch(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        protected Switch(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        public Drawable ThumbDrawable { get; set; } = new Drawable();
        public Drawable TrackDrawable { get; set; } = new Drawable();
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context) { }
        public ImageView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public ImageView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        protected ImageView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        ScaleType scaleType = ScaleType.FitCenter;
        public Drawable Drawable { get; private set; }
        public ColorFilter ColorFilter { get; private set; }

        public void SetImageDrawable(Drawable drawable) => Drawable = drawable;
        public void SetImageBitmap(Bitmap bm) => Drawable = bm == null ? null : new BitmapDrawable(bm);
        public void SetImageResource(int resId) => Drawable = DrawableLoader.Load(Context, resId);
        public void SetColorFilter(Color color, PorterDuff.Mode mode) => ColorFilter = new PorterDuffColorFilter(color, mode);
        public void SetColorFilter(Color color) => ColorFilter = new PorterDuffColorFilter(color, PorterDuff.Mode.SrcIn);
        public void SetColorFilter(ColorFilter cf) => ColorFilter = cf;
        public void ClearColorFilter() => ColorFilter = null;
        public void SetScaleType(ScaleType scaleType) => this.scaleType = scaleType;
        public ScaleType GetScaleType() => scaleType;

        public sealed class ScaleType : Java.Lang.Object
        {
            readonly string name;
            ScaleType(string name) { this.name = name; }
            public static ScaleType Center { get; } = new ScaleType("CENTER");
            public static ScaleType CenterCrop { get; } = new ScaleType("CENTER_CROP");
            public static ScaleType CenterInside { get; } = new ScaleType("CENTER_INSIDE");
            public static ScaleType FitCenter { get; } = new ScaleType("FIT_CENTER");
            public static ScaleType FitXy { get; } = new ScaleType("FIT_XY");
            public static ScaleType Matrix { get; } = new ScaleType("MATRIX");
            public override string ToString() => name;
        }
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context) { Clickable = true; }
        public ImageButton(Context context, IAttributeSet attrs) : base(context, attrs) { Clickable = true; }
        public ImageButton(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { Clickable = true; }
        protected ImageButton(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
    }

    public class ProgressBar : View
    {
        int progress, max = 100;

        public ProgressBar(Context context) : base(context) { }
        public ProgressBar(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public ProgressBar(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        protected ProgressBar(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public int Max
        {
            get => max;
            set { max = Math.Max(0, value); if (progress > max) Progress = max; }
        }

        public int Progress
        {
            get => progress;
            set => SetProgressInternal(value, false);
        }

        /// <summary>
        /// Android clamps the secondary progress to the bar's range, while this stub keeps any
        /// value it is given.
        /// </summary>
        public int SecondaryProgress { get; set; }
        public bool Indeterminate { get; set; }
        public Drawable ProgressDrawable { get; set; }
        public ColorStateList ProgressTintList { get; set; }
        public ColorStateList SecondaryProgressTintList { get; set; }
        public ColorStateList ProgressBackgroundTintList { get; set; }
        public ColorStateList IndeterminateTintList { get; set; }

        /// <summary>
        /// The animate argument is ignored in this stub. Android can animate the change, but here
        /// the progress jumps straight to the clamped value.
        /// </summary>
        public void SetProgress(int progress, bool animate) => Progress = progress;

        internal void SetProgressInternal(int value, bool fromUser)
        {
            value = Math.Clamp(value, 0, max);
            if (value == progress)
                return;
            progress = value;
            OnProgressRefresh(value, fromUser);
        }

        internal virtual void OnProgressRefresh(int value, bool fromUser) { }
    }

    public abstract class AbsSeekBar : ProgressBar
    {
        protected AbsSeekBar(Context context) : base(context) { }
        protected AbsSeekBar(Context context, IAttributeSet attrs) : base(context, attrs) { }
        protected AbsSeekBar(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        protected AbsSeekBar(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        public ColorStateList ThumbTintList { get; set; }
        public Drawable Thumb { get; set; }
    }

    public class SeekBar : AbsSeekBar
    {
        public SeekBar(Context context) : base(context) { }
        public SeekBar(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public SeekBar(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        protected SeekBar(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;
        public event EventHandler<StartTrackingTouchEventArgs> StartTrackingTouch;
        public event EventHandler<StopTrackingTouchEventArgs> StopTrackingTouch;

        internal override void OnProgressRefresh(int value, bool fromUser)
            => ProgressChanged?.Invoke(this, new ProgressChangedEventArgs(this, value, fromUser));

        /// <summary>The user drags the thumb to a value.</summary>
        public void SeekByUser(int value)
        {
            StartTrackingTouch?.Invoke(this, new StartTrackingTouchEventArgs(this));
            SetProgressInternal(value, true);
            StopTrackingTouch?.Invoke(this, new StopTrackingTouchEventArgs(this));
        }

        public class ProgressChangedEventArgs : EventArgs
        {
            public ProgressChangedEventArgs(SeekBar seekBar, int progress, bool fromUser) { SeekBar = seekBar; Progress = progress; FromUser = fromUser; }
            public SeekBar SeekBar { get; }
            public int Progress { get; }
            public bool FromUser { get; set; }
        }

        public class StartTrackingTouchEventArgs : EventArgs
        {
            public StartTrackingTouchEventArgs(SeekBar seekBar) { SeekBar = seekBar; }
            public SeekBar SeekBar { get; }
        }

        public class StopTrackingTouchEventArgs : EventArgs
        {
            public StopTrackingTouchEventArgs(SeekBar seekBar) { SeekBar = seekBar; }
            public SeekBar SeekBar { get; }
        }
    }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context) { }
        public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public FrameLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        protected FrameLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        protected override ViewGroup.LayoutParams GenerateDefaultLayoutParams() => new LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent);
        internal override ViewGroup.LayoutParams CreateLayoutParams(int width, int height) => new LayoutParams(width, height);

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(int width, int height, GravityFlags gravity) : base(width, height) { Gravity = gravity; }
            public LayoutParams(ViewGroup.LayoutParams source) : base(source) { }
            public GravityFlags Gravity { get; set; }
        }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
        public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public LinearLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        protected LinearLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public Orientation Orientation { get; set; }
        public GravityFlags Gravity { get; set; }
        public float WeightSum { get; set; }
        public void SetGravity(GravityFlags gravity) => Gravity = gravity;

        protected override ViewGroup.LayoutParams GenerateDefaultLayoutParams()
            => Orientation == Orientation.Vertical ? new LayoutParams(LayoutParams.MatchParent, LayoutParams.WrapContent) : new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
        internal override ViewGroup.LayoutParams CreateLayoutParams(int width, int height) => new LayoutParams(width, height);

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(int width, int height, float weight) : base(width, height) { Weight = weight; }
            public LayoutParams(ViewGroup.LayoutParams source) : base(source) { }
            public float Weight { get; set; }
            public GravityFlags Gravity { get; set; } = (GravityFlags)(-1);
        }
    }

    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context) { }
        public RelativeLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public RelativeLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        protected RelativeLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        internal override ViewGroup.LayoutParams CreateLayoutParams(int width, int height) => new LayoutParams(width, height);

        public new class LayoutParams : MarginLayoutParams
        {
            readonly Dictionary<LayoutRules, int> rules = new Dictionary<LayoutRules, int>();
            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(ViewGroup.LayoutParams source) : base(source) { }
            public void AddRule(LayoutRules verb) => rules[verb] = -1;
            public void AddRule(LayoutRules verb, int subject) => rules[verb] = subject;
            public void RemoveRule(LayoutRules verb) => rules.Remove(verb);
        }
    }

    public class ScrollView : FrameLayout
    {
        public ScrollView(Context context) : base(context) { }
        public ScrollView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public ScrollView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        protected ScrollView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        /// <summary>
        /// FullScroll is empty in this stub. Android scrolls to the top or bottom for Up or Down
        /// and moves focus there.
        /// </summary>
        public void FullScroll(FocusSearchDirection direction) { }
        /// <summary>
        /// Android scrolls smoothly over time, while this stub jumps to the position at once
        /// through ScrollTo.
        /// </summary>
        public void SmoothScrollTo(int x, int y) => ScrollTo(x, y);
    }

    public class HorizontalScrollView : FrameLayout
    {
        public HorizontalScrollView(Context context) : base(context) { }
        public HorizontalScrollView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public HorizontalScrollView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        protected HorizontalScrollView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        /// <summary>
        /// As in ScrollView, this stub has no animation: the view jumps straight to the position.
        /// </summary>
        public void SmoothScrollTo(int x, int y) => ScrollTo(x, y);
    }

    public enum FocusSearchDirection
    {
        Up = 33,
        Down = 130,
    }

    public class RadioGroup : LinearLayout
    {
        public RadioGroup(Context context) : base(context) { Orientation = Orientation.Vertical; }
        public RadioGroup(Context context, IAttributeSet attrs) : base(context, attrs) { Orientation = Orientation.Vertical; }
        protected RadioGroup(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public int CheckedRadioButtonId { get; private set; } = -1;
        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public void Check(int id)
        {
            if (FindViewById(id) is RadioButton rb)
                rb.Checked = true;
        }

        /// <summary>
        /// Unchecking each button reaches ChildChecked, which returns early for an unchecked
        /// button, so this stub raises no CheckedChange here. Android's ClearCheck reports -1 to
        /// its checked-change listener.
        /// </summary>
        public void ClearCheck()
        {
            foreach (var rb in Children.OfType<RadioButton>())
                rb.Checked = false;
            CheckedRadioButtonId = -1;
        }

        internal void ChildChecked(CompoundButton button)
        {
            if (!button.Checked)
                return;
            foreach (var rb in Children.OfType<RadioButton>())
                if (rb != button)
                    rb.Checked = false;
            CheckedRadioButtonId = button.Id;
            CheckedChange?.Invoke(this, new CheckedChangeEventArgs(button.Id));
        }

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(int checkedId) { CheckedId = checkedId; }
            public int CheckedId { get; }
        }
    }

    public interface IAdapter : IJavaObject
    {
        int Count { get; }
        Java.Lang.Object GetItem(int position);
        long GetItemId(int position);
        View GetView(int position, View convertView, ViewGroup parent);
    }

    public interface IListAdapter : IAdapter
    {
    }

    public interface ISpinnerAdapter : IAdapter
    {
        View GetDropDownView(int position, View convertView, ViewGroup parent);
    }

    public interface IFilterable : IJavaObject
    {
        Filter Filter { get; }
    }

    public abstract class BaseAdapter : Java.Lang.Object, IListAdapter, ISpinnerAdapter
    {
        internal event Action DataSetChanged;

        protected BaseAdapter() { }
        protected BaseAdapter(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public abstract int Count { get; }
        public abstract Java.Lang.Object GetItem(int position);
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View convertView, ViewGroup parent);
        public virtual View GetDropDownView(int position, View convertView, ViewGroup parent) => GetView(position, convertView, parent);
        public virtual bool HasStableIds => false;
        public bool IsEmpty => Count == 0;

        public virtual void NotifyDataSetChanged() => DataSetChanged?.Invoke();
        public virtual void NotifyDataSetInvalidated() => DataSetChanged?.Invoke();
    }

    public abstract class BaseAdapter<T> : BaseAdapter
    {
        protected BaseAdapter() { }
        protected BaseAdapter(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        public abstract T this[int position] { get; }
        public override Java.Lang.Object GetItem(int position) => this[position] as Java.Lang.Object ?? new Java.Lang.String(this[position]?.ToString());
    }

    public class ArrayAdapter : BaseAdapter, IFilterable
    {
        readonly Context context;
        readonly int resource;
        readonly int textViewResourceId;
        internal readonly List<object> objects;

        public ArrayAdapter(Context context, int resource) : this(context, resource, 0, new List<object>()) { }
        public ArrayAdapter(Context context, int resource, int textViewResourceId) : this(context, resource, textViewResourceId, new List<object>()) { }
        internal ArrayAdapter(Context context, int resource, int textViewResourceId, List<object> objects)
        {
            this.context = context;
            this.resource = resource;
            this.textViewResourceId = textViewResourceId;
            this.objects = objects;
        }
        protected ArrayAdapter(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { objects = new List<object>(); }

        public Context Context => context;
        public override int Count => objects.Count;
        public override Java.Lang.Object GetItem(int position) => objects[position] as Java.Lang.Object ?? new Java.Lang.String(objects[position]?.ToString());
        public override long GetItemId(int position) => position;
        /// <summary>
        /// Android's ArrayAdapter returns a filter that matches items by prefix, while this stub
        /// returns null. As a result, AutoCompleteTextView.OnTextChanged with an ArrayAdapter only
        /// closes the drop-down and never filters.
        /// </summary>
        public virtual Filter Filter => null;
        /// <summary>
        /// The drop-down layout resource is ignored in this stub. GetDropDownView falls through to
        /// GetView, which uses the row layout given to the constructor.
        /// </summary>
        public void SetDropDownViewResource(int resource) { }

        /// <summary>Builds the row from the layout resource (a framework layout gives a plain TextView) and writes the item's text in it.</summary>
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var view = convertView ?? (resource == 0 || resource >= 0x1000000 && resource < 0x2000000
                ? new TextView(context)
                : new LayoutInflater(context).Inflate(resource, parent, false));
            var text = textViewResourceId != 0 ? view.FindViewById<TextView>(textViewResourceId) : view as TextView;
            if (text != null)
                text.Text = objects[position]?.ToString();
            return view;
        }
    }

    public class ArrayAdapter<T> : ArrayAdapter
    {
        public ArrayAdapter(Context context, int resource) : base(context, resource) { }
        public ArrayAdapter(Context context, int resource, IList<T> objects) : base(context, resource, 0, objects.Cast<object>().ToList()) { }
        public ArrayAdapter(Context context, int resource, T[] objects) : base(context, resource, 0, objects.Cast<object>().ToList()) { }
        public ArrayAdapter(Context context, int resource, int textViewResourceId, IList<T> objects) : base(context, resource, textViewResourceId, objects.Cast<object>().ToList()) { }
        public ArrayAdapter(Context context, int resource, int textViewResourceId, T[] objects) : base(context, resource, textViewResourceId, objects.Cast<object>().ToList()) { }
        protected ArrayAdapter(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public new T GetItem(int position) => (T)objects[position];
        public int GetPosition(T item) => objects.IndexOf(item);
        public void Add(T item) { objects.Add(item); NotifyDataSetChanged(); }
        public void Clear() { objects.Clear(); NotifyDataSetChanged(); }
    }

    public abstract class Filter : Java.Lang.Object
    {
        protected Filter() { }
        protected Filter(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        protected abstract FilterResults PerformFiltering(Java.Lang.ICharSequence constraint);
        protected abstract void PublishResults(Java.Lang.ICharSequence constraint, FilterResults results);

        /// <summary>Filters on a worker thread and publishes on the UI thread, as Android does.</summary>
        public void InvokeFilter(string constraint) => InvokeFilter(constraint, null);

        internal void InvokeFilter(string constraint, Action<int> published)
        {
            var cs = constraint == null ? null : new Java.Lang.String(constraint);
            var device = Device.Require();
            // Each call runs on its own thread-pool task, so two calls may filter at the same time
            // and publish in either order. Android runs filter requests one at a time on a single
            // worker thread.
            System.Threading.Tasks.Task.Run(() =>
            {
                var results = PerformFiltering(cs);
                device.Post(() =>
                {
                    PublishResults(cs, results);
                    published?.Invoke(results?.Count ?? 0);
                });
            });
        }

        public class FilterResults : Java.Lang.Object
        {
            public int Count { get; set; }
            public Java.Lang.Object Values { get; set; }
        }
    }

    public abstract class AdapterView : ViewGroup
    {
        internal readonly List<View> itemViews = new List<View>();
        internal bool itemsDirty;
        int selectedItemPosition = -1;

        protected AdapterView(Context context) : base(context) { }
        protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        protected AdapterView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        protected AdapterView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public const int InvalidPosition = -1;

        internal abstract IAdapter RawAdapter { get; }

        public int SelectedItemPosition => selectedItemPosition;
        public Java.Lang.Object SelectedItem => selectedItemPosition >= 0 && RawAdapter != null && selectedItemPosition < RawAdapter.Count ? RawAdapter.GetItem(selectedItemPosition) : null;
        public int Count => RawAdapter?.Count ?? 0;

        public event EventHandler<ItemSelectedEventArgs> ItemSelected;
        public event EventHandler<NothingSelectedEventArgs> NothingSelected;
        public event EventHandler<ItemClickEventArgs> ItemClick;
        public event EventHandler<ItemLongClickEventArgs> ItemLongClick;

        public virtual void SetSelection(int position)
        {
            if (position == selectedItemPosition)
                return;
            selectedItemPosition = position;
            itemsDirty = true;
            RequestLayout();
            // In this stub, ItemSelected or NothingSelected is raised synchronously inside
            // SetSelection. Android reports the selection change to its listener later, after the
            // layout pass.
            if (position >= 0 && position < Count)
                ItemSelected?.Invoke(this, new ItemSelectedEventArgs(this, null, position, RawAdapter.GetItemId(position)));
            else
                NothingSelected?.Invoke(this, new NothingSelectedEventArgs(this));
        }

        internal bool PerformItemClick(View view, int position)
        {
            if (ItemClick == null)
                return false;
            ItemClick(this, new ItemClickEventArgs(this, view, position, RawAdapter?.GetItemId(position) ?? position));
            return true;
        }

        internal bool PerformItemLongClick(View view, int position)
        {
            if (ItemLongClick == null)
                return false;
            var args = new ItemLongClickEventArgs(true, this, view, position, RawAdapter?.GetItemId(position) ?? position);
            ItemLongClick(this, args);
            return args.Handled;
        }

        internal void AdapterChanged(IAdapter oldAdapter, IAdapter newAdapter)
        {
            if (oldAdapter is BaseAdapter o)
                o.DataSetChanged -= MarkDirty;
            if (newAdapter is BaseAdapter n)
                n.DataSetChanged += MarkDirty;
            // A spinner that gets a non-empty adapter takes position 0 here without raising
            // ItemSelected. Android's Spinner reports that first selection to its listener at the
            // first layout.
            if (selectedItemPosition < 0 && newAdapter != null && newAdapter.Count > 0 && this is Spinner)
                selectedItemPosition = 0;
            MarkDirty();
        }

        void MarkDirty()
        {
            itemsDirty = true;
            RequestLayout();
        }

        /// <summary>Rebuilds the item views from the adapter (at most <see cref="Device.MaxItems"/>).</summary>
        internal virtual void Populate()
        {
            itemsDirty = false;
            foreach (var v in itemViews)
                RemoveView(v);
            itemViews.Clear();
            var adapter = RawAdapter;
            if (adapter == null)
                return;
            int count = Math.Min(adapter.Count, Device.MaxItems);
            for (int i = 0; i < count; i++)
            {
                var v = adapter.GetView(i, null, this);
                if (v == null)
                    continue;
                if (v.Parent is ViewGroup p)
                    p.RemoveView(v);
                itemViews.Add(v);
                AddView(v);
            }
        }

        internal int PositionOfItemView(View v) => itemViews.IndexOf(v);

        public class ItemSelectedEventArgs : EventArgs
        {
            public ItemSelectedEventArgs(AdapterView parent, View view, int position, long id) { Parent = parent; View = view; Position = position; Id = id; }
            public AdapterView Parent { get; }
            public View View { get; }
            public int Position { get; }
            public long Id { get; }
        }

        public class NothingSelectedEventArgs : EventArgs
        {
            public NothingSelectedEventArgs(AdapterView parent) { Parent = parent; }
            public AdapterView Parent { get; }
        }

        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(AdapterView parent, View view, int position, long id) { Parent = parent; View = view; Position = position; Id = id; }
            public AdapterView Parent { get; }
            public View View { get; }
            public int Position { get; }
            public long Id { get; }
        }

        public class ItemLongClickEventArgs : EventArgs
        {
            public ItemLongClickEventArgs(bool handled, AdapterView parent, View view, int position, long id) { Handled = handled; Parent = parent; View = view; Position = position; Id = id; }
            public bool Handled { get; set; }
            public AdapterView Parent { get; }
            public View View { get; }
            public int Position { get; }
            public long Id { get; }
        }
    }

    public abstract class AbsListView : AdapterView
    {
        protected AbsListView(Context context) : base(context) { }
        protected AbsListView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        protected AbsListView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        protected AbsListView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        internal override ViewGroup.LayoutParams CreateLayoutParams(int width, int height) => new LayoutParams(width, height);

        public new class LayoutParams : ViewGroup.LayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(ViewGroup.LayoutParams source) : base(source) { }
        }
    }

    public class ListView : AbsListView
    {
        IListAdapter adapter;

        public ListView(Context context) : base(context) { }
        public ListView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public ListView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        protected ListView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public IListAdapter Adapter
        {
            get => adapter;
            set { var old = adapter; adapter = value; AdapterChanged(old, value); }
        }

        internal override IAdapter RawAdapter => adapter;
        public int DividerHeight { get; set; } = 2;
        public Drawable Divider { get; set; }
    }

    public class Spinner : AdapterView
    {
        ISpinnerAdapter adapter;

        public Spinner(Context context) : base(context) { }
        public Spinner(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public Spinner(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        protected Spinner(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public ISpinnerAdapter Adapter
        {
            get => adapter;
            set { var old = adapter; adapter = value; AdapterChanged(old, value); }
        }

        internal override IAdapter RawAdapter => adapter;

        /// <summary>A closed spinner shows only its selected item.</summary>
        internal override void Populate()
        {
            itemsDirty = false;
            foreach (var v in itemViews)
                RemoveView(v);
            itemViews.Clear();
            int p = SelectedItemPosition;
            if (adapter == null || p < 0 || p >= adapter.Count)
                return;
            var view = adapter.GetView(p, null, this);
            if (view == null)
                return;
            if (view.Parent is ViewGroup parent)
                parent.RemoveView(view);
            itemViews.Add(view);
            AddView(view);
        }
    }

    public class MediaController : FrameLayout
    {
        public MediaController(Context context) : base(context) { }
        public MediaController(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public MediaController(Context context, bool useFastForward) : base(context) { }
        protected MediaController(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public bool IsShowing { get; private set; }
        public virtual void Show() => IsShowing = true;
        /// <summary>
        /// The timeout is ignored in this stub, and IsShowing stays true until Hide is called.
        /// Android hides the controller after the timeout, and Show() without an argument uses a
        /// default timeout.
        /// </summary>
        public virtual void Show(int timeout) => IsShowing = true;
        public virtual void Hide() => IsShowing = false;
        /// <summary>
        /// The anchor view is ignored in this stub, while Android positions the controls relative
        /// to it.
        /// </summary>
        public void SetAnchorView(View view) { }
    }

    public class VideoView : View
    {
        public VideoView(Context context) : base(context) { }
        public VideoView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        protected VideoView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
    }

    /// <summary>Toasts are shown to the host, which lists the last ones on the screen.</summary>
    public class Toast : Java.Lang.Object
    {
        readonly string text;
        Toast(string text) { this.text = text; }
        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);
        /// <summary>
        /// Android looks up the string resource for the id. This stub shows the id's decimal digits
        /// instead of that string.
        /// </summary>
        public static Toast MakeText(Context context, int resId, ToastLength duration) => new Toast(resId.ToString());
        public void Show() => Device.Current?.ShowToast(text);
        /// <summary>
        /// Cancel is empty in this stub, while Android hides a toast that is showing or waiting to
        /// show.
        /// </summary>
        public void Cancel() { }
    }
}
