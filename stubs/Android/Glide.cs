// Stands in for Glide (Bumptech.Glide) as its Xamarin binding exposes it. Glide is the image renderer:
// here every load succeeds at once with a blank 1x1 image, and the request listener hears of it.
using System;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Widget;
using Bumptech.Glide.Load;
using Bumptech.Glide.Request;
using Bumptech.Glide.Request.Target;
using AndroidStandIn;

namespace Bumptech.Glide
{
    public sealed class Glide : Java.Lang.Object
    {
        public static RequestManager With(Context context) => new RequestManager();
        public static RequestManager With(Android.Views.View view) => new RequestManager();
        public static RequestManager With(Android.App.Activity activity) => new RequestManager();
    }

    public class RequestManager : Java.Lang.Object
    {
        public RequestBuilder Load(string model) => new RequestBuilder(model == null ? null : new Java.Lang.String(model));
        public RequestBuilder Load(int resourceId) => new RequestBuilder(resourceId);
        public RequestBuilder Load(Java.IO.File file) => new RequestBuilder(file);
        public RequestBuilder Load(Android.Net.Uri uri) => new RequestBuilder(uri);
        public RequestBuilder Load(Java.Lang.Object model) => new RequestBuilder(model);
        public RequestBuilder Load(byte[] model) => new RequestBuilder(new Java.Lang.Object());
        public void Clear(Android.Views.View view)
        {
            if (view is ImageView iv)
                iv.SetImageDrawable(null);
        }
    }

    public class RequestBuilder : Java.Lang.Object
    {
        readonly Java.Lang.Object model;
        IRequestListener listener;
        internal RequestBuilder(Java.Lang.Object model) { this.model = model; }

        public RequestBuilder Apply(BaseRequestOptions options) => this;
        public RequestBuilder Listener(IRequestListener requestListener) { listener = requestListener; return this; }
        public RequestBuilder AddListener(IRequestListener requestListener) { listener = requestListener; return this; }
        public RequestBuilder Thumbnail(float sizeMultiplier) => this;

        public ITarget Into(ImageView view)
        {
            var target = new ViewTarget(view);
            Device.Require().Post(() =>
            {
                var resource = new BitmapDrawable(BitmapFactory.DecodeByteArray(new byte[] { 0 }, 0, 1));
                if (listener == null || !listener.OnResourceReady(resource, model, target, DataSource.Remote, false))
                    view.SetImageDrawable(resource);
            });
            return target;
        }
    }
}

namespace Bumptech.Glide.Load
{
    public sealed class DataSource : Java.Lang.Object
    {
        readonly string name;
        DataSource(string name) { this.name = name; }
        public static DataSource Local { get; } = new DataSource("LOCAL");
        public static DataSource Remote { get; } = new DataSource("REMOTE");
        public static DataSource DataDiskCache { get; } = new DataSource("DATA_DISK_CACHE");
        public static DataSource ResourceDiskCache { get; } = new DataSource("RESOURCE_DISK_CACHE");
        public static DataSource MemoryCache { get; } = new DataSource("MEMORY_CACHE");
        public override string ToString() => name;
    }

    public sealed class DecodeFormat : Java.Lang.Object
    {
        DecodeFormat() { }
        public static DecodeFormat PreferArgb8888 { get; } = new DecodeFormat();
        public static DecodeFormat PreferRgb565 { get; } = new DecodeFormat();
    }
}

namespace Bumptech.Glide.Load.Engine
{
    public class GlideException : Java.Lang.Exception
    {
        public GlideException(string message) : base(message) { }
    }
}

namespace Bumptech.Glide.Request
{
    public interface IRequestListener : Android.Runtime.IJavaObject
    {
        bool OnLoadFailed(Bumptech.Glide.Load.Engine.GlideException e, Java.Lang.Object model, ITarget target, bool isFirstResource);
        bool OnResourceReady(Java.Lang.Object resource, Java.Lang.Object model, ITarget target, DataSource dataSource, bool isFirstResource);
    }

    public abstract class BaseRequestOptions : Java.Lang.Object
    {
    }

    public class RequestOptions : BaseRequestOptions
    {
        public static RequestOptions FormatOf(DecodeFormat format) => new RequestOptions();
        public static RequestOptions OverrideOf(int width, int height) => new RequestOptions();
    }
}

namespace Bumptech.Glide.Request.Target
{
    public interface ITarget : Android.Runtime.IJavaObject
    {
    }

    public class ViewTarget : Java.Lang.Object, ITarget
    {
        public ViewTarget(Android.Views.View view) { View = view; }
        public Android.Views.View View { get; }
    }
}
