// Stands in for Android.App: activities, the application, their manifest attributes and a few system services.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Views;
using AndroidStandIn;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Theme { get; set; }
        public string Icon { get; set; }
        public string Name { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public bool ResizeableActivity { get; set; }
        public bool StateNotNeeded { get; set; }
        public bool Exported { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public SoftInput WindowSoftInputMode { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
    }

    public enum LaunchMode
    {
        Multiple = 0,
        SingleTop = 1,
        SingleTask = 2,
        SingleInstance = 3,
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly, AllowMultiple = false, Inherited = false)]
    public sealed class ApplicationAttribute : Attribute
    {
        public bool Debuggable { get; set; }
        public bool LargeHeap { get; set; }
        public bool ResizeableActivity { get; set; }
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
    }

    public class Application : ContextWrapper
    {
        readonly List<IActivityLifecycleCallbacks> callbacks = new List<IActivityLifecycleCallbacks>();

        public Application() { }
        protected Application(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }

        /// <summary>The application context of the running app (set by the host when it creates the application).</summary>
        public static Context Context { get; internal set; }

        public override Context ApplicationContext => this;

        public virtual void OnCreate() { }
        public virtual void OnTerminate() { }

        public void RegisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) { lock (callbacks) callbacks.Add(callback); }
        public void UnregisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) { lock (callbacks) callbacks.Remove(callback); }

        internal void Dispatch(Action<IActivityLifecycleCallbacks> call)
        {
            IActivityLifecycleCallbacks[] copy;
            lock (callbacks) copy = callbacks.ToArray();
            foreach (var c in copy) call(c);
        }

        public interface IActivityLifecycleCallbacks : IJavaObject
        {
            void OnActivityCreated(Activity activity, Bundle savedInstanceState);
            void OnActivityDestroyed(Activity activity);
            void OnActivityPaused(Activity activity);
            void OnActivityResumed(Activity activity);
            void OnActivitySaveInstanceState(Activity activity, Bundle outState);
            void OnActivityStarted(Activity activity);
            void OnActivityStopped(Activity activity);
        }
    }

    public abstract class ActionBar : Java.Lang.Object
    {
        /// <summary>
        /// Always 0 in this stub, unlike Android, which gives the action bar's current height.
        /// </summary>
        public virtual int Height => 0;
    }

    public class Activity : ContextWrapper
    {
        internal Android.Widget.FrameLayout content;
        internal Menu optionsMenu;

        public Activity() { }
        protected Activity(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }

        public Intent Intent { get; set; }
        public Application Application { get; internal set; }
        public override Context ApplicationContext => (Context)Application ?? this;
        public Window Window { get; } = new Window();
        public IWindowManager WindowManager { get; } = new WindowManagerImpl();
        public MenuInflater MenuInflater => new MenuInflater(this);
        public LayoutInflater LayoutInflater => new LayoutInflater(this);
        /// <summary>
        /// Always null in this stub, unlike Android, which gives the window's action bar when the
        /// theme provides one.
        /// </summary>
        public virtual ActionBar ActionBar => null;
        public bool IsFinishing { get; internal set; }
        public bool IsDestroyed { get; internal set; }
        /// <summary>
        /// Always false in this stub, unlike Android, which reports whether the activity is
        /// currently in multi-window mode.
        /// </summary>
        public bool IsInMultiWindowMode => false;
        string title;
        /// <summary>As Android does, a new title also goes to the activity's action bar.</summary>
        public string Title { get => title; set { title = value; OnTitleChanged(value); } }
        private protected virtual void OnTitleChanged(string newTitle) { }
        /// <summary>
        /// Kept apart from Title in this stub, so setting one leaves the other unchanged, unlike
        /// the Xamarin binding, where Title reads and writes TitleFormatted.
        /// </summary>
        public Java.Lang.ICharSequence TitleFormatted { get; set; }
        public ActivityManager.TaskDescription TaskDescription { get; private set; }
        internal Android.Widget.FrameLayout ContentRoot => content;
        internal IMenu OptionsMenu => optionsMenu;

        protected virtual void OnCreate(Bundle savedInstanceState) => Application?.Dispatch(c => c.OnActivityCreated(this, savedInstanceState));
        protected virtual void OnStart() => Application?.Dispatch(c => c.OnActivityStarted(this));
        protected virtual void OnRestart() { }
        protected virtual void OnResume() => Application?.Dispatch(c => c.OnActivityResumed(this));
        protected virtual void OnPause() => Application?.Dispatch(c => c.OnActivityPaused(this));
        protected virtual void OnStop() => Application?.Dispatch(c => c.OnActivityStopped(this));
        protected virtual void OnDestroy() => Application?.Dispatch(c => c.OnActivityDestroyed(this));
        protected virtual void OnNewIntent(Intent intent) { }
        protected virtual void OnRestoreInstanceState(Bundle savedInstanceState) { }
        protected virtual void OnSaveInstanceState(Bundle outState) { }

        public virtual bool OnCreateOptionsMenu(IMenu menu) => true;
        public virtual bool OnPrepareOptionsMenu(IMenu menu) => true;
        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;
        public virtual void OnBackPressed() => Finish();
        public virtual void OnConfigurationChanged(Configuration newConfig) { }
        public virtual void OnMultiWindowModeChanged(bool isInMultiWindowMode, Configuration newConfig) { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) { }

        internal void PerformCreate(Bundle state) => OnCreate(state);
        internal void PerformStart() => OnStart();
        internal void PerformRestart() => OnRestart();
        internal void PerformResume() => OnResume();
        internal void PerformPause() => OnPause();
        internal void PerformStop() => OnStop();
        internal void PerformDestroy() => OnDestroy();
        internal void PerformNewIntent(Intent intent) => OnNewIntent(intent);

        internal void CreateOptionsMenu()
        {
            var menu = new Menu(this);
            if (OnCreateOptionsMenu(menu))
            {
                OnPrepareOptionsMenu(menu);
                optionsMenu = menu;
            }
            else
            {
                optionsMenu = null;
            }
        }

        public void InvalidateOptionsMenu() => Device.Require().Post(CreateOptionsMenu);

        public void SetContentView(int layoutResID)
        {
            EnsureContent();
            content.RemoveAllViews();
            LayoutInflater.Inflate(layoutResID, content, true);
        }

        public void SetContentView(View view)
        {
            EnsureContent();
            content.RemoveAllViews();
            content.AddView(view);
        }

        void EnsureContent()
        {
            if (content == null)
                content = new Android.Widget.FrameLayout(this) { Id = Android.Resource.Id.Content };
        }

        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);
        public View FindViewById(int id) => content?.FindViewById(id);

        public void Finish() => Device.Require().Finish(this);
        public override void StartActivity(Intent intent) => Device.Require().StartActivity(intent, this);
        /// <summary>Runs at once on the UI thread, else queues the action to it.</summary>
        public void RunOnUiThread(Action action)
        {
            var device = Device.Require();
            if (device.IsUiThread)
                action();
            else
                device.Post(action);
        }
        public void SetTaskDescription(ActivityManager.TaskDescription taskDescription) => TaskDescription = taskDescription;
    }

    public class ActivityManager : Java.Lang.Object
    {
        public void GetMemoryInfo(MemoryInfo outInfo)
        {
            // Fixed figures of 4 GiB total and 2 GiB free, with LowMemory never set, unlike
            // Android, which reports the device's real memory state.
            outInfo.TotalMem = 4L * 1024 * 1024 * 1024;
            outInfo.AvailMem = 2L * 1024 * 1024 * 1024;
        }

        /// <summary>
        /// Fixed at 256 and 512 in this stub, unlike Android, where both classes depend on the
        /// device.
        /// </summary>
        public int MemoryClass => 256;
        public int LargeMemoryClass => 512;

        public class MemoryInfo : Java.Lang.Object
        {
            public long TotalMem { get; set; }
            public long AvailMem { get; set; }
            public bool LowMemory { get; set; }
        }

        public class TaskDescription : Java.Lang.Object
        {
            /// <summary>
            /// Both constructors keep only the label and drop the icon and the primary color, which
            /// Android keeps for the recents screen.
            /// </summary>
            public TaskDescription(string label, int iconRes, Android.Graphics.Color primaryColor) { Label = label; }
            public TaskDescription(string label, Android.Graphics.Bitmap icon, Android.Graphics.Color primaryColor) { Label = label; }
            public string Label { get; }
        }
    }

    [Flags]
    public enum WallpaperManagerFlags
    {
        System = 1,
        Lock = 2,
    }

    /// <summary>Wallpapers are a device the stand-in does not have: setting one always succeeds.</summary>
    public class WallpaperManager : Java.Lang.Object
    {
        static int nextId;
        public static WallpaperManager GetInstance(Context context) => new WallpaperManager();
        /// <summary>
        /// Ignores every argument and changes no wallpaper, returning 1, 2, 3 and so on from a
        /// thread-safe counter, whereas Android sets the wallpaper and returns its ID.
        /// </summary>
        public int SetBitmap(Android.Graphics.Bitmap fullImage, Android.Graphics.Rect visibleCropHint, bool allowBackup, WallpaperManagerFlags which)
            => System.Threading.Interlocked.Increment(ref nextId);
        /// <summary>
        /// Does nothing in this stub, unlike Android, which sets the wallpaper.
        /// </summary>
        public void SetBitmap(Android.Graphics.Bitmap bitmap) { }
    }
}
