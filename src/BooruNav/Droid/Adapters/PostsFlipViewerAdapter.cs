/*
 * Turns an observable list of post images into pages of an AndroidX ViewPager, each page shown by
 * a Binding object. A Binding holds a page's FrameLayout with thumbnail, loading overlay and full
 * image views, plus an ExoPlayer with a TextureView when the item is a video. Property changes on
 * an item, its thumbnail or its medium image go through static tables of actions keyed by property
 * name. These actions run on the UI thread against the item's Binding and load images with Glide
 * or set bitmaps directly. A shared generation counter on the adapter makes sure only the newest
 * video position loop keeps updating the binder's playback controls. Taps on a page toggle the
 * menu overlays, and double taps start a zoom.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using BooruNav.Droid.Binders;
using BooruNav.Droid.Views;
using BooruNav.Models.Settings;
using BooruNav.Services;
using BooruNav.ViewModels;
using Bumptech.Glide;
using Bumptech.Glide.Load;
using Bumptech.Glide.Load.Engine;
using Bumptech.Glide.Request;
using Com.Google.Android.Exoplayer2;
using Com.Google.Android.Exoplayer2.Source;
using Com.Google.Android.Exoplayer2.Upstream;
using DalbeNia.Booru.Models;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Binding;
using DalbeNia.Emvvm.Helpers;
using DalbeNia.Emvvm.Interfaces;
using DalbeNia.Helpers;
using DalbeNia.Services;
using Refractored.Fab;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BooruNav.Droid.Adapters
{
    /// <summary>
    /// The Register attribute gives the Java-side class name. Each page object returned to the
    /// ViewPager is the page's FrameLayout itself, so IsViewFromObject can compare by identity.
    /// </summary>
    [Android.Runtime.Register("boorunav.Droid.Adapters.PostsFlipViewerAdapter")]
    class PostsFlipViewerAdapter : AndroidX.ViewPager.Widget.PagerAdapter
    {
        /// <summary>
        /// Glide request listener shared through ElementCache and bound to an adapter. When a
        /// medium image is ready, it hides that page's thumbnail and loading overlay.
        /// </summary>
        [Android.Runtime.Register("boorunav.Droid.Adapters.PostsFlipViewerAdapter_GlideMediumImageLoadedListener")]
        public class GlideMediumImageLoadedListener : JavaSimpleBinder<PostsFlipViewerAdapter, GlideMediumImageLoadedListener>, IRequestListener
        {
            public GlideMediumImageLoadedListener() { }
            /// <summary>
            /// The IntPtr/JniHandleOwnership constructor lets the Xamarin runtime wrap an existing
            /// Java instance of this listener.
            /// </summary>
            public GlideMediumImageLoadedListener(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
            {
            }

            /// <summary>
            /// Returning false lets Glide go on with its normal failure handling on the target, so
            /// the thumbnail and overlay stay visible.
            /// </summary>
            public bool OnLoadFailed(GlideException p0, Java.Lang.Object p1, Bumptech.Glide.Request.Target.ITarget p2, bool p3)
            {
                return false;
            }

            /// <summary>
            /// In Glide, returning true means the listener has dealt with the resource and the
            /// target is not updated. Returning false lets the image be set into the ImageView.
            /// </summary>
            public bool OnResourceReady(Java.Lang.Object p0, Java.Lang.Object p1, Bumptech.Glide.Request.Target.ITarget p2, Bumptech.Glide.Load.DataSource p3, bool p4)
            {
                PostsFlipViewerAdapter adapter = BoundItem;
                // If the listener is not bound, or the adapter's bindings have been disposed to
                // null, the resource is reported as handled and nothing is drawn.
                List<PostsFlipViewerAdapter.Binding> bindings = adapter?.bindings;
                if (bindings == null)
                    return true;
                // The page is found by matching Glide's ViewTarget view against each binding's
                // ImageView. Any other kind of target never matches.
                Binding bind = bindings.Find(x => x?.ImageView != null && p2 is Bumptech.Glide.Request.Target.ViewTarget target && target.View == x.ImageView);
                if (bind?.Overlay == null)
                    return true;

                if (bind != null)
                {
                    // The medium image is drawn above the thumbnail, so the thumbnail and
                    // "Loading..." overlay are hidden for this page only.
                    bind.ThumbnailView.Visibility = ViewStates.Gone;
                    bind.Overlay.Visibility = ViewStates.Gone;
                }
                return false;
            }
        }
        /// <summary>
        /// MediaController that routes Back key presses to the bound activity's OnBackPressed
        /// instead of only closing the controller. It also stays visible while a video page is
        /// shown with menu overlays on.
        /// </summary>
        [Android.Runtime.Register("boorunav.Droid.Binders.PostsFlipViewerAdapter_BackFixedMediaController")]
        public class BackFixedMediaController : Android.Widget.MediaController, IBinder<PostViewModelBinder, BackFixedMediaController>
        {
            public BackFixedMediaController(Context context) : base(context)
            {
            }

            public BackFixedMediaController(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs)
            {
            }

            public BackFixedMediaController(Context context, bool useFastForward) : base(context, useFastForward)
            {
            }

            public BackFixedMediaController(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
            {
            }

            PostViewModelBinder boundItem;

            public bool IsBound => boundItem != null;

            /// <summary>
            /// On Android P and later, unhandled key events are also routed through
            /// DispatchKeyEvent. Unbind removes the same handler, so BindTo and Unbind should be
            /// called in pairs.
            /// </summary>
            public BackFixedMediaController BindTo(PostViewModelBinder bindTo)
            {
                boundItem = bindTo;
                if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.P)
                    UnhandledKeyEvent += UnhandledKeyEventHandler;
                return this;
            }
            public void Unbind()
            {
                if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.P)
                    UnhandledKeyEvent -= UnhandledKeyEventHandler;
                boundItem = null;
            }

            /// <summary>
            /// Unbind runs before base disposal so the UnhandledKeyEvent subscription is dropped
            /// while the Java object is still valid.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                Unbind();
                base.Dispose(disposing);
            }

            /// <summary>
            /// Marks the event handled only when DispatchKeyEvent consumed it, for example a Back
            /// press while bound.
            /// </summary>
            private void UnhandledKeyEventHandler(object e, UnhandledKeyEventEventArgs v)
            {
                v.Handled = DispatchKeyEvent(v.Event);
            }

            /// <summary>
            /// The same Back check is repeated in all three dispatch overrides, so Back reaches the
            /// activity whichever dispatch path delivers it.
            /// </summary>
            public override bool DispatchKeyEventPreIme(KeyEvent e)
            {
                if (e.KeyCode == Keycode.Back && boundItem != null)
                {
                    boundItem.activity?.OnBackPressed();
                    return true;
                }
                return base.DispatchKeyEvent(e);
            }

            public override bool DispatchKeyShortcutEvent(KeyEvent e)
            {
                if (e.KeyCode == Keycode.Back && boundItem != null)
                {
                    boundItem.activity?.OnBackPressed();
                    return true;
                }
                return base.DispatchKeyEvent(e);
            }

            public override bool DispatchKeyEvent(KeyEvent e)
            {
                if (e.KeyCode == Keycode.Back && boundItem != null)
                {
                    boundItem.activity?.OnBackPressed();
                    return true;
                }
                return base.DispatchKeyEvent(e);
            }

            /// <summary>
            /// True while the controller was last shown with an auto-hide timeout. Show() sets it,
            /// Show(0) clears it, and Hide clears it.
            /// </summary>
            public bool HasTimeout { get; set; }

            /// <summary>
            /// Exceptions from the platform Show are swallowed, so a show attempt never throws to
            /// callers.
            /// </summary>
            public override void Show()
            {
                try
                {
                    HasTimeout = true;
                    base.Show();
                }
                catch (Exception) { }
            }
            public override void Show(int timeout)
            {
                try
                {
                    // A timeout of 0 means the controller stays shown until hidden, so HasTimeout
                    // becomes false. For example, Show(3000) sets it true.
                    HasTimeout = timeout > 0;
                    base.Show(timeout);
                }
                catch (Exception) { }
            }
            public override void Hide()
            {
                try
                {
                    HasTimeout = false;
                    // While the action bar is visible, menu overlays are on and the current item
                    // is a video, a hide request becomes Show(0), pinning the controls. Because
                    // boundItem is dereferenced here, an unbound controller throws, and the catch
                    // turns that into no action.
                    if (boundItem.postViewModel.ActionBarIsVisible && boundItem.postViewModel.DisplayMenuOverlays && boundItem.CurrentIsVideoItem)
                        base.Show(0);
                    else
                        base.Hide();
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Static tables mapping a property name to the UI action for a Binding. They are shared by
        /// every adapter instance and filled once by the Register methods, each guarded by Any().
        /// </summary>
        private static Dictionary<string, Action<Binding>> listeningImageDataItemProperties = new Dictionary<string, Action<Binding>>();
        private static Dictionary<string, Action<Binding>> listeningThumbnailProperties = new Dictionary<string, Action<Binding>>();
        private static Dictionary<string, Action<Binding>> listeningMediumImageProperties = new Dictionary<string, Action<Binding>>();

        /// <summary>
        /// Uri of the last local video file that the LocalUri action switched to. It is shared
        /// across adapters, so the same file is not restarted twice.
        /// </summary>
        private static Android.Net.Uri PlayingLocalVideo = null;

        /// <summary>
        /// State for one page. Its ImageDataItem is always set by BindingHelper, while the views
        /// are created lazily in InstantiateItem. The video view and player are created only when
        /// playback is prepared.
        /// </summary>
        public class Binding : IUIBinding
        {
            public FrameLayout Layout;
            public ThreadSafeImageView ThumbnailView;
            public View Overlay;
            public ThreadSafeImageView ImageView;
            public TextureView VideoView;
            public SimpleExoPlayer MediaPlayer;

            public ImageDataItem ImageDataItem { get; set; }
            public BasicImageData Thumbnail => ImageDataItem.Thumbnail;
            public BasicImageData MediumImage => ImageDataItem.MediumImage;
            /// <summary>
            /// These two resolve through the adapter's binder each time, so they are null once the
            /// binding is detached from its adapter.
            /// </summary>
            public LinearLayout llMediaPlayer => PostsFlipViewerAdapter?.binder?.llMediaPlayer;
            public LinearLayout llFiller => PostsFlipViewerAdapter?.binder?.llFiller;

            private VideoPlaybackState videoPlaybackState;
            public VideoPlaybackState VideoPlaybackState { get => videoPlaybackState; set => videoPlaybackState = value; }
            public PostsFlipViewerAdapter PostsFlipViewerAdapter;

            public ObservableObject BoundItem { get => ImageDataItem; set => ImageDataItem = (ImageDataItem)value; }
            public bool IsBound => BoundItem != null;
            /// <summary>
            /// True only after InstantiateItem has built the views. Every playback method and every
            /// marshalled action checks this before touching the views.
            /// </summary>
            public bool CanBeUsed()
            {
                return ImageDataItem != null && Layout != null && Overlay != null && ThumbnailView != null && ImageView != null;
            }
            /// <summary>
            /// True when a binding has an item but none of its views exist yet. InstantiateItem
            /// uses this to decide between building a new page and reusing an existing one.
            /// </summary>
            public bool NeedsView()
            {
                return ImageDataItem != null && (Layout == null && Overlay == null && ThumbnailView == null && ImageView == null);
            }
            public bool OwnsObject(object obj)
            {
                return ImageDataItem == obj || Layout == obj || Overlay == obj || ThumbnailView == obj || ImageView == obj || VideoView == obj || MediaPlayer == obj;
            }

            /// <summary>
            /// The player is released first, through DisposeVideoView, because it renders into a
            /// TextureView that is disposed with the layout. VideoPlaybackState is not reset here.
            /// </summary>
            public void Dispose()
            {
                DisposeVideoView();
                Layout?.Dispose();
                ThumbnailView?.Dispose();
                Overlay?.Dispose();
                ImageView?.Dispose();

                ImageDataItem = null;
                Layout = null;
                ThumbnailView = null;
                Overlay = null;
                ImageView = null;
                PostsFlipViewerAdapter = null;
            }

            public void AddVideoView()
            {
                if (VideoView == null)
                {
                    // The TextureView is sized by fitting FullImage's dimensions into the flip
                    // viewer's current size. Index 0 puts it behind the thumbnail, overlay and
                    // image views until the first frame brings it to the front.
                    TextureView textureView = new TextureView(PostsFlipViewerAdapter.activity);
                    (double Width, double Height) newDim = ScaleHelper.ScaleToFitDimensions((ImageDataItem.FullImage.Width, ImageDataItem.FullImage.Height), (PostsFlipViewerAdapter.binder.flipViewer.Width, PostsFlipViewerAdapter.binder.flipViewer.Height));
                    textureView.LayoutParameters = new FrameLayout.LayoutParams((int)newDim.Width, (int)newDim.Height, GravityFlags.Center);
                    textureView.SetPadding(0, 0, 0, 0);
                    textureView.Visibility = ViewStates.Gone;
                    Layout.AddView(textureView, 0);
                    VideoView = textureView;

                    MediaPlayer = new SimpleExoPlayer.Builder(PostsFlipViewerAdapter.context).Build();
                    var httpDataSourceFactory = new DefaultHttpDataSourceFactory(State.AppInfo.UserAgent);

                    // Autoplay and mute come from the device settings. A missing settings object
                    // counts as "off", so the player is unmuted at volume 1 and does not autoplay.
                    MediaPlayer.PlayWhenReady = State.SettingsSet?.DeviceSettings?.AutoPlayVideos == true;
                    MediaPlayer.Volume = State.SettingsSet?.DeviceSettings?.IsMuted == true ? 0 : 1;
                    MediaPlayer.RenderedFirstFrame += MediaPlayer_RenderedFirstFrame;
                    MediaPlayer.SetVideoTextureView(textureView);
                }
            }

            /// <summary>
            /// Runs on the first rendered frame. The video is brought above the image views, and
            /// the item is resized if the stream's real size differs from the stored FullImage
            /// size. It also shows or hides the media control rows and starts the position loop
            /// once per preparation.
            /// </summary>
            private void MediaPlayer_RenderedFirstFrame(object sender, EventArgs e)
            {
                var captured = this;
                captured.VideoView?.BringToFront();
                // The stored dimensions are overwritten with the decoder's, then the view is
                // refit. If a zoom is active, its factors are recomputed so the zoomed view
                // matches the new aspect.
                if (captured.ImageDataItem.FullImage.Height != captured.MediaPlayer.VideoFormat.Height || captured.ImageDataItem.FullImage.Width != captured.MediaPlayer.VideoFormat.Width)
                {
                    double oldHeight = captured.ImageDataItem.FullImage.Height;
                    double oldWidth = captured.ImageDataItem.FullImage.Width;
                    captured.ImageDataItem.FullImage.Height = captured.MediaPlayer.VideoFormat.Height;
                    captured.ImageDataItem.FullImage.Width = captured.MediaPlayer.VideoFormat.Width;
                    captured.UpdateSizes((int)captured.PostsFlipViewerAdapter.postViewModel.FlipViewerLayoutWidth, (int)captured.PostsFlipViewerAdapter.postViewModel.FlipViewerLayoutHeight, (int)oldWidth, (int)oldHeight);

                    if (captured.PostsFlipViewerAdapter.postViewModel.ZoomImageDataItem != null)
                        captured.PostsFlipViewerAdapter.postViewModel.UpdateZoomFactors(captured.PostsFlipViewerAdapter.postViewModel.ZoomImageDataItem, true, true);
                }

                if (captured.PostsFlipViewerAdapter.postViewModel.DisplayMenuOverlays)
                {
                    captured.llMediaPlayer.Visibility = ViewStates.Visible;
                    captured.llFiller.Visibility = ViewStates.Visible;
                }
                else
                {
                    captured.llMediaPlayer.Visibility = ViewStates.Gone;
                    captured.llFiller.Visibility = ViewStates.Gone;
                }

                // Below Rendering means this is the first frame since preparation. For example, a
                // Duration of 12500 ms sends 0 and 12 seconds to the binder. The loop starts only
                // when the duration is over 1000 ms and gets a fresh generation number, so any
                // older loop ends.
                if (videoPlaybackState < VideoPlaybackState.Rendering)
                {
                    captured.PostsFlipViewerAdapter.binder.SetPlaybackData(0, (int)(captured.MediaPlayer.Duration / 1000));
                    if (captured.MediaPlayer.Duration > 1000)
                        UpdateSecondCounter(captured.MediaPlayer, Interlocked.Increment(ref captured.PostsFlipViewerAdapter._videoGeneration));
                    videoPlaybackState = VideoPlaybackState.Rendering;
                }
            }

            /// <summary>
            /// Polls the player and mirrors its state into the binder's playback controls. It keeps
            /// going while this binding is bound and currentGeneration still equals the adapter's
            /// _videoGeneration, so any increment elsewhere ends it on its next pass.
            /// </summary>
            private async Task UpdateSecondCounter(SimpleExoPlayer mp, int currentGeneration)
            {
                bool HandledGeneration(Binding boundItem) =>
                    IsBound
                    && currentGeneration == boundItem?.PostsFlipViewerAdapter?._videoGeneration;

                try
                {
                    Binding boundItem = this;
                    int nextSecond = (int)(mp.CurrentPosition / 1000);
                    while (HandledGeneration(boundItem))
                    {
                        // With looping off, the video counts as ended once it is within 35 ms of
                        // Duration. The binder's play/pause state is changed only when it
                        // disagrees with the player, and it keeps the mute flag.
                        bool hasEnded = mp.RepeatMode == Player.RepeatModeOff && mp.CurrentPosition + 35 > mp.Duration;
                        if ((!mp.PlayWhenReady || hasEnded) && boundItem.PostsFlipViewerAdapter.binder.IsPlaying)
                        {
                            boundItem.PostsFlipViewerAdapter.binder.SetPlaybackState(State.SettingsSet?.DeviceSettings?.IsMuted == true ? Enums.PlaybackState.Muted : 0);
                        }
                        else if (mp.PlayWhenReady && !hasEnded && !boundItem.PostsFlipViewerAdapter.binder.IsPlaying)
                        {
                            boundItem.PostsFlipViewerAdapter.binder.SetPlaybackState(Enums.PlaybackState.Playing | (State.SettingsSet?.DeviceSettings?.IsMuted == true ? Enums.PlaybackState.Muted : 0));
                        }
                        int newNextSecond = (int)(mp.CurrentPosition / 1000);
                        int buffered = (int)(mp.BufferedPosition / 1000);
                        // The position and buffered values are sent only when the whole second
                        // changes. The UI-thread callback checks the generation again, because the
                        // loop may have been superseded before the marshalled task runs.
                        if (nextSecond != newNextSecond)
                        {
                            nextSecond = newNextSecond;
                            Marshaller.MarshalTask(() =>
                            {
                                try
                                {
                                    if (IsBound && currentGeneration == boundItem?.PostsFlipViewerAdapter?._videoGeneration)
                                        boundItem.PostsFlipViewerAdapter.binder.SetPlaybackSecond(newNextSecond, buffered);
                                }
                                catch (ObjectDisposedException) { }
                            });
                        }
                        if (mp.IsPlaying)
                        {
                            // While playing, the loop sleeps until the next whole second. For
                            // example, at position 4300 ms it waits 700 ms. In the final second it
                            // waits no longer than the time left: duration 9800 and position 9300
                            // give min(500, 700) = 500. The wait is never below 15 ms.
                            int milliseconds = 1000 - (int)(mp.CurrentPosition % 1000);
                            bool hasFinishedDuration = mp.Duration / 1000 == mp.CurrentPosition / 1000;
                            if (hasFinishedDuration)
                                milliseconds = Math.Min((int)(mp.Duration - mp.CurrentPosition), milliseconds);
                            milliseconds = Math.Max(15, milliseconds);
                            if (milliseconds > 0)
                                await Task.Delay(milliseconds);
                        }
                        else
                            await Task.Delay(30);
                    }
                }
                catch (ObjectDisposedException) { }
                catch (Exception) { }
            }

            /// <summary>
            /// Detaches the TextureView from the layout, unsubscribes the first-frame handler and
            /// releases the player before nulling both fields. Any exception during teardown is
            /// swallowed.
            /// </summary>
            public void DisposeVideoView()
            {
                if (VideoView != null)
                {
                    try
                    {
                        if (VideoView.Parent != null)
                            Layout.RemoveView(VideoView);
                        VideoView?.Dispose();
                        if (MediaPlayer != null)
                            MediaPlayer.RenderedFirstFrame -= MediaPlayer_RenderedFirstFrame;
                        MediaPlayer?.Release();
                        MediaPlayer?.Dispose();
                        VideoView = null;
                        MediaPlayer = null;
                    }
                    catch (Exception) { }
                }
            }

            /// <summary>
            /// Does nothing once the item is prepared or further, or before the views exist. The
            /// view and player are created on demand.
            /// </summary>
            public void PrepareForVideoPlayback()
            {
                if (VideoPlaybackState >= VideoPlaybackState.Prepared || !CanBeUsed())
                    return;
                if (VideoView == null)
                    AddVideoView();
                try
                {
                    // DefaultDataSourceFactory wraps the HTTP factory, which uses the app's user
                    // agent, so the same chain can play a local file or content URI as well as a
                    // remote URL. The downloaded LocalUri is used in preference to the remote
                    // FullImage URI.
                    DefaultHttpDataSourceFactory httpDataSourceFactory = new DefaultHttpDataSourceFactory(State.AppInfo.UserAgent);
                    DefaultDataSourceFactory defaultDataSourceFactory = new DefaultDataSourceFactory(PostsFlipViewerAdapter.context, null, httpDataSourceFactory);
                    ProgressiveMediaSource.Factory mediaSourceFactory = new ProgressiveMediaSource.Factory(defaultDataSourceFactory);
                    IMediaSource mediaSource = mediaSourceFactory.CreateMediaSource(ImageDataItem.FullImage.LocalUri ?? Android.Net.Uri.Parse(ImageDataItem.FullImage.Uri.AbsoluteUri));
                    MediaPlayer.RepeatMode = State.SettingsSet?.CloudSettings?.AutoLoopVideos == true
                        ? Player.RepeatModeOne
                        : Player.RepeatModeOff;

                    MediaPlayer.Prepare(mediaSource);
                    VideoPlaybackState = VideoPlaybackState.Prepared;
                    VideoView.Visibility = ViewStates.Visible;
                    // The binder gets -1, -1 here. MediaPlayer_RenderedFirstFrame replaces these
                    // with 0 and the real duration.
                    PostsFlipViewerAdapter.binder.SetPlaybackData(-1, -1);
                }
                catch (Exception) { UnprepareForVideoPlayback(); }
            }
            /// <summary>
            /// Reverses PrepareForVideoPlayback. The generation bump makes any running position
            /// loop exit, and the image views are made visible again because the video view is
            /// removed.
            /// </summary>
            public void UnprepareForVideoPlayback()
            {
                if (!CanBeUsed())
                    return;
                if (VideoView == null)
                    return;
                StopVideoPlayback();
                if (PostsFlipViewerAdapter != null)
                    Interlocked.Increment(ref PostsFlipViewerAdapter._videoGeneration);
                DisposeVideoView();
                VideoPlaybackState = VideoPlaybackState.Unprepared;
                Overlay.Visibility = ViewStates.Visible;
                ThumbnailView.Visibility = ViewStates.Visible;
                ImageView.Visibility = ViewStates.Visible;
            }
            /// <summary>
            /// Prepares first when needed, then applies the autoplay setting to PlayWhenReady. The
            /// state is set to Active at the end whatever the prepare outcome was.
            /// </summary>
            public void StartVideoPlayback()
            {
                if (VideoPlaybackState >= VideoPlaybackState.Active || !CanBeUsed())
                    return;
                if (VideoPlaybackState == VideoPlaybackState.Unprepared)
                    PrepareForVideoPlayback();
                if (VideoPlaybackState == VideoPlaybackState.Prepared)
                {
                    try
                    {
                        MediaPlayer.PlayWhenReady = State.SettingsSet?.DeviceSettings?.AutoPlayVideos == true;
                    }
                    catch (Exception) { }
                }
                VideoPlaybackState = VideoPlaybackState.Active;
            }
            /// <summary>
            /// A video that has already rendered stays at Rendering, so the next first frame does
            /// not set the playback data or start a loop again. Otherwise it falls back to
            /// Prepared.
            /// </summary>
            public void StopVideoPlayback()
            {
                if (VideoPlaybackState < VideoPlaybackState.Active || !CanBeUsed())
                    return;
                if (VideoPlaybackState >= VideoPlaybackState.Rendering)
                    VideoPlaybackState = VideoPlaybackState.Rendering;
                else
                    VideoPlaybackState = VideoPlaybackState.Prepared;
                try { MediaPlayer.Stop(); } catch (Exception) { }
            }
            /// <summary>
            /// Pause and resume only toggle PlayWhenReady. The player keeps its media source and
            /// position.
            /// </summary>
            public void PauseVideoPlayback()
            {
                if (VideoPlaybackState < VideoPlaybackState.Active || !CanBeUsed())
                    return;
                try { MediaPlayer.PlayWhenReady = false; } catch (Exception) { }
            }
            public void ResumeVideoPlayback()
            {
                if (VideoPlaybackState < VideoPlaybackState.Active || !CanBeUsed())
                    return;
                try { MediaPlayer.PlayWhenReady = true; } catch (Exception) { }
            }

            /// <summary>
            /// Reattaches the player to this page's TextureView and moves ImageView back into
            /// Layout if another view group has taken it, for example for zooming. Inserting it
            /// right after Overlay restores its place above the thumbnail and overlay.
            /// </summary>
            public void RecoverViews()
            {
                if (VideoView != null)
                {
                    MediaPlayer.SetVideoTextureView(VideoView);
                }
                if (ImageView != null && ImageView.Parent != Layout)
                {
                    ((ViewGroup)ImageView.Parent).RemoveView(ImageView);
                    Layout.AddView(ImageView, Layout.IndexOfChild(Overlay) + 1);
                }
            }

            /// <summary>
            /// The resize is posted to the TextureView's own thread queue. It is recomputed from
            /// FullImage's current size fitted into width × height. Failures while posting or
            /// resizing are ignored.
            /// </summary>
            public void UpdateSizes(int width, int height, int oldWidth, int oldHeight)
            {
                try
                {
                    if (VideoView != null)
                        VideoView.Post(() =>
                        {
                            try
                            {
                                if (VideoView != null)
                                {
                                    (double Width, double Height) newDim = ScaleHelper.ScaleToFitDimensions((ImageDataItem.FullImage.Width, ImageDataItem.FullImage.Height), (width, height));
                                    var param = VideoView.LayoutParameters;
                                    param.Width = (int)newDim.Width;
                                    param.Height = (int)newDim.Height;
                                    VideoView.LayoutParameters = param;
                                }
                            }
                            catch (Exception) { }
                        });
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Per-adapter state. bindings follow items through BindingHelper, and activity is used to
        /// marshal property-change actions onto the UI thread.
        /// </summary>
        PostViewModelBinder binder;
        GestureDetector gestureDetector;
        ObservableCollection<ImageDataItem> items;
        List<Binding> bindings = new List<Binding>();
        PostViewModel postViewModel;
        AndroidX.AppCompat.Widget.Toolbar toolbar;
        Context context;
        Activity activity;
        Android.Views.ViewGroup boundViewGroup;

        /// <summary>
        /// Incremented whenever a video position loop starts or a video is unprepared. Only the
        /// loop holding the current value keeps running, across all of this adapter's bindings.
        /// </summary>
        private int _videoGeneration = 0;
        
        public PostsFlipViewerAdapter(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }
        /// <summary>
        /// Bindings for items already in the collection are created by replaying an Add of the
        /// whole list through the same handler used for later changes. The static action tables are
        /// filled only by the first adapter created.
        /// </summary>
        public PostsFlipViewerAdapter(Activity activity, Context context, AndroidX.AppCompat.Widget.Toolbar toolbar, ViewGroup boundViewGroup, PostViewModel postViewModel, ObservableCollection<ImageDataItem> items, PostViewModelBinder binder)
        {
            this.binder = binder;
            gestureDetector = new GestureDetector(context, new GestureDetector.SimpleOnGestureListener());
            gestureDetector.SingleTapConfirmed += GestureDetector_SingleTapConfirmed;
            gestureDetector.DoubleTap += GestureDetector_DoubleTap;
            this.activity = activity;
            this.context = context;
            this.toolbar = toolbar;
            this.boundViewGroup = boundViewGroup;
            this.postViewModel = postViewModel;
            this.items = items;
            this.items.CollectionChanged += Items_CollectionChanged;
            Items_CollectionChanged(null, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, items));

            RegisterThumbnailBindingsActions();
            RegisterMediumImageBindingsActions();
            RegisterImageDataItemBindingsActions();
        }

        /// <summary>
        /// Returns null for an index outside the bindings list instead of throwing.
        /// </summary>
        public Binding GetBinding(int position)
        {
            if (position < 0 || position >= bindings.Count)
                return null;
            return bindings[position];
        }

        /// <summary>
        /// The finalizer tears down pages only if DestroyAll has not already run. It uses the view
        /// group passed at construction.
        /// </summary>
        ~PostsFlipViewerAdapter()
        {
            if (!destroyed)
                DestroyAll(boundViewGroup);
        }

        bool destroyed = false;
        /// <summary>
        /// Removes every page layout from the container and replays a Remove of all items so
        /// BindingHelper drops the bindings. It then stops listening to the collection. The
        /// destroyed flag makes repeat calls do nothing.
        /// </summary>
        public void DestroyAll(ViewGroup container)
        {
            if (!destroyed)
            {
                foreach (var bnd in bindings)
                    container.RemoveView(bnd.Layout);
                if (items != null)
                {
                    Items_CollectionChanged(null, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, items));
                    items.CollectionChanged -= Items_CollectionChanged;
                }
                destroyed = true;
            }
        }

        /// <summary>
        /// After base disposal, the bindings list and gesture detector go to GCHelper, and every
        /// other reference is nulled. After that, Count reports 0.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            GCHelper.DisposeAndSetNull(ref bindings, true);
            GCHelper.DisposeAndSetNull(ref gestureDetector);
            toolbar = null;
            activity = null;
            binder = null;
            boundViewGroup = null;
            context = null;
            items = null;
            postViewModel = null;
        }

        /// <summary>
        /// Passed to BindingHelper so each new binding gets its back-reference to this adapter.
        /// </summary>
        private Binding BindToAdapter(Binding binding)
        {
            binding.PostsFlipViewerAdapter = this;
            return binding;
        }

        private void Items_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Each item is observed through three objects: the item, its Thumbnail and its
            // MediumImage, each with its own change handler.
            BindingHelper.UpdateBindingsFor(
                items,
                e,
                bindings,
                (idi) => new (ObservableObject, PropertyChangedEventHandler)[]
                        {
                            (idi, Idi_PropertyChanged),
                            (idi.Thumbnail, Thumbnail_PropertyChanged),
                            (idi.MediumImage, MediumImage_PropertyChanged),
                        },
                null,
                BindToAdapter);
            // Any exception from NotifyDataSetChanged is swallowed, so the binding updates above
            // still stand.
            try
            {
                NotifyDataSetChanged();
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Fills the medium-image action table once. Each action assumes it runs on the UI thread
        /// against a binding whose views exist.
        /// </summary>
        private static void RegisterMediumImageBindingsActions()
        {
            if (!listeningMediumImageProperties.Any())
            {
                listeningMediumImageProperties.Add(nameof(BasicImageData.LocalUri), (binding) =>
                {
                    if (binding.MediumImage?.BitmapEnabled == true)
                    {
                        // This applies only when a displayable video's local file has arrived
                        // after playback was already set up. A Uri already recorded in
                        // PlayingLocalVideo is skipped. The recorded Uri is updated even when the
                        // player is currently playing, in which case no restart happens.
                        if (binding.MediumImage?.IsOSCompatibleVideo == true && binding.MediumImage.LocalUri != null && binding.VideoPlaybackState > VideoPlaybackState.Unprepared)
                        {
                            if (PlayingLocalVideo == null || !binding.MediumImage.LocalUri.Equals(PlayingLocalVideo))
                            {
                                PlayingLocalVideo = binding.MediumImage.LocalUri;
                                if (binding.MediaPlayer?.IsPlaying == false)
                                {
                                    // The restart order matters. Unprepare disposes the streaming
                                    // player, Prepare builds a new one that now prefers LocalUri,
                                    // and Start applies autoplay.
                                    binding.UnprepareForVideoPlayback();
                                    binding.PrepareForVideoPlayback();
                                    binding.StartVideoPlayback();
                                }
                            }
                        }
                    }
                });
                listeningMediumImageProperties.Add(nameof(BasicImageData.BitmapEnabled), (binding) =>
                {
                    // Glide-handled images load with a decode size override of DecodeWidth ×
                    // DecodeHeight. The shared listener hides the thumbnail and overlay when the
                    // image is ready. Disabling the bitmap shows them again and clears the Glide
                    // request.
                    if (binding.MediumImage?.DisplayHandler == Enums.DisplayHandler.Glide && binding.MediumImage.DisplayHandler != Enums.DisplayHandler.BooruNav)
                    {
                        if (binding.MediumImage.BitmapEnabled)
                            State.BooruAPIHandler?.GetGlideImageRequestTo(binding.MediumImage, Glide.With(binding.ImageView))
                                .Apply(RequestOptions.OverrideOf((int)binding.MediumImage.DecodeWidth, (int)binding.MediumImage.DecodeHeight))
                                .Listener(ElementCache.GetSharedOrStoreNewElement<GlideMediumImageLoadedListener>().BindTo(binding.PostsFlipViewerAdapter))
                                .Into(binding.ImageView);
                        else
                        {
                            binding.ThumbnailView.Visibility = ViewStates.Visible;
                            binding.Overlay.Visibility = ViewStates.Visible;
                            Glide.With(binding.ImageView).Clear(binding.ImageView);
                        }
                    }
                });
                listeningMediumImageProperties.Add(nameof(BasicImageData.Bitmap), (binding) =>
                {
                    // For images decoded by the app itself, the overlay stays visible while the
                    // bitmap is null and is hidden once a bitmap is set.
                    if (binding.MediumImage?.DisplayHandler == Enums.DisplayHandler.BooruNav)
                    {
                        binding.Overlay.Visibility = binding.MediumImage.Bitmap == null ? ViewStates.Visible : ViewStates.Gone;
                        binding.ImageView.SetImageBitmap(binding.MediumImage.Bitmap);
                    }
                });
            }
        }
        /// <summary>
        /// Unknown property names are ignored. The binding is found by reference to the changed
        /// image, and the check is repeated on the UI thread because the binding may have been
        /// unbound or disposed in between.
        /// </summary>
        private void MediumImage_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (listeningMediumImageProperties.TryGetValue(e.PropertyName, out var action))
            {
                var bind = bindings.Find(x => x.MediumImage == (BasicImageData)sender);
                if (bind != null && bind.CanBeUsed())
                    Marshaller.MarshalTask(() =>
                    {
                        if (bind != null && bind.CanBeUsed() && bind.IsBound)
                            action.Invoke(bind);
                    }, activity);
            }
        }
        /// <summary>
        /// Fills the thumbnail action table once, with the same Glide-or-bitmap split as the medium
        /// image, but with no size override or listener.
        /// </summary>
        private static void RegisterThumbnailBindingsActions()
        {
            if (!listeningThumbnailProperties.Any())
            {
                listeningThumbnailProperties.Add(nameof(BasicImageData.BitmapEnabled), (binding) =>
                {
                    if (binding.Thumbnail?.DisplayHandler == Enums.DisplayHandler.Glide && binding.Thumbnail.DisplayHandler != Enums.DisplayHandler.BooruNav )
                    {
                        if (binding.Thumbnail.BitmapEnabled)
                            State.BooruAPIHandler?.GetGlideImageRequestTo(binding.Thumbnail, Glide.With(binding.ThumbnailView))
                                .Into(binding.ThumbnailView);
                        else
                            Glide.With(binding.ImageView).Clear(binding.ThumbnailView);
                    }
                });
                listeningThumbnailProperties.Add(nameof(BasicImageData.Bitmap), (binding) =>
                {
                    if (binding.Thumbnail?.DisplayHandler == Enums.DisplayHandler.BooruNav)
                        binding.ThumbnailView.SetImageBitmap(binding.Thumbnail.Bitmap);
                });
            }
        }
        /// <summary>
        /// Same dispatch as MediumImage_PropertyChanged, keyed on the item's Thumbnail instead.
        /// </summary>
        private void Thumbnail_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (listeningThumbnailProperties.TryGetValue(e.PropertyName, out var action))
            {
                var bind = bindings.Find(x => x.Thumbnail == (BasicImageData)sender);
                if (bind != null && bind.CanBeUsed())
                    Marshaller.MarshalTask(() =>
                    {
                        if (bind != null && bind.CanBeUsed() && bind.IsBound)
                            action.Invoke(bind);
                    }, activity);
            }
        }
        private static void RegisterImageDataItemBindingsActions()
        {
            if (!listeningImageDataItemProperties.Any())
            { }
        }
        /// <summary>
        /// Dispatches item-level property changes through listeningImageDataItemProperties.
        /// Properties with no entry in that table are ignored.
        /// </summary>
        private void Idi_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (listeningImageDataItemProperties.TryGetValue(e.PropertyName, out var action))
            {
                var bind = bindings.Find(x => x.ImageDataItem == (ImageDataItem)sender);
                if (bind != null && bind.CanBeUsed())
                    Marshaller.MarshalTask(() => action.Invoke(bind), activity);
            }
        }

        /// <summary>
        /// A binding with an item but no views gets its page built here. A binding with views is
        /// reattached to the pager if DestroyItem detached it. An item without a binding gets a
        /// blank view.
        /// </summary>
        public override Java.Lang.Object InstantiateItem(ViewGroup container, int position)
        {
            ImageDataItem idi = items[position];
            var binding = bindings.Find(x => x.ImageDataItem == idi);
            if (binding != null && binding.NeedsView())
            {
                var layout = new FrameLayout(context);
                // The page starts at the thumbnail's display size. The children are added in this
                // order: thumbnail, overlay, full image. This keeps the full image drawn on top
                // and the "Loading..." overlay above the thumbnail.
                layout.LayoutParameters = new Android.Widget.AbsListView.LayoutParams((int)binding.Thumbnail.DisplayWidth, (int)binding.Thumbnail.DisplayHeight);
                layout.SetPadding(0, 0, 0, 0);

                var thumbnailView = new ThreadSafeImageView(context);
                thumbnailView.LayoutParameters = new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent, GravityFlags.NoGravity);
                thumbnailView.SetPadding(0, 0, 0, 0);
                layout.AddView(thumbnailView);

                var overlay = new TextView(context);
                // The overlay is a fifth of the longer and shorter screen sides. For example, a
                // 1920×1080 screen gives 384×216.
                overlay.LayoutParameters = new FrameLayout.LayoutParams((int)Math.Max(State.Screen.Width, State.Screen.Height) / 5, (int)Math.Min(State.Screen.Width, State.Screen.Height) / 5, GravityFlags.Center);
                overlay.TextAlignment = TextAlignment.Gravity;
                overlay.Gravity = GravityFlags.Center;
                if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.M)
                    overlay.SetForegroundGravity(GravityFlags.Center);
                overlay.SetPadding(0, 0, 0, 0);
                overlay.SetBackgroundColor(ThemeManager.CurrentTheme.LoadingBackgroundColor);
                overlay.Text = "Loading...";
                overlay.SetTextColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.LoadingBackgroundColor, Color.White, 0.65));
                layout.AddView(overlay);

                var imageView = new ThreadSafeImageView(context);
                imageView.LayoutParameters = new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent, GravityFlags.NoGravity);
                imageView.SetPadding(0, 0, 0, 0);
                layout.AddView(imageView);
                layout.Touch += Layout_Touch;

                binding.Layout = layout;
                binding.ThumbnailView = thumbnailView;
                binding.ImageView = imageView;
                binding.Overlay = overlay;
                binding.PostsFlipViewerAdapter = this;

                // Every registered action is run once. Images that finished loading before the
                // views existed, when the marshalled actions were skipped, are then applied to the
                // new views.
                foreach (var action in listeningImageDataItemProperties)
                    action.Value.Invoke(binding);
                foreach (var action in listeningThumbnailProperties)
                    action.Value.Invoke(binding);
                foreach (var action in listeningMediumImageProperties)
                    action.Value.Invoke(binding);

                var pager = container.JavaCast<AndroidX.ViewPager.Widget.ViewPager>();
                pager.AddView(layout);

                // The binder decides whether this new page should begin video playback.
                binder.StartOrStopVideoPlayback(binding, true);
                return layout;
            }
            else if (binding != null)
            {
                // DestroyItem only detaches layouts, so a returning page is re-added with its
                // views and player intact.
                if (binding.Layout.Parent == null)
                {
                    var pager = container.JavaCast<AndroidX.ViewPager.Widget.ViewPager>();
                    pager.AddView(binding.Layout);
                }
                return binding.Layout;
            }
            else
                return UIHelper.GetBlankView(context);
        }

        /// <summary>
        /// The tap point is turned into a position relative to the image as fitted in the layout.
        /// For example, a 2000×1000 image in a 1000×800 layout has factor min(0.5, 0.8) = 0.5 and
        /// is shown at 1000×500 with a 150 px top offset. A tap at (500, 400) gives 0.5, 0.5.
        /// </summary>
        private void GestureDetector_DoubleTap(object sender, GestureDetector.DoubleTapEventArgs e)
        {
            if (postViewModel.Items.Count > 0)
            {
                double width = postViewModel.Items[postViewModel.SelectedIndex].FullImage.Width;
                double height = postViewModel.Items[postViewModel.SelectedIndex].FullImage.Height;
                // A zero dimension is replaced by 1, so the division below cannot divide by zero.
                if (width == 0)
                    width = 1;
                if (height == 0)
                    height = 1;
                double factorWidth = postViewModel.FlipViewerLayoutWidth / width;
                double factorHeight = postViewModel.FlipViewerLayoutHeight / height;
                double factor = Math.Min(factorWidth, factorHeight);
                width *= factor;
                height *= factor;
                double horizontalPosition = e.Event.GetX() - (postViewModel.FlipViewerLayoutWidth - width) / 2;
                double verticalPosition = e.Event.GetY() - (postViewModel.FlipViewerLayoutHeight - height) / 2;
                var p = new PostViewModel.ZoomParameters
                {
                    SelectedIndex = postViewModel.SelectedIndex,
                    RelativeHorizontalPosition = horizontalPosition / width,
                    RelativeVerticalPosition = verticalPosition / height,
                    ActionBarHeight = toolbar.Height,
                };
                if (postViewModel.Zoom.CanExecute(p))
                {
                    // The selected page's views go to the binder before the zoom command runs.
                    // RecoverViews can later put them back.
                    binder.ReceiveViewsFromItem(bindings[postViewModel.SelectedIndex]);
                    postViewModel.Zoom.Execute(p);
                }
            }
        }

        /// <summary>
        /// A confirmed single tap toggles the menu overlays. This in turn changes how the media
        /// controller and the media control rows behave.
        /// </summary>
        private void GestureDetector_SingleTapConfirmed(object sender, GestureDetector.SingleTapConfirmedEventArgs e)
        {
            if (binder != null)
                binder.postViewModel.DisplayMenuOverlays = !binder.postViewModel.DisplayMenuOverlays;
        }

        /// <summary>
        /// Every page layout sends its touches here, so one detector serves all pages.
        /// </summary>
        private void Layout_Touch(object sender, View.TouchEventArgs e)
        {
            gestureDetector.OnTouchEvent(e.Event);
        }

        /// <summary>
        /// Only the view is removed. The binding keeps its views and player so InstantiateItem can
        /// reuse them.
        /// </summary>
        public override void DestroyItem(ViewGroup container, int position, Java.Lang.Object view)
        {
            var pager = container.JavaCast<AndroidX.ViewPager.Widget.ViewPager>();
            pager.RemoveView(view as View);
        }

        public override bool IsViewFromObject(View view, Java.Lang.Object obj)
        {
            return view == obj;
        }

        /// <summary>
        /// A disposed adapter has no items and reports zero pages.
        /// </summary>
        public override int Count => items == null ? 0 : items.Count;
    }
}
