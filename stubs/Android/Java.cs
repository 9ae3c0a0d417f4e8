// Stands in for the Java runtime as Xamarin.Android binds it (Java.Lang, Java.Lang.Reflect, Java.IO, Java.Util, Java.Interop).
using System;
using Android.Runtime;

namespace Java.Lang
{
    /// <summary>
    /// Models Java objects as plain .NET objects. Handles come from a counter rather than from JNI
    /// references, primitives and strings are boxed into Object by the implicit conversions, and
    /// values set through a Field are kept in one static dictionary keyed by object and field name,
    /// not on the object itself.
    /// </summary>
    public class Object : IJavaObject, IDisposable
    {
        static long nextHandle;
        object boxed;

        public Object() { Handle = new IntPtr(System.Threading.Interlocked.Increment(ref nextHandle)); }
        protected Object(IntPtr handle, JniHandleOwnership transfer) { Handle = handle; }
        internal Object(object boxed) : this() { this.boxed = boxed; }

        public IntPtr Handle { get; }
        public Class Class => Class.FromType(GetType());

        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { }

        public override string ToString() => boxed?.ToString() ?? base.ToString();
        public override bool Equals(object obj) => boxed != null && obj is Object o ? Equals(boxed, o.boxed) : base.Equals(obj);
        public override int GetHashCode() => boxed?.GetHashCode() ?? base.GetHashCode();

        public static implicit operator Object(int value) => new Object(value);
        public static implicit operator Object(long value) => new Object(value);
        public static implicit operator Object(bool value) => new Object(value);
        public static implicit operator Object(double value) => new Object(value);
        public static implicit operator Object(float value) => new Object(value);
        public static implicit operator Object(string value) => value == null ? null : new Object(value);
        public static explicit operator int(Object value) => Convert.ToInt32(value.boxed);
        public static explicit operator long(Object value) => Convert.ToInt64(value.boxed);
        public static explicit operator bool(Object value) => Convert.ToBoolean(value.boxed);
        public static explicit operator string(Object value) => value?.ToString();
    }

    public interface ICharSequence : IJavaObject
    {
        int Length();
        string ToString();
    }

    public sealed class String : Object, ICharSequence
    {
        readonly string value;
        public String(string value) { this.value = value ?? ""; }
        public int Length() => value.Length;
        public override string ToString() => value;
    }

    public sealed class Class : Object
    {
        public Type Type { get; }
        Class(Type type) { Type = type; }
        public static Class FromType(Type type) => new Class(type);
        /// <summary>
        /// Any name gives a Field here, while Java throws NoSuchFieldException for a field the
        /// class does not declare.
        /// </summary>
        public Reflect.Field GetDeclaredField(string name) => new Reflect.Field(Type, name);
    }

    public class Thread : Object
    {
        [ThreadStatic] static Thread current;
        internal Thread() { }
        public static Thread CurrentThread() => current ??= new Thread();
    }

    public class Runtime : Object
    {
        static readonly Runtime runtime = new Runtime();
        public static Runtime GetRuntime() => runtime;
        public void Exit(int status) => AndroidStandIn.Device.Current?.ExitProcess(status);
    }

    public class Exception : System.Exception
    {
        public Exception() { }
        public Exception(string message) : base(message) { }
    }
}

namespace Java.Lang.Reflect
{
    /// <summary>A field of a platform class; the stand-in keeps the values set through it.</summary>
    public class Field : Java.Lang.Object
    {
        static readonly System.Collections.Generic.Dictionary<(object, string), object> values = new();
        readonly Type type;
        readonly string name;
        internal Field(Type type, string name) { this.type = type; this.name = name; }
        public bool Accessible { get; set; }
        public Java.Lang.Object Get(Java.Lang.Object obj)
        {
            lock (values) return values.TryGetValue((obj, name), out var v) ? v as Java.Lang.Object : null;
        }
        public int GetInt(Java.Lang.Object obj)
        {
            // A field that was never set, or was set to a non-int, reads as 0 here, while Java
            // throws for a missing or non-int field.
            lock (values) return values.TryGetValue((obj, name), out var v) && v is int i ? i : 0;
        }
        public void Set(Java.Lang.Object obj, Java.Lang.Object value) { lock (values) values[(obj, name)] = value; }
        public void Set(Java.Lang.Object obj, object value) { lock (values) values[(obj, name)] = value; }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path) { AbsolutePath = path; }
        public string AbsolutePath { get; }
        public string Path => AbsolutePath;
        public bool Exists() => System.IO.File.Exists(AbsolutePath) || System.IO.Directory.Exists(AbsolutePath);
        public override string ToString() => AbsolutePath;
    }
}

namespace Java.Util
{
    internal static class _NamespaceAnchor { }
}

namespace Java.Interop
{
    internal static class _NamespaceAnchor { }
}
