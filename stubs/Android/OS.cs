// Stands in for Android.OS, Android.Util, Android.Net, Android.Provider, Android.Opengl, Android.Renderscripts,
// and the framework classes Android.Manifest and Android.Resource.
using System;
using System.Collections.Generic;
using AndroidStandIn;

namespace Android
{
    public sealed class Manifest
    {
        public sealed class Permission
        {
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
            public const string Internet = "android.permission.INTERNET";
        }
    }

    /// <summary>The framework's own resource ids.</summary>
    public sealed class Resource
    {
        public sealed class Id
        {
            public const int Background = 16908288;
            public const int Content = 16908290;
            public const int Home = 16908332;
            public const int Progress = 16908301;
            public const int SecondaryProgress = 16908303;
            public const int Text1 = 16908308;
        }

        public sealed class Attribute
        {
            public const int StateChecked = 16842912;
            public const int StateEnabled = 16842910;
            public const int StateFocused = 16842908;
        }

        public sealed class Drawable
        {
            public const int IcDialogAlert = 17301543;
        }

        public sealed class Layout
        {
            public const int SimpleSpinnerDropDownItem = 17367049;
            public const int SimpleSpinnerItem = 17367048;
            public const int SimpleListItem1 = 17367043;
        }
    }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void PutInt(string key, int value) => values[key] = value;
        public int GetInt(string key, int defaultValue = 0) => values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public void PutString(string key, string value) => values[key] = value;
        public string GetString(string key) => values.TryGetValue(key, out var v) ? v as string : null;
        public bool ContainsKey(string key) => values.ContainsKey(key);
    }

    public enum BuildVersionCodes
    {
        JellyBeanMr1 = 17,
        Kitkat = 19,
        Lollipop = 21,
        M = 23,
        N = 24,
        O = 26,
        P = 28,
        Q = 29,
        R = 30,
    }

    public static class Build
    {
        public static string Brand => "standin";
        public static string Product => "standin_device";
        public static string Model => "Stand-in";
        public static string Display => "standin-1";

        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => BuildVersionCodes.R;
            public static string Release => "11";
        }
    }

    /// <summary>The message loop of a thread; the stand-in has one, the UI thread of the device.</summary>
    public class Looper : Java.Lang.Object
    {
        internal static readonly Looper Main = new Looper();
        public static Looper MainLooper => Main;
        /// <summary>
        /// Returns null on every thread except the device's UI thread, because only that thread has
        /// a loop here.
        /// </summary>
        public static Looper MyLooper() => Device.Current != null && Device.Current.IsUiThread ? Main : null;
        public Java.Lang.Thread Thread => Device.Require().UiJavaThread;
    }

    public class Handler : Java.Lang.Object
    {
        public Handler() { }
        /// <summary>
        /// The looper is ignored, so posts always go to the device's UI thread.
        /// </summary>
        public Handler(Looper looper) { }
        public bool Post(Action action) { Device.Require().Post(action); return true; }
        public bool PostDelayed(Action action, long delayMillis) { Device.Require().PostDelayed(action, delayMillis); return true; }
    }

    public abstract class CountDownTimer : Java.Lang.Object
    {
    }

    /// <summary>Shared external storage: a folder "external/storage" under the device's data folder.</summary>
    public class Environment : Java.Lang.Object
    {
        public static string DirectoryPictures => "Pictures";

        public static Java.IO.File GetExternalStoragePublicDirectory(string type)
        {
            var path = System.IO.Path.Combine(Device.DataFolderOrTemp, "external", "storage", type);
            // Creates the folder on each call, whereas Android only returns the path and leaves
            // creating it to the caller.
            System.IO.Directory.CreateDirectory(path);
            return new Java.IO.File(path);
        }
    }
}

namespace Android.Util
{
    public interface IAttributeSet : Android.Runtime.IJavaObject
    {
        int AttributeCount { get; }
        string GetAttributeName(int index);
        string GetAttributeValue(int index);
        string GetAttributeValue(string namespaceUri, string name);
    }

    public enum ComplexUnitType
    {
        Px = 0,
        Dip = 1,
        Sp = 2,
        Pt = 3,
        In = 4,
        Mm = 5,
    }

    public class DisplayMetrics : Java.Lang.Object
    {
        public float Density { get; set; } = 2.625f;
        public float ScaledDensity { get; set; } = 2.625f;
        public int DensityDpi { get; set; } = 420;
        public int WidthPixels { get; set; } = 1080;
        public int HeightPixels { get; set; } = 1920;
        public float Xdpi { get; set; } = 420f;
        public float Ydpi { get; set; } = 420f;
    }

    public class TypedValue : Java.Lang.Object
    {
        public static float ApplyDimension(ComplexUnitType unit, float value, DisplayMetrics metrics) => unit switch
        {
            ComplexUnitType.Dip => value * metrics.Density,
            ComplexUnitType.Sp => value * metrics.ScaledDensity,
            ComplexUnitType.Pt => value * metrics.Xdpi / 72f,
            ComplexUnitType.In => value * metrics.Xdpi,
            ComplexUnitType.Mm => value * metrics.Xdpi / 25.4f,
            _ => value,
        };
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string text;
        Uri(string text) { this.text = text; }
        public static Uri Parse(string uriString) => new Uri(uriString);
        public static Uri FromFile(Java.IO.File file) => new Uri("file://" + file.AbsolutePath);
        public bool Equals(Uri other) => other != null && other.text == text;
        public override bool Equals(object obj) => obj is Uri u && Equals(u);
        public override int GetHashCode() => text?.GetHashCode() ?? 0;
        public override string ToString() => text;
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public static class Secure
        {
            public const string AndroidId = "android_id";
            public static string GetString(Android.Content.ContentResolver resolver, string name) => name == AndroidId ? Device.Current?.AndroidId ?? "0000000000000000" : null;
        }

        public static class Global
        {
            public const string DeviceName = "device_name";
            /// <summary>
            /// Gives the same name for every device, and null for any other setting.
            /// </summary>
            public static string GetString(Android.Content.ContentResolver resolver, string name) => name == DeviceName ? "Stand-in" : null;
        }
    }
}

namespace Android.Opengl
{
    public static class GLES10
    {
        public const int GlMaxTextureSize = 3379;
        public static void GlGetIntegerv(int pname, int[] @params, int offset)
        {
            // Only the max texture size query is answered, always with 4096; for any other name
            // the array is left untouched.
            if (pname == GlMaxTextureSize)
                @params[offset] = 4096;
        }
    }
}

namespace Android.Renderscripts
{
    public sealed class ScriptGroup : Java.Lang.Object
    {
        ScriptGroup() { }
    }
}
