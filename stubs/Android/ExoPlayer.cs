// Stands in for ExoPlayer (Com.Google.Android.Exoplayer2) as its Xamarin binding exposes it. The player is a device
// the stand-in does not have: preparing always succeeds, the first frame is reported at once and every media item
// reports a fixed length of 10 s; nothing plays.
using System;
using Android.Content;
using Android.Views;
using AndroidStandIn;
using Com.Google.Android.Exoplayer2.Source;

namespace Com.Google.Android.Exoplayer2
{
    public static class Player
    {
        public const int RepeatModeOff = 0;
        public const int RepeatModeOne = 1;
        public const int RepeatModeAll = 2;
    }

    public class Format : Java.Lang.Object
    {
        internal Format(int width, int height) { Width = width; Height = height; }
        public int Width { get; }
        public int Height { get; }
    }

    public class SimpleExoPlayer : Java.Lang.Object
    {
        bool prepared;
        long position;

        public bool PlayWhenReady { get; set; }
        public float Volume { get; set; } = 1f;
        public int RepeatMode { get; set; }
        public long Duration => prepared ? 10000 : -1;
        public long CurrentPosition => position;
        public long BufferedPosition => prepared ? Duration : 0;
        public bool IsPlaying => prepared && PlayWhenReady;
        public Format VideoFormat { get; private set; }
        public TextureView VideoTextureView { get; private set; }

        public event EventHandler RenderedFirstFrame;

        public void SetVideoTextureView(TextureView textureView) => VideoTextureView = textureView;

        public void Prepare(IMediaSource mediaSource)
        {
            prepared = true;
            // Fixed at 640 by 360 whatever the media source holds, unlike ExoPlayer, which reports
            // the decoded track's format.
            VideoFormat = new Format(640, 360);
            Device.Require().Post(() => RenderedFirstFrame?.Invoke(this, EventArgs.Empty));
        }

        /// <summary>
        /// Only clamps negative values to 0 and stores the result, and the position never advances
        /// on its own here.
        /// </summary>
        public void SeekTo(long positionMs) => position = Math.Max(0, positionMs);
        public void Stop() => PlayWhenReady = false;
        public void Release() { prepared = false; VideoTextureView = null; }

        public class Builder : Java.Lang.Object
        {
            public Builder(Context context) { }
            public SimpleExoPlayer Build() => new SimpleExoPlayer();
        }
    }
}

namespace Com.Google.Android.Exoplayer2.Source
{
    public interface IMediaSource : global::Android.Runtime.IJavaObject
    {
    }

    public class ProgressiveMediaSource : Java.Lang.Object, IMediaSource
    {
        internal ProgressiveMediaSource(global::Android.Net.Uri uri) { Uri = uri; }
        public global::Android.Net.Uri Uri { get; }

        public class Factory : Java.Lang.Object
        {
            public Factory(Upstream.IDataSourceFactory dataSourceFactory) { }
            public IMediaSource CreateMediaSource(global::Android.Net.Uri uri) => new ProgressiveMediaSource(uri);
        }
    }
}

namespace Com.Google.Android.Exoplayer2.Upstream
{
    public interface IDataSourceFactory : global::Android.Runtime.IJavaObject
    {
    }

    public interface ITransferListener : global::Android.Runtime.IJavaObject
    {
    }

    public class DefaultHttpDataSourceFactory : Java.Lang.Object, IDataSourceFactory
    {
        public DefaultHttpDataSourceFactory(string userAgent) { UserAgent = userAgent; }
        public string UserAgent { get; }
    }

    public class DefaultDataSourceFactory : Java.Lang.Object, IDataSourceFactory
    {
        public DefaultDataSourceFactory(Context context, ITransferListener listener, IDataSourceFactory baseDataSourceFactory) { }
    }
}
