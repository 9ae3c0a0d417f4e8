// Stands in for Android.Content, Android.Content.PM and Android.Content.Res.
using System;
using System.Collections.Generic;
using System.IO;
using Android.App;
using Android.Views;
using Android.Views.InputMethods;
using AndroidStandIn;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string ActivityService = "activity";
        public const string LayoutInflaterService = "layout_inflater";
        public const string InputMethodService = "input_method";
        public const string WindowService = "window";

        protected Context() { }
        protected Context(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer) { }

        public virtual Context ApplicationContext => Application.Context ?? this;
        public virtual Android.Content.Res.Resources Resources => Android.Content.Res.Resources.Default;
        public virtual ContentResolver ContentResolver => ContentResolver.Instance;
        public virtual string PackageName => Device.Current?.PackageName ?? "app";

        /// <summary>
        /// Each call builds a new object, and any name other than these four gives null here,
        /// though Android serves many more system services.
        /// </summary>
        public virtual Java.Lang.Object GetSystemService(string name) => name switch
        {
            LayoutInflaterService => new LayoutInflater(this),
            InputMethodService => new InputMethodManager(),
            ActivityService => new ActivityManager(),
            WindowService => new WindowManagerImpl(),
            _ => null,
        };

        public virtual void StartActivity(Intent intent) => Device.Require().StartActivity(intent, this as Activity);
        /// <summary>
        /// Only records the intent in the host's Broadcasts list, or drops it when no device is
        /// current, whereas Android delivers it to registered receivers.
        /// </summary>
        public virtual void SendBroadcast(Intent intent) => Device.Current?.Broadcasts.Add(intent);

        public Java.IO.File FilesDir => Folder("files");
        public Java.IO.File CacheDir => Folder("cache");
        public Java.IO.File ExternalCacheDir => Folder("external/cache");
        public Java.IO.File GetExternalFilesDir(string type) => Folder(type == null ? "external/files" : "external/files/" + type);

        static Java.IO.File Folder(string relative)
        {
            var path = Path.Combine(Device.DataFolderOrTemp, relative);
            Directory.CreateDirectory(path);
            return new Java.IO.File(path);
        }
    }

    public class ContextWrapper : Context
    {
        public ContextWrapper() { }
        protected ContextWrapper(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer) { }
    }

    public sealed class ContentResolver : Java.Lang.Object
    {
        internal static readonly ContentResolver Instance = new ContentResolver();
    }

    [Flags]
    public enum ActivityFlags
    {
        ClearTask = 0x8000,
        NoAnimation = 0x10000,
        NoHistory = 0x40000000,
        ClearTop = 0x4000000,
        SingleTop = 0x20000000,
        NewTask = 0x10000000,
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionMediaScannerScanFile = "android.intent.action.MEDIA_SCANNER_SCAN_FILE";

        readonly Dictionary<string, object> extras = new Dictionary<string, object>();

        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
        public Intent(Context packageContext, Type type) { ComponentType = type; }

        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        public Type ComponentType { get; set; }
        public ActivityFlags Flags { get; set; }

        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
        public Intent SetData(Android.Net.Uri data) { Data = data; return this; }
        public Intent PutExtra(string name, int value) { extras[name] = value; return this; }
        public Intent PutExtra(string name, long value) { extras[name] = value; return this; }
        public Intent PutExtra(string name, bool value) { extras[name] = value; return this; }
        public Intent PutExtra(string name, string value) { extras[name] = value; return this; }
        public bool HasExtra(string name) => extras.ContainsKey(name);
        public int GetIntExtra(string name, int defaultValue) => extras.TryGetValue(name, out var v) && v is int i ? i : defaultValue;
        public string GetStringExtra(string name) => extras.TryGetValue(name, out var v) ? v as string : null;
        public bool GetBooleanExtra(string name, bool defaultValue) => extras.TryGetValue(name, out var v) && v is bool b ? b : defaultValue;
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        public int Which { get; }
    }

    public interface IDialogInterface : Android.Runtime.IJavaObject
    {
        void Cancel();
        void Dismiss();
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Mcc = 0x1,
        Mnc = 0x2,
        Locale = 0x4,
        Touchscreen = 0x8,
        Keyboard = 0x10,
        KeyboardHidden = 0x20,
        Navigation = 0x40,
        Orientation = 0x80,
        ScreenLayout = 0x100,
        UiMode = 0x200,
        ScreenSize = 0x400,
        SmallestScreenSize = 0x800,
        Density = 0x1000,
        LayoutDirection = 0x2000,
    }

    public enum Permission
    {
        Denied = -1,
        Granted = 0,
    }

    public enum ScreenOrientation
    {
        Unspecified = -1,
        Landscape = 0,
        Portrait = 1,
    }
}

namespace Android.Content.Res
{
    public enum Orientation
    {
        Undefined = 0,
        Portrait = 1,
        Landscape = 2,
        Square = 3,
    }

    public class Configuration : Java.Lang.Object
    {
        public Orientation Orientation { get; set; } = Orientation.Portrait;
        /// <summary>
        /// Fixed 411 by 731 dp in portrait here, unlike Android, where these values come from the
        /// device's current screen.
        /// </summary>
        public int ScreenWidthDp { get; set; } = 411;
        public int ScreenHeightDp { get; set; } = 731;
    }

    public class Resources : Java.Lang.Object
    {
        internal static readonly Resources Default = new Resources();
        public Configuration Configuration { get; } = new Configuration();
        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();
        public Android.Graphics.Drawables.Drawable GetDrawable(int id) => AndroidStandIn.DrawableLoader.Load(null, id);

        public sealed class Theme : Java.Lang.Object
        {
        }
    }

    public class ColorStateList : Java.Lang.Object
    {
        public ColorStateList(int[][] states, int[] colors) { States = states; Colors = colors; }
        public int[][] States { get; }
        public int[] Colors { get; }
        public int DefaultColor => Colors.Length > 0 ? Colors[Colors.Length - 1] : 0;
        public static ColorStateList ValueOf(Android.Graphics.Color color) => new ColorStateList(new[] { new int[0] }, new[] { (int)color });
    }
}
