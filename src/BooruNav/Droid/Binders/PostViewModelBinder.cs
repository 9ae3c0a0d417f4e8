/*
 * Connects a PostViewModel to the Android post viewer screen, which has a paging flip viewer, a
 * pinch-zoom surface, video playback controls, a paginator strip, an operation message bar and
 * toolbar menu items. The constructor finds the views, builds the layered zoom frame and wires
 * touch, gesture and button handlers. It then runs every registered binding action once so the
 * screen matches the model. After that, model PropertyChanged events are looked up by property
 * name in static action tables and handed to Marshaller.MarshalTask, and each action reads the
 * model and updates the views. Playback state is a flag set kept in _playbackState, and
 * preparedForPlayback holds the page bindings whose players are prepared. Dispose unhooks every
 * listener and drops all view references, after which IsBound reports false.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Text.Style;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.Core.Content;
using AndroidX.Core.Content.Resources;
using AndroidX.Core.Graphics.Drawable;
using AndroidX.ViewPager.Widget;
using BooruNav.Droid.Adapters;
using BooruNav.Droid.Views;
using BooruNav.Enums;
using BooruNav.Helpers;
using BooruNav.Models.Settings;
using BooruNav.Services;
using BooruNav.ViewModels;
using Bumptech.Glide;
using Bumptech.Glide.Load;
using Bumptech.Glide.Load.Engine;
using Bumptech.Glide.Request;
using Com.Google.Android.Exoplayer2;
using Java.Lang;
using DalbeNia.Booru.Models;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Binding;
using DalbeNia.Emvvm.Interfaces;
using DalbeNia.Helpers;
using DalbeNia.Services;
using Math = System.Math;

namespace BooruNav.Droid.Binders
{
    partial class PostViewModelBinder : IDisposable, IUIBinding
    {
        internal RelativeLayout rootLayout;
        IMenuItem checkActiveDownloadsItem;
        /// <summary>
        /// Mutate gives this menu item its own drawable state, so the later alpha and color-filter
        /// changes do not leak into other drawables loaded from the same resource. The setter then
        /// runs the DownloadButtonIsEnabled action, so the static action table must already be
        /// filled; the constructor fills it before any menu item can be assigned, otherwise the
        /// indexer throws KeyNotFoundException.
        /// </summary>
        internal IMenuItem CheckActiveDownloadsItem
        {
            get => checkActiveDownloadsItem;
            set
            {
                checkActiveDownloadsItem = value;
                checkActiveDownloadsItem.Icon.Mutate();
                listeningPostViewModelProperties["DownloadButtonIsEnabled"](this);
            }
        }
        /// <summary>
        /// Resolves the drawable that is actually on screen. A menu item with a custom action view
        /// shows its icon through the ImageView with id buttonIcon inside that view, and the item's
        /// own Icon is used only when there is no action view. The setter writes to the same place
        /// the getter reads from.
        /// </summary>
        internal Drawable CheckActiveDownloadsItemIcon
        {
            get => CheckActiveDownloadsItem.ActionView == null ? CheckActiveDownloadsItem.Icon : CheckActiveDownloadsItem.ActionView.FindViewById<ImageView>(Resource.Id.buttonIcon).Drawable;
            set
            {
                if(CheckActiveDownloadsItem.ActionView != null)
                {
                    CheckActiveDownloadsItem.ActionView.FindViewById<ImageView>(Resource.Id.buttonIcon).SetImageDrawable(value);
                } else
                {
                    CheckActiveDownloadsItem.SetIcon(value);
                }
            }
        }
        /// <summary>
        /// Null when the menu item is not assigned yet or has no action view. The
        /// ShortestSummaryText and DownloadTextIsVisible actions return early in that case, so the
        /// badge text stays unset until an action view with a buttonBadge exists.
        /// </summary>
        internal TextView CheckActiveDownloadsItemBadge => CheckActiveDownloadsItem?.ActionView?.FindViewById<TextView>(Resource.Id.buttonBadge);

        ScaleGestureDetector scaleGestureDetector;
        GestureDetector gestureDetector;
        /// <summary>
        /// These three fields hold the image layers of the zoomed item that this binder currently
        /// listens to. Only SwitchZoomImage assigns them, and it always unsubscribes the old layers
        /// before it subscribes the new ones.
        /// </summary>
        BasicImageData ZoomThumbnailData;
        BasicImageData ZoomMediumImageData;
        BasicImageData ZoomZoomImageData;
        internal PostViewModel postViewModel;
        IMenuItem favoriteItem;
        /// <summary>
        /// Works like the download item setter: the icon is mutated so alpha and tint changes stay
        /// local. The setter then fires the FavoriteButtonIsEnabled action, whose body is currently
        /// empty.
        /// </summary>
        internal IMenuItem FavoriteItem
        {
            get => favoriteItem;
            set
            {
                favoriteItem = value;
                favoriteItem.Icon.Mutate();
                listeningPostViewModelProperties["FavoriteButtonIsEnabled"](this);
            }
        }
        internal Drawable FavoriteItemIcon
        {
            get => FavoriteItem.ActionView == null ? FavoriteItem.Icon : FavoriteItem.ActionView.FindViewById<ImageView>(Resource.Id.buttonIcon).Drawable;
            set
            {
                if (FavoriteItem.ActionView != null)
                {
                    FavoriteItem.ActionView.FindViewById<ImageView>(Resource.Id.buttonIcon).SetImageDrawable(value);
                } else
                {
                    FavoriteItem.SetIcon(value);
                }
            }
        }
        /// <summary>
        /// The alternate favorite and unfavorite items are used only by the IsFavorited action, and
        /// only when the ShowFavoriteButton setting is off. In that mode exactly one of the two is
        /// visible, depending on whether the post is favorited.
        /// </summary>
        IMenuItem favoriteItemAlt;
        internal IMenuItem FavoriteItemAlt
        {
            get => favoriteItemAlt;
            set => favoriteItemAlt = value;
        }
        IMenuItem unfavoriteItem;
        IMenuItem unfavoriteItemAlt;
        internal IMenuItem UnfavoriteItemAlt
        {
            get => unfavoriteItemAlt;
            set => unfavoriteItemAlt = value;
        }
        IMenuItem downloadItem;
        /// <summary>
        /// Assigning the download item mutates its icon and immediately applies the model's
        /// DownloadButtonIsEnabled state. That makes the item enabled or disabled, at alpha 255 or
        /// 160, as soon as the menu is built.
        /// </summary>
        internal IMenuItem DownloadItem
        {
            get => downloadItem;
            set
            {
                downloadItem = value;
                downloadItem.Icon.Mutate();
                listeningPostViewModelProperties["DownloadButtonIsEnabled"](this);
            }
        }
        internal Drawable DownloadItemIcon
        {
            get => DownloadItem.ActionView == null ? DownloadItem.Icon : DownloadItem.ActionView.FindViewById<ImageView>(Resource.Id.buttonIcon).Drawable;
            set
            {
                if (DownloadItem.ActionView != null)
                {
                    DownloadItem.ActionView.FindViewById<ImageView>(Resource.Id.buttonIcon).SetImageDrawable(value);
                } else
                {
                    DownloadItem.SetIcon(value);
                }
            }
        }
        IMenuItem viewTagsItem;
        internal IMenuItem ViewTagsItem
        {
            get => viewTagsItem;
            set => viewTagsItem = value;
        }
        internal Drawable ViewTagsItemIcon
        {
            get => ViewTagsItem.ActionView == null ? ViewTagsItem.Icon : ViewTagsItem.ActionView.FindViewById<ImageView>(Resource.Id.buttonIcon).Drawable;
            set
            {
                if (ViewTagsItem.ActionView != null)
                {
                    ViewTagsItem.ActionView.FindViewById<ImageView>(Resource.Id.buttonIcon).SetImageDrawable(value);
                }
                else
                {
                    ViewTagsItem.SetIcon(value);
                }
            }
        }
        IMenuItem moreOptionsItem;
        internal IMenuItem MoreOptionsItem
        {
            get => moreOptionsItem;
            set => moreOptionsItem = value;
        }
        internal Drawable MoreOptionsItemIcon
        {
            get => MoreOptionsItem.ActionView == null ? MoreOptionsItem.Icon : MoreOptionsItem.ActionView.FindViewById<ImageView>(Resource.Id.buttonIcon).Drawable;
            set
            {
                if (MoreOptionsItem.ActionView != null)
                {
                    MoreOptionsItem.ActionView.FindViewById<ImageView>(Resource.Id.buttonIcon).SetImageDrawable(value);
                } else
                {
                    MoreOptionsItem.SetIcon(value);
                }
            }
        }
        PostsFlipViewerAdapter postsFlipViewerAdapter;
        internal AndroidX.AppCompat.Widget.Toolbar toolbar;
        ScrollView zoomVerticalScrollView;
        HorizontalScrollView zoomHorizontalScrollView;
        internal PostFlipViewer flipViewer;
        Context context;
        internal AppCompatActivity activity;
        private ThreadSafeImageView zoomThumbnailDataView;
        private ThreadSafeImageView zoomMediumImageDataView;
        private ThreadSafeImageView zoomZoomImageDataView;
        private LinearLayout zoomLinearLayout;
        private FrameLayout zoomFrameLayout;
        private FrameLayout zoomOverlay;
        private TextureView videoView;
        internal LinearLayout llMediaPlayer;
        internal ImageButton btnSound;
        internal ImageButton btnMute;
        internal ImageButton btnBackward;
        internal ImageButton btnPause;
        internal ImageButton btnPlay;
        internal ImageButton btnForward;
        internal TextView tvCurrent;
        internal SeekBar sbCurrent;
        internal TextView tvEnd;
        internal LinearLayout llMessages;
        private ImageView ivDownloading;
        private ImageView ivFavoriting;
        private ImageView ivWarning;
        private TextView tvOperationMessage;
        /// <summary>
        /// Builds a new, mutated download icon on every read, so each caller gets its own tint. The
        /// color follows OperationMessageColor: Warning gives WarningColor, Error and Confirmed
        /// both give DangerColor, and White or any other value keeps WhiteColor. For example, an
        /// Error message yields a download icon tinted in the theme's danger color.
        /// </summary>
        Drawable OperationDownloadIcon
        {
            get
            {
                Drawable icon = ResourcesCompat.GetDrawable(activity.Resources, Resource.Drawable.download_solid, null).Mutate();
                Color color = ThemeManager.CurrentTheme.WhiteColor;
                switch(postViewModel.OperationMessageColor)
                {
                    case PostViewModel.OperationMessageColorOption.Warning:
                        color = ThemeManager.CurrentTheme.WarningColor;
                        break;
                    case PostViewModel.OperationMessageColorOption.Error:
                    case PostViewModel.OperationMessageColorOption.Confirmed:
                        color = ThemeManager.CurrentTheme.DangerColor;
                        break;
                    default:
                    case PostViewModel.OperationMessageColorOption.White:
                        break;
                }
                DrawableCompat.SetTint(icon, color);
                return icon;
            }
        }
        /// <summary>
        /// Uses the same color mapping as OperationDownloadIcon, applied to the heart drawable. A
        /// new mutated instance is made on each access.
        /// </summary>
        Drawable OperationFavoriteIcon
        {
            get
            {
                Drawable icon = ResourcesCompat.GetDrawable(activity.Resources, Resource.Drawable.heart_solid, null).Mutate();
                Color color = ThemeManager.CurrentTheme.WhiteColor;
                switch (postViewModel.OperationMessageColor)
                {
                    case PostViewModel.OperationMessageColorOption.Warning:
                        color = ThemeManager.CurrentTheme.WarningColor;
                        break;
                    case PostViewModel.OperationMessageColorOption.Error:
                    case PostViewModel.OperationMessageColorOption.Confirmed:
                        color = ThemeManager.CurrentTheme.DangerColor;
                        break;
                    default:
                    case PostViewModel.OperationMessageColorOption.White:
                        break;
                }
                DrawableCompat.SetTint(icon, color);
                return icon;
            }
        }
        /// <summary>
        /// Uses the same color mapping again, for the warning triangle. The OperationMessageColor
        /// action assigns all three icons together whenever the message color changes.
        /// </summary>
        Drawable OperationWarningIcon
        {
            get
            {
                Drawable icon = ResourcesCompat.GetDrawable(activity.Resources, Resource.Drawable.triangle_exclamation_duotone, null).Mutate();
                Color color = ThemeManager.CurrentTheme.WhiteColor;
                switch (postViewModel.OperationMessageColor)
                {
                    case PostViewModel.OperationMessageColorOption.Warning:
                        color = ThemeManager.CurrentTheme.WarningColor;
                        break;
                    case PostViewModel.OperationMessageColorOption.Error:
                    case PostViewModel.OperationMessageColorOption.Confirmed:
                        color = ThemeManager.CurrentTheme.DangerColor;
                        break;
                    default:
                    case PostViewModel.OperationMessageColorOption.White:
                        break;
                }
                DrawableCompat.SetTint(icon, color);
                return icon;
            }
        }
        private TextView tvContentType;
        private View vPaginatorProgress;
        private View vPaginatorRemaining;
        private TextView tvPaginatorStatus;
        internal RelativeLayout rlPaginator;
        private ImageView ivContentType;
        /// <summary>
        /// This is true while a finger is dragging the seek bar. During that time ProgressChanged
        /// only records the target position, and the seek itself waits for StopTrackingTouch.
        /// </summary>
        bool _touchMode = false;
        /// <summary>
        /// True only while SetPlaybackData or SetPlaybackSecond is writing progress values to the
        /// seek bar programmatically.
        /// </summary>
        bool _silentPlaybackProgressChanged = false;
        /// <summary>
        /// Holds the seek target in seconds that was recorded during a drag, with -1 meaning
        /// nothing is pending. StopTrackingTouch reads it and resets it to -1 before it seeks.
        /// </summary>
        int _setPlaybackProgress = -1;
        /// <summary>
        /// Set by a detected double tap and cleared by the next confirmed single tap. This keeps a
        /// double tap from also toggling the menu overlays.
        /// </summary>
        bool hadJustDoubleTapped = false;
        /// <summary>
        /// A combination of PlaybackState flags (Playing, Muted, Seeking). Write it through
        /// SetPlaybackState so the button visibility and the persisted mute setting stay in step
        /// with it. SetSeekedPos is the only place that ORs in a flag directly.
        /// </summary>
        private PlaybackState _playbackState;
        internal LinearLayout llFiller;
        /// <summary>
        /// Holds the page bindings whose media players are currently prepared, and it also serves
        /// as the lock object in PrepareForVideoPlayback. Every media button looks up the binding
        /// of the selected item here, so a video that was never prepared ignores those buttons.
        /// </summary>
        List<PostsFlipViewerAdapter.Binding> preparedForPlayback = new List<PostsFlipViewerAdapter.Binding>();
        private bool destroyed;
        /// <summary>
        /// The item whose video currently renders into the shared zoom TextureView. When a
        /// different item arrives, ReceiveViewsFromItem makes a new TextureView instead of reusing
        /// the old one.
        /// </summary>
        ImageDataItem previousVideoItem;

        /// <summary>
        /// The setter casts, so assigning anything other than a PostViewModel throws
        /// InvalidCastException. Dispose clears postViewModel, and that is how IsBound turns false.
        /// </summary>
        public ObservableObject BoundItem
        {
            get => postViewModel;
            set => postViewModel = (PostViewModel)value;
        }
        public bool IsBound => BoundItem != null;

        /// <summary>
        /// Uses reference equality only, so an equal but distinct view model instance does not
        /// count as owned.
        /// </summary>
        public bool OwnsObject(object obj) => obj == postViewModel;

        /// <summary>
        /// These tables map a property name to an update action. They are static and shared by
        /// every binder instance, so each action receives the binder as a parameter instead of
        /// capturing it. Each table is filled once by its Register method and never cleared.
        /// </summary>
        static Dictionary<string, Action<PostViewModelBinder>> listeningPostViewModelProperties = new Dictionary<string, Action<PostViewModelBinder>>();
        static Dictionary<string, Action<PostViewModelBinder>> listeningZoomThumbnailDataProperties = new Dictionary<string, Action<PostViewModelBinder>>();
        static Dictionary<string, Action<PostViewModelBinder>> listeningZoomMediumImageDataProperties = new Dictionary<string, Action<PostViewModelBinder>>();
        static Dictionary<string, Action<PostViewModelBinder>> listeningZoomZoomImageDataProperties = new Dictionary<string, Action<PostViewModelBinder>>();
        /// <summary>
        /// Property names that affect the toolbar menu items. UpdateMenuButtons replays these
        /// through PostViewModel_PropertyChanged after the menu is rebuilt.
        /// </summary>
        static IEnumerable<string> listeningMenuProperties = new string[]
        {
            "ShortestSummaryText", "DownloadTextIsVisible", "DownloadButtonIsEnabled", "FavoriteButtonIsEnabled", "IsFavorited",
        };

        /// <summary>
        /// The order of steps matters here. Views are looked up before SetPlaybackState touches the
        /// buttons, the zoom frame is built before the touch listeners and adapter need it, and the
        /// action tables are registered before the final loop invokes them. Because
        /// listeningPostViewModelProperties is static, the loop also replays actions that other
        /// instances use.
        /// </summary>
        public PostViewModelBinder(AppCompatActivity activity, Context context, HorizontalScrollView zoomHorizontalScrollView, ScrollView zoomVerticalScrollView, LinearLayout zoomLinearLayout, PostViewModel viewModel)
        {
            // The plain gesture detector reports confirmed single taps only; the
            // HorizontalScrollListener detects double taps itself by timing. The scale detector
            // sends pinch changes straight to the view model through ZoomGestureListener.
            gestureDetector = new GestureDetector(context, new GestureDetector.SimpleOnGestureListener());
            gestureDetector.SingleTapConfirmed += GestureDetector_SingleTapConfirmed;
            scaleGestureDetector = new ScaleGestureDetector(context, new ZoomGestureListener(viewModel));
            this.activity = activity;
            this.context = context;
            this.zoomHorizontalScrollView = zoomHorizontalScrollView;
            this.zoomVerticalScrollView = zoomVerticalScrollView;
            this.zoomLinearLayout = zoomLinearLayout;
            // Find components.
            rootLayout = activity.FindViewById<RelativeLayout>(Resource.Id.rootLayout);
            // Every lookup is by resource id on the activity, so the activity's layout must
            // already be inflated and contain all of these ids. A missing id leaves its field
            // null, and the event subscriptions below would then throw.
            flipViewer = activity.FindViewById<PostFlipViewer>(Resource.Id.viewPager);
            llMediaPlayer = activity.FindViewById<LinearLayout>(Resource.Id.llMediaPlayer);
            btnSound = activity.FindViewById<ImageButton>(Resource.Id.btnSound);
            btnMute = activity.FindViewById<ImageButton>(Resource.Id.btnMute);
            btnBackward = activity.FindViewById<ImageButton>(Resource.Id.btnBackward);
            btnPause = activity.FindViewById<ImageButton>(Resource.Id.btnPause);
            btnPlay = activity.FindViewById<ImageButton>(Resource.Id.btnPlay);
            btnForward = activity.FindViewById<ImageButton>(Resource.Id.btnForward);
            tvCurrent = activity.FindViewById<TextView>(Resource.Id.tvCurrent);
            sbCurrent = activity.FindViewById<SeekBar>(Resource.Id.sbCurrent);
            tvEnd = activity.FindViewById<TextView>(Resource.Id.tvEnd);
            llMessages = activity.FindViewById<LinearLayout>(Resource.Id.llMessages);
            ivDownloading = activity.FindViewById<ImageView>(Resource.Id.ivDownloading);
            ivFavoriting = activity.FindViewById<ImageView>(Resource.Id.ivFavoriting);
            ivWarning = activity.FindViewById<ImageView>(Resource.Id.ivWarning);
            tvOperationMessage = activity.FindViewById<TextView>(Resource.Id.tvOperationMessage);
            llFiller = activity.FindViewById<LinearLayout>(Resource.Id.llFiller);
            rlPaginator = activity.FindViewById<RelativeLayout>(Resource.Id.rlPaginator);
            ivContentType = activity.FindViewById<ImageView>(Resource.Id.ivContentType);
            tvContentType = activity.FindViewById<TextView>(Resource.Id.tvContentType);
            vPaginatorProgress = activity.FindViewById<View>(Resource.Id.vPaginatorProgress);
            vPaginatorRemaining = activity.FindViewById<View>(Resource.Id.vPaginatorRemaining);
            tvPaginatorStatus = activity.FindViewById<TextView>(Resource.Id.tvPaginatorStatus);
            // Register listeners on feedback components.
            btnBackward.Click += BtnBackward_Click;
            btnPause.Click += BtnPause_Click;
            btnPlay.Click += BtnPlay_Click;
            btnForward.Click += BtnForward_Click;
            btnMute.Click += BtnMute_Click;
            btnSound.Click += BtnSound_Click;
            sbCurrent.ProgressChanged += SbCurrent_ProgressChanged;
            sbCurrent.StartTrackingTouch += SbCurrent_StartTrackingTouch;
            sbCurrent.StopTrackingTouch += SbCurrent_StopTrackingTouch;
            // Builds the starting flag set from the device settings. For example, AutoPlayVideos
            // true and IsMuted false gives Playing only: the pause and sound buttons show, and the
            // play and mute buttons are hidden. SetPlaybackState writes IsMuted back without null
            // checks, so State.SettingsSet and DeviceSettings must exist here.
            SetPlaybackState(
                (State.SettingsSet?.DeviceSettings?.AutoPlayVideos == true ? PlaybackState.Playing : 0) |
                (State.SettingsSet?.DeviceSettings?.IsMuted == true ? PlaybackState.Muted : 0));
            // Register overrided theme settings.
            OverrideTheme();
            // Grab needed views.
            toolbar = activity.FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
            // Set up from viewModel.
            postViewModel = viewModel;
            // Pre instantiation.
            Instantiate();
            // Register listeners on special components.
            this.zoomVerticalScrollView.SetOnTouchListener(new VerticalScrollListener(zoomHorizontalScrollView, zoomVerticalScrollView, gestureDetector));
            // Turns off the overscroll glow on the horizontal zoom scroller; zoom panning is
            // handled by the custom touch listener below.
            zoomHorizontalScrollView.OverScrollMode = Android.Views.OverScrollMode.Never;
            // The vertical listener only forwards events to the tap detector. The horizontal
            // listener also runs pinch zoom, manual vertical panning and double-tap detection, and
            // BindTo gives it access to this binder.
            this.zoomHorizontalScrollView.SetOnTouchListener(new HorizontalScrollListener(postViewModel, zoomHorizontalScrollView, zoomVerticalScrollView, gestureDetector, scaleGestureDetector).BindTo(this));
            // The adapter builds the per-page bindings and receives this binder so pages can hand
            // their views back through ReceiveViewsFromItem.
            postsFlipViewerAdapter = new PostsFlipViewerAdapter(activity, context, toolbar, flipViewer, viewModel, viewModel.Items, this);
            flipViewer.Adapter = postsFlipViewerAdapter;
            flipViewer.PageSelected += FlipViewer_PageSelected;
            flipViewer.CurrentItem = viewModel.SelectedIndex;
            // Copies the pager size into the view model and passes the new and old sizes to every
            // prepared video binding so their video surfaces can resize.
            flipViewer.SizeChanged += (width, height, oldWidth, oldHeight) =>
            {
                viewModel.FlipViewerLayoutHeight = height;
                viewModel.FlipViewerLayoutWidth = width;

                foreach (var binding in preparedForPlayback)
                {
                    binding.UpdateSizes(width, height, oldWidth, oldHeight);
                }
            };
            // Property changes should anyway trigger this event.
            postViewModel.PropertyChanged += PostViewModel_PropertyChanged;
            // Register property bindings.
            RegisterPostViewModelBindingsActions();
            RegisterZoomThumbnailDataBindingsActions();
            RegisterZoomMediumImageDataBindingsActions();
            RegisterZoomZoomImageDataBindingsActions();
            // Call all binding actions at the start.
            foreach (var o in listeningPostViewModelProperties)
            {
                // Runs every post view model action once, directly and not through the marshaller,
                // so all views reflect the model's current state before any change event arrives.
                o.Value(this);
            }
        }

        /// <summary>
        /// Applies the current theme to the playback seek bar only; the other arguments are passed
        /// as null.
        /// </summary>
        private void OverrideTheme()
        {
            // Theme stuff.
            ThemeHelper.ApplyThemeTo(activity, null, null, new SeekBar[] { sbCurrent });
        }

        /// <summary>
        /// The sound button is visible while unmuted, so tapping it mutes: the player volume goes
        /// to 0 and the Muted flag is added. If the binding has been disposed, the resulting
        /// ObjectDisposedException is swallowed and the tap is ignored.
        /// </summary>
        private void BtnSound_Click(object sender, EventArgs e)
        {
            try
            {
                if (CurrentIsVideoItem)
                {
                    PostsFlipViewerAdapter.Binding binding = preparedForPlayback.Find(x => x.ImageDataItem == postViewModel.SelectedItem);
                    if (binding != null)
                    {
                        binding.MediaPlayer.Volume = 0f;
                        SetPlaybackState(_playbackState | PlaybackState.Muted);
                    }
                }
            }
            catch (ObjectDisposedException)
            {
            }
        }
        /// <summary>
        /// The mute button is visible while muted, so tapping it restores full volume (1f) and
        /// clears the Muted flag, which also stores IsMuted=false in the device settings.
        /// </summary>
        private void BtnMute_Click(object sender, EventArgs e)
        {
            try
            {
                if (CurrentIsVideoItem)
                {
                    PostsFlipViewerAdapter.Binding binding = preparedForPlayback.Find(x => x.ImageDataItem == postViewModel.SelectedItem);
                    if (binding != null)
                    {
                        binding.MediaPlayer.Volume = 1f;
                        SetPlaybackState(
                            _playbackState &
                            ~PlaybackState.Muted);
                    }
                }
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Starts drag mode; seeks are deferred until the finger lifts.
        /// </summary>
        private void SbCurrent_StartTrackingTouch(object sender, SeekBar.StartTrackingTouchEventArgs e)
        {
            _touchMode = true;
        }
        /// <summary>
        /// Applies the last position recorded during the drag. The seek bar works in seconds and
        /// the player in milliseconds, so a progress of 42 seeks to 42000 ms, and only when that is
        /// below the duration. The pending value is cleared before the seek is tried.
        /// </summary>
        private void SbCurrent_StopTrackingTouch(object sender, SeekBar.StopTrackingTouchEventArgs e)
        {
            _touchMode = false;
            if (_setPlaybackProgress != -1)
            {
                int newPosition = _setPlaybackProgress;
                _setPlaybackProgress = -1;
                try
                {
                    if (CurrentIsVideoItem)
                    {
                        PostsFlipViewerAdapter.Binding binding = preparedForPlayback.Find(x => x.ImageDataItem == postViewModel.SelectedItem);
                        if (binding != null && (newPosition * 1000) < binding.MediaPlayer.Duration)
                        {
                            SetSeekedPos(binding.MediaPlayer, newPosition * 1000);
                        }
                    }
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }
        /// <summary>
        /// Programmatic progress updates are ignored through e.FromUser. During a drag the value is
        /// only stored; otherwise, as with a tap on the bar, the seek happens at once with the same
        /// seconds-to-milliseconds rule, and a position at or past the duration is dropped.
        /// </summary>
        private void SbCurrent_ProgressChanged(object sender, SeekBar.ProgressChangedEventArgs e)
        {
            if (!e.FromUser) return;
            if (_touchMode)
            {
                _setPlaybackProgress = e.Progress;
            }
            else
            {
                try
                {
                    if (CurrentIsVideoItem)
                    {
                        PostsFlipViewerAdapter.Binding binding = preparedForPlayback.Find(x => x.ImageDataItem == postViewModel.SelectedItem);
                        if (binding != null && (e.Progress * 1000) < binding.MediaPlayer.Duration)
                        {
                            SetSeekedPos(binding.MediaPlayer, e.Progress * 1000);
                        }
                    }
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// The step depends on clip length: 5 s for clips under 40 s and 10 s otherwise. For
        /// example, a 30 s clip at 12000 ms seeks to 7000 ms. The result is not clamped here.
        /// </summary>
        private void BtnBackward_Click(object sender, EventArgs e)
        {
            try
            {
                if (CurrentIsVideoItem)
                {
                    PostsFlipViewerAdapter.Binding binding = preparedForPlayback.Find(x => x.ImageDataItem == postViewModel.SelectedItem);
                    if (binding != null)
                    {
                        SetSeekedPos(binding.MediaPlayer, binding.MediaPlayer.CurrentPosition - (binding.MediaPlayer.Duration < 40000 ? 5000 : 10000));
                    }
                }
            }
            catch (ObjectDisposedException)
            {
            }
        }
        /// <summary>
        /// Moves forward by the same length-dependent step, 5000 ms for clips under 40000 ms and
        /// 10000 ms otherwise. For example, a 60 s clip at 20000 ms seeks to 30000 ms.
        /// </summary>
        private void BtnForward_Click(object sender, EventArgs e)
        {
            try
            {
                if (CurrentIsVideoItem)
                {
                    PostsFlipViewerAdapter.Binding binding = preparedForPlayback.Find(x => x.ImageDataItem == postViewModel.SelectedItem);
                    if (binding != null)
                    {
                        SetSeekedPos(binding.MediaPlayer, binding.MediaPlayer.CurrentPosition + (binding.MediaPlayer.Duration < 40000 ? 5000 : 10000));
                    }
                }
            }
            catch (ObjectDisposedException)
            {
            }
        }
        /// <summary>
        /// Resumes playback and restarts from 0 when the position is within 35 ms of the end. For
        /// example, with a duration of 10000 and a position of 9970, 9970 + 35 = 10005 is greater
        /// than 10000, so it seeks to 0.
        /// </summary>
        private void BtnPlay_Click(object sender, EventArgs e)
        {
            try
            {
                if (CurrentIsVideoItem)
                {
                    PostsFlipViewerAdapter.Binding binding = preparedForPlayback.Find(x => x.ImageDataItem == postViewModel.SelectedItem);
                    if (binding != null)
                    {
                        binding.MediaPlayer.PlayWhenReady = true;
                        SetPlaybackState(
                            _playbackState |
                            PlaybackState.Playing);
                        if (binding.MediaPlayer.CurrentPosition + 35 > binding.MediaPlayer.Duration)
                        {
                            SetSeekedPos(binding.MediaPlayer, 0);
                        }
                    }
                }
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Pausing clears both Playing and Seeking, and clearing Seeking makes SetPlaybackState
        /// reset SeekedPos to -1.
        /// </summary>
        private void BtnPause_Click(object sender, EventArgs e)
        {
            try
            {
                if (CurrentIsVideoItem)
                {
                    PostsFlipViewerAdapter.Binding binding = preparedForPlayback.Find(x => x.ImageDataItem == postViewModel.SelectedItem);
                    if (binding != null)
                    {
                        binding.MediaPlayer.PlayWhenReady = false;
                        SetPlaybackState(
                            _playbackState &
                            ~PlaybackState.Playing &
                            ~PlaybackState.Seeking);
                    }
                }
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Replays the menu-related property names as synthetic PropertyChanged events, so each
        /// action runs through the marshaller exactly as a real change would.
        /// </summary>
        internal void UpdateMenuButtons()
        {
            foreach(string propertyName in listeningMenuProperties)
            {
                PostViewModel_PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// A confirmed single tap toggles the toolbar and overlays, unless it belongs to a double
        /// tap that was just handled; in that case only the flag is consumed.
        /// </summary>
        private void GestureDetector_SingleTapConfirmed(object sender, GestureDetector.SingleTapConfirmedEventArgs e)
        {
            if (hadJustDoubleTapped)
            {
                hadJustDoubleTapped = false;
                return;
            }
            postViewModel.DisplayMenuOverlays = !postViewModel.DisplayMenuOverlays;
        }
        /// <summary>
        /// Builds the layered zoom frame once, when any zoom view is missing. Children of a
        /// FrameLayout stack in the order they are added, so the thumbnail is at the bottom, then
        /// the loading overlay, then the medium image, with the zoom image on top.
        /// </summary>
        void Instantiate()
        {
            if (NeedsView())
            {
                // Instantiate everything.
                FrameLayout zoomFrameLayout = new FrameLayout(context);
                // Wrap-content sizing is only a starting point; the ZoomLayoutWidth and
                // ZoomLayoutHeight actions later set exact sizes from the view model.
                zoomFrameLayout.LayoutParameters = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.WrapContent, LinearLayout.LayoutParams.WrapContent);
                zoomFrameLayout.SetPadding(0, 0, 0, 0);
                {
                    ThreadSafeImageView zoomThumbnailDataView = new ThreadSafeImageView(context);
                    zoomThumbnailDataView.LayoutParameters = new FrameLayout.LayoutParams(FrameLayout.LayoutParams.MatchParent, FrameLayout.LayoutParams.MatchParent, GravityFlags.NoGravity);
                    zoomThumbnailDataView.SetPadding(0, 0, 0, 0);
                    zoomFrameLayout.AddView(zoomThumbnailDataView);
                    FrameLayout zoomOverlay = new FrameLayout(context);
                    // The overlay is a fifth of the longer screen side wide and a fifth of the
                    // shorter side high, centered. For example, a 1080 x 2340 screen gives a 468 x
                    // 216 box.
                    zoomOverlay.LayoutParameters = new FrameLayout.LayoutParams(
                        (int)Math.Max(State.Screen.Width, State.Screen.Height) / 5,
                        (int)Math.Min(State.Screen.Width, State.Screen.Height) / 5,
                        GravityFlags.Center);
                    zoomOverlay.SetPadding(0, 0, 0, 0);
                    zoomOverlay.SetBackgroundColor(ThemeManager.CurrentTheme.LoadingBackgroundColor);
                    {
                        TextView overlayText = new TextView(context);
                        overlayText.LayoutParameters = new FrameLayout.LayoutParams(FrameLayout.LayoutParams.WrapContent, FrameLayout.LayoutParams.WrapContent, GravityFlags.Center);
                        overlayText.TextAlignment = TextAlignment.Gravity;
                        overlayText.Gravity = GravityFlags.Center;
                        // SetForegroundGravity exists only from API 23 (Marshmallow) on, so older
                        // devices rely on Gravity alone.
                        if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
                        {
                            overlayText.SetForegroundGravity(GravityFlags.Center);
                        }
                        overlayText.SetPadding(0, 0, 0, 0);
                        overlayText.Text = "Loading...";
                        overlayText.SetTextColor(ThemeManager.CurrentTheme.LoadingBackgroundColor.BlendColors(Color.White, 0.65));
                        zoomOverlay.AddView(overlayText);
                        zoomFrameLayout.AddView(zoomOverlay);
                    }
                    ThreadSafeImageView zoomMediumImageDataView = new ThreadSafeImageView(context);
                    zoomMediumImageDataView.LayoutParameters = new FrameLayout.LayoutParams(FrameLayout.LayoutParams.MatchParent, FrameLayout.LayoutParams.MatchParent, GravityFlags.NoGravity);
                    zoomMediumImageDataView.SetPadding(0, 0, 0, 0);
                    zoomFrameLayout.AddView(zoomMediumImageDataView);
                    ThreadSafeImageView zoomZoomImageDataView = new ThreadSafeImageView(context);
                    zoomZoomImageDataView.LayoutParameters = new FrameLayout.LayoutParams(FrameLayout.LayoutParams.MatchParent, FrameLayout.LayoutParams.MatchParent, GravityFlags.NoGravity);
                    zoomZoomImageDataView.SetPadding(0, 0, 0, 0);
                    zoomFrameLayout.AddView(zoomZoomImageDataView);
                    // The layers are stored in fields only after all of them exist, so NeedsView
                    // and CanBeUsed see either the complete set or none of it.
                    this.zoomThumbnailDataView = zoomThumbnailDataView;
                    this.zoomMediumImageDataView = zoomMediumImageDataView;
                    this.zoomZoomImageDataView = zoomZoomImageDataView;
                    this.zoomFrameLayout = zoomFrameLayout;
                    this.zoomOverlay = zoomOverlay;

                    // Because the frame is a child of zoomLinearLayout, its LayoutParameters are
                    // LinearLayout.LayoutParams, which the ZoomMargins action casts to.
                    zoomLinearLayout.AddView(zoomFrameLayout);
                }
            }
        }
        /// <summary>
        /// Replaces the zoom video surface. When an older surface exists, the three image layers
        /// are cleared first so no still frame of the previous item shows, and then the old
        /// TextureView is removed and disposed.
        /// </summary>
        private void InstantiateVideoView()
        {
            if (this.videoView != null)
            {
                zoomThumbnailDataView.SetImageBitmap(null);
                zoomMediumImageDataView.SetImageBitmap(null);
                zoomZoomImageDataView.SetImageBitmap(null);
                DisposeVideoView();
            }
            TextureView videoView = new TextureView(this.activity);
            videoView.LayoutParameters = new FrameLayout.LayoutParams(FrameLayout.LayoutParams.MatchParent, FrameLayout.LayoutParams.MatchParent, GravityFlags.NoGravity);
            videoView.SetPadding(0, 0, 0, 0);
            // The new surface goes in at index 0, beneath the image layers; ReceiveViewsFromItem
            // brings it to the front once a player renders into it.
            zoomFrameLayout.AddView(videoView, 0);
            this.videoView = videoView;
        }
        /// <summary>
        /// Detaching from the frame before disposing keeps the layout from holding a disposed view.
        /// The null-conditional covers the case where the frame itself is already gone.
        /// </summary>
        public void DisposeVideoView()
        {
            if (videoView != null)
            {
                zoomFrameLayout?.RemoveView(videoView);
                GCHelper.DisposeAndSetNull(ref videoView);
            }
        }
        /// <summary>
        /// Makes the new page the selected item, restores that page's views, and, when an image
        /// quality mode other than Performance is set, starts a full-resolution Glide load into the
        /// zoom layer for Glide-handled images. It then re-evaluates which videos should be
        /// prepared and playing.
        /// </summary>
        private void FlipViewer_PageSelected(object sender, ViewPager.PageSelectedEventArgs e)
        {
            int previousIndex = postViewModel.SelectedIndex;
            postViewModel.SelectedIndex = e.Position;
            if (postViewModel.SelectedItem != null)
            {
                var binding = postsFlipViewerAdapter.GetBinding(postViewModel.SelectedIndex);
                binding?.RecoverViews();
                if (State.SettingsSet?.DeviceSettings?.ImageQualityMode != null &&
                    State.SettingsSet?.DeviceSettings?.ImageQualityMode != ImageQualityMode.Performance)
                {
                    switch (postViewModel.SelectedItem.ZoomImage.DisplayHandler)
                    {
                        default:
                        case DisplayHandler.BooruNav:
                            break;
                        case DisplayHandler.Glide:
                            // The load is decoded as ARGB_8888 and resized to DecodeWidth by
                            // DecodeHeight. The shared listener hides the placeholder layers once
                            // the image is ready.
                            State.BooruAPIHandler?.GetGlideImageRequestTo(postViewModel.SelectedItem.ZoomImage, Glide.With(zoomZoomImageDataView))
                                .Listener(ElementCache.GetSharedOrStoreNewElement<GlideMediumOrZoomImageLoadedListener>().BindTo(this))
                                .Apply(RequestOptions.FormatOf(DecodeFormat.PreferArgb8888))
                                .Apply(RequestOptions.OverrideOf((int)postViewModel.SelectedItem.ZoomImage.DecodeWidth, (int)postViewModel.SelectedItem.ZoomImage.DecodeHeight))
                                .Into(zoomZoomImageDataView);
                            break;
                    }
                }
                this.PrepareForVideoPlayback();
            }
        }

        /// <summary>
        /// Formats whole seconds as minutes and seconds, each padded to at least two digits. For
        /// example, 125 gives "02:05", and 6000 gives "100:00" because minutes are not capped.
        /// </summary>
        private string ToClockFormat(int seconds)
        {
            return string.Format("{0:D2}:{1:D2}", seconds / 60, seconds % 60);
        }

        /// <summary>
        /// Both arguments are in seconds, and -1 means unknown, which shows "--:--". The flag stays
        /// raised while the bar is written. For example, SetPlaybackData(65, 180) sets Max 180 and
        /// Progress 65, and shows "01:05" and "03:00".
        /// </summary>
        internal void SetPlaybackData(int currentTime, int duration)
        {
            _silentPlaybackProgressChanged = true;
            if (currentTime == -1)
            {
                sbCurrent.Progress = 0;
                tvCurrent.Text = "--:--";
                sbCurrent.SecondaryProgress = 0;
            }
            else
            {
                // Max is set before Progress so the new position is not clamped against the
                // previous clip's maximum.
                sbCurrent.Max = duration;
                sbCurrent.Progress = currentTime;
                tvCurrent.Text = ToClockFormat(currentTime);
            }
            if (duration == -1)
            {
                // An unknown duration uses a maximum of 1 instead of 0, so the bar keeps a valid
                // range.
                sbCurrent.Max = 1;
                tvEnd.Text = "--:--";
            }
            else
            {
                sbCurrent.Max = duration;
                tvEnd.Text = ToClockFormat(duration);
            }
            _silentPlaybackProgressChanged = false;
        }

        /// <summary>
        /// Updates the position and the buffered amount during playback without changing Max. For
        /// example, with Max 60 and 75 seconds buffered, SecondaryProgress is capped at 60.
        /// </summary>
        internal void SetPlaybackSecond(int currentTime, int buffered)
        {
            _silentPlaybackProgressChanged = true;
            if (currentTime == -1)
            {
                sbCurrent.Progress = 0;
                tvCurrent.Text = "--:--";
            }
            else
            {
                sbCurrent.Progress = currentTime;
                tvCurrent.Text = ToClockFormat(currentTime);
                sbCurrent.SecondaryProgress = Math.Min(sbCurrent.Max, buffered);
            }
            _silentPlaybackProgressChanged = false;
        }
        /// <summary>
        /// These read single bits of the flag set, so a state can be Playing and Seeking at the
        /// same time.
        /// </summary>
        internal bool IsPlaying => (_playbackState & PlaybackState.Playing) != 0;
        internal bool IsSeeking => (_playbackState & PlaybackState.Seeking) != 0;
        /// <summary>
        /// This is the target of the seek in progress in milliseconds, or -1 when no seek is
        /// pending.
        /// </summary>
        internal long SeekedPos { get; private set; } = -1;
        /// <summary>
        /// Records the seek target and ORs in Seeking directly, without going through
        /// SetPlaybackState, so button visibility stays unchanged.
        /// </summary>
        internal void SetSeekedPos(SimpleExoPlayer mediaPlayer, long pos)
        {
            mediaPlayer.SeekTo(pos);
            SeekedPos = pos;
            _playbackState |= PlaybackState.Seeking;
        }
        /// <summary>
        /// Applies a whole new flag set. The Playing bit chooses between the pause and play
        /// buttons, the Muted bit chooses between the mute and sound buttons and is stored as the
        /// device's IsMuted setting, and a missing Seeking bit clears SeekedPos.
        /// </summary>
        internal void SetPlaybackState(PlaybackState playbackState)
        {
            if ((playbackState & PlaybackState.Playing) != 0)
            {
                btnPause.Visibility = ViewStates.Visible;
                btnPlay.Visibility = ViewStates.Gone;
            }
            else
            {
                btnPause.Visibility = ViewStates.Gone;
                btnPlay.Visibility = ViewStates.Visible;
            }
            if ((playbackState & PlaybackState.Muted) != 0)
            {
                btnMute.Visibility = ViewStates.Visible;
                btnSound.Visibility = ViewStates.Gone;
                State.SettingsSet.DeviceSettings.IsMuted = true;
            }
            else
            {
                btnMute.Visibility = ViewStates.Gone;
                btnSound.Visibility = ViewStates.Visible;
                State.SettingsSet.DeviceSettings.IsMuted = false;
            }
            if ((playbackState & PlaybackState.Seeking) == 0)
            {
                SeekedPos = -1;
            }
            _playbackState = playbackState;
        }

        /// <summary>
        /// Decides which pages have prepared players. It unprepares bindings, prepares the
        /// OS-compatible videos in the index window, sets CurrentIsVideoItem and the media control
        /// visibility, then starts or stops each prepared binding. With no items it returns before
        /// touching any state.
        /// </summary>
        private void PrepareForVideoPlayback()
        {
            if (postViewModel.Items.Count == 0)
            {
                return;
            }
            // The lock uses the list itself, so this method and StartOrStopVideoPlayback's removal
            // cannot modify the list at the same time.
            lock (preparedForPlayback)
            {
                int before = 0; ;
                int after = 0;

                // Every branch shown leaves before and after at 0, so the window is just the
                // selected index; the switches keep room for preloading neighbours.
                switch (State.SettingsSet.DeviceSettings.ImageQualityMode)
                {
                    default:
                    case ImageQualityMode.Quality: before = after = 0; break;
                    case ImageQualityMode.Balanced: before = after = 0; break;
                    case ImageQualityMode.Performance: break;
                }
                switch(DeviceResourcesManager.DataSavingMode)
                {
                    default:
                    case DataSavingMode.Greater: before = after = 0; break;
                    case DataSavingMode.Normal:
                    case DataSavingMode.Lesser: before = Math.Min(before, 0); after = Math.Min(after, 0); break;
                    case DataSavingMode.No: break;
                }
                // The indices are clamped to the list bounds. For example, with 10 items,
                // SelectedIndex 9 and after 2, lastIndex would be min(11, 9) = 9.
                int firstIndex = Math.Max(postViewModel.SelectedIndex - before, 0);
                int lastIndex = Math.Min(postViewModel.SelectedIndex + after, postViewModel.Items.Count - 1);
                // Step 1: Remove unused bindings.
                List<PostsFlipViewerAdapter.Binding> removedPreparedBindings = new List<PostsFlipViewerAdapter.Binding>();
                // Bindings to drop are gathered in a second list, because removing from
                // preparedForPlayback while enumerating it would throw InvalidOperationException.
                foreach (PostsFlipViewerAdapter.Binding binding in preparedForPlayback)
                {
                    if (firstIndex < postViewModel.Items.IndexOf(binding.ImageDataItem) ||
                        lastIndex > postViewModel.Items.IndexOf(binding.ImageDataItem))
                    {
                        binding.UnprepareForVideoPlayback();
                        removedPreparedBindings.Add(binding);
                    }
                }
                // Step 2: Remove removed bindings from actual prepared bindings list.
                preparedForPlayback.RemoveAll(x => removedPreparedBindings.Contains(x));
                // Step 3: Load new needed bindings.
                for (int i = firstIndex; i <= lastIndex; i++)
                {
                    // Only items whose full image is an OS-compatible video get a prepared player,
                    // and the Contains check keeps a binding from being prepared twice.
                    PostsFlipViewerAdapter.Binding binding = postsFlipViewerAdapter.GetBinding(i);
                    if(binding.ImageDataItem.FullImage.IsOSCompatibleVideo && !preparedForPlayback.Contains(binding))
                    {
                        binding.PrepareForVideoPlayback();
                        preparedForPlayback.Add(binding);
                    }
                }
                // Step 4: Select selected for playback.
                var toBePlayedCurrent = preparedForPlayback.Find(x => x.ImageDataItem == postViewModel.SelectedItem);
                // CurrentIsVideoItem is true only when the selected item has a prepared binding;
                // every media button handler checks this first.
                CurrentIsVideoItem = toBePlayedCurrent != null;
                // The media bar and its filler follow the overlay toggle only when the selected
                // video binding can be used; otherwise they stay hidden.
                if (toBePlayedCurrent != null && toBePlayedCurrent.CanBeUsed())
                {
                    if (postViewModel.DisplayMenuOverlays)
                    {
                        llMediaPlayer.Visibility = ViewStates.Visible;
                        llFiller.Visibility = ViewStates.Visible;
                    }
                    else
                    {
                        llMediaPlayer.Visibility = ViewStates.Gone;
                        llFiller.Visibility = ViewStates.Gone;
                    }
                }
                else
                {
                    llMediaPlayer.Visibility = ViewStates.Gone;
                    llFiller.Visibility = ViewStates.Gone;
                }
                // Step 5: Play what's necessary.
                foreach (PostsFlipViewerAdapter.Binding binding in preparedForPlayback)
                {
                    // Each prepared binding starts or stops depending on whether it is selected,
                    // so swiping away pauses the previous video.
                    StartOrStopVideoPlayback(binding);
                }
                rlPaginator.Visibility = postViewModel.ShowPaginator ? ViewStates.Visible : ViewStates.Gone;
                llMessages.Visibility = postViewModel.HasOperationMessage ? ViewStates.Visible : ViewStates.Gone;

            }
        }

        public bool CurrentIsVideoItem { get; private set; }
        /// <summary>
        /// Controls only OS-compatible videos. The selected one starts only when data saving is off
        /// (No) or its file is already stored locally; any other binding is stopped. With
        /// prepareAgain, the binding is removed from the prepared list and the full preparation
        /// runs again, which prepares it fresh and then returns.
        /// </summary>
        public void StartOrStopVideoPlayback(PostsFlipViewerAdapter.Binding binding, bool prepareAgain = false)
        {
            if (binding.ImageDataItem.FullImage.IsOSCompatibleVideo)
            {
                if (postViewModel.SelectedItem == binding.ImageDataItem)
                {
                    if (prepareAgain)
                    {
                        lock (preparedForPlayback)
                        {
                            preparedForPlayback.Remove(binding);
                        }
                        PrepareForVideoPlayback();
                        return;
                    }
                    if(DeviceResourcesManager.DataSavingMode == DataSavingMode.No ||
                        binding.ImageDataItem.FullImage.LocalUri != null)
                    {
                        binding.StartVideoPlayback();
                    }
                } else
                {
                    binding.StopVideoPlayback();
                }
            }
        }
        /// <summary>
        /// Moves the current page's rendering into the zoom surface. A Glide-handled medium image
        /// view is reparented into the zoom frame with the page's placeholder visibility copied;
        /// otherwise all zoom layers are shown. If the page has a video, its player is pointed at
        /// the zoom TextureView.
        /// </summary>
        public void ReceiveViewsFromItem(PostsFlipViewerAdapter.Binding binding)
        {
            // Copy images.
            var imageView = binding.ImageView;
            if (imageView != null && binding.MediumImage.DisplayHandler == DisplayHandler.Glide)
            {
                // An Android view may have only one parent, and adding a view that already has one
                // throws IllegalStateException, so it is detached from the page first.
                if (imageView.Parent != null)
                {
                    (imageView.Parent as ViewGroup).RemoveView(imageView);
                }
                zoomFrameLayout.AddView(imageView);
                // Both lower zoom layers take the thumbnail's visibility, so once the page has
                // hidden its thumbnail the zoom view hides its placeholders too.
                zoomThumbnailDataView.Visibility = binding.ThumbnailView.Visibility;
                zoomMediumImageDataView.Visibility = binding.ThumbnailView.Visibility;
                zoomOverlay.Visibility = binding.Overlay.Visibility;
            } else
            {
                zoomThumbnailDataView.Visibility = ViewStates.Visible;
                zoomMediumImageDataView.Visibility = ViewStates.Visible;
                zoomZoomImageDataView.Visibility = ViewStates.Visible;
                zoomOverlay.Visibility = ViewStates.Visible;
            }
            // Copy video.
            var videoView = binding.VideoView;
            // When the page has no video, the existing zoom video surface is hidden and the
            // remembered item is cleared, so a later video always gets a new surface.
            if (videoView == null && this.videoView != null)
            {
                previousVideoItem = null;
                this.videoView.Visibility = ViewStates.Gone;
            }
            if (videoView != null) // Handle video.
            {
                // Check for change.
                if (previousVideoItem != binding.ImageDataItem || videoView == null)
                {
                    // A new TextureView is made only when the video item changes, so re-entering
                    // zoom on the same video reuses the current surface.
                    previousVideoItem = binding.ImageDataItem;
                    InstantiateVideoView();
                }
                // Apply new value.
                if (this.videoView != null)
                {
                    // The player renders into the zoom surface, which is raised above the image
                    // layers that were added after it.
                    binding.MediaPlayer.SetVideoTextureView(this.videoView);
                    this.videoView.BringToFront();
                }
                // Update properties.
                if (this.videoView != null)
                {
                    this.videoView.Visibility = ViewStates.Visible;
                }
            }
        }
        /// <summary>
        /// The Register attribute gives this Java-visible class a fixed JNI name, and the IntPtr
        /// constructor lets the runtime wrap existing Java instances. The listener is obtained from
        /// ElementCache and bound to a binder with BindTo before each Glide request.
        /// </summary>
        [Register("boorunav.Droid.Binders.PostViewModelBinder_GlideMediumOrZoomImageLoadedListener")]
        public class GlideMediumOrZoomImageLoadedListener : JavaSimpleBinder<PostViewModelBinder, GlideMediumOrZoomImageLoadedListener>, IRequestListener
        {
            public GlideMediumOrZoomImageLoadedListener() { }
            public GlideMediumOrZoomImageLoadedListener(IntPtr javaReference, JniHandleOwnership transfer)
                : base(javaReference, transfer) { }
            /// <summary>
            /// Returning false leaves failure handling to Glide and its target as usual.
            /// </summary>
            public bool OnLoadFailed(GlideException p0, Java.Lang.Object p1, Bumptech.Glide.Request.Target.ITarget p2, bool p3)
            {
                return false;
            }
            /// <summary>
            /// With no bound binder, or once the zoom overlay is gone, it returns true, which tells
            /// Glide the event is handled so nothing is set on the target. Otherwise it hides the
            /// placeholder layers and the overlay and returns false, so Glide delivers the image to
            /// the target.
            /// </summary>
            public bool OnResourceReady(Java.Lang.Object p0, Java.Lang.Object p1, Bumptech.Glide.Request.Target.ITarget p2, DataSource p3, bool p4)
            {
                if (boundItem == null)
                {
                    return true;
                }
                PostViewModelBinder binding = boundItem;
                if (binding?.zoomOverlay == null) return true;
                if (binding != null)
                {
                    binding.zoomThumbnailDataView.Visibility = ViewStates.Gone;
                    binding.zoomMediumImageDataView.Visibility = ViewStates.Gone;
                    binding.zoomZoomImageDataView.Visibility = ViewStates.Gone;
                    binding.zoomOverlay.Visibility = ViewStates.Gone;
                }
                return false;
            }
        }

        /// <summary>
        /// A one-shot listener that restores the saved zoom scroll offsets just before the zoom
        /// scroller is first drawn after becoming visible.
        /// </summary>
        [Register("boorunav.Droid.Binders.PostViewModelBinder_ZoomPreDrawListener")]
        class ZoomPreDrawListener : Java.Lang.Object, ViewTreeObserver.IOnPreDrawListener
        {
            PostViewModelBinder binding;
            public ZoomPreDrawListener(PostViewModelBinder binding)
            {
                this.binding = binding;
            }
            /// <summary>
            /// The listener removes itself first so it runs only once. Returning false cancels this
            /// drawing pass, so the next pass draws at the restored offsets instead of flashing the
            /// old position.
            /// </summary>
            public bool OnPreDraw()
            {
                binding.zoomHorizontalScrollView.ViewTreeObserver.RemoveOnPreDrawListener(this);
                binding.zoomVerticalScrollView.ScrollTo(
                    (int)binding.postViewModel.ZoomHorizontalOffset,
                    (int)binding.postViewModel.ZoomVerticalOffset);
                binding.zoomHorizontalScrollView.ScrollTo(
                    (int)binding.postViewModel.ZoomHorizontalOffset,
                    (int)binding.postViewModel.ZoomVerticalOffset);
                return false;
            }
        }

        /// <summary>
        /// Feeds touches on the vertical zoom scroller to the tap detector and returns false, so
        /// the ScrollView still handles its own scrolling.
        /// </summary>
        [Register("boorunav.Droid.Binders.PostViewModelBinder_VerticalScrollListener")]
        class VerticalScrollListener : Java.Lang.Object, View.IOnTouchListener
        {
            HorizontalScrollView horizontalScrollView;
            ScrollView verticalScrollView;
            float mx, my, curX, curY;
            bool started;
            DateTime? lastTimeTapped;
            GestureDetector gestureDetector;
            public VerticalScrollListener() { }
            public VerticalScrollListener(IntPtr javaReference, JniHandleOwnership transfer)
                : base(javaReference, transfer) { }
            public VerticalScrollListener(HorizontalScrollView horizontalScrollView, ScrollView verticalScrollView, GestureDetector gestureDetector)
            {
                this.horizontalScrollView = horizontalScrollView;
                this.verticalScrollView = verticalScrollView;
                this.gestureDetector = gestureDetector;
            }
            public bool OnTouch(View v, MotionEvent e)
            {
                gestureDetector.OnTouchEvent(e);
                return false;
            }
        }

        /// <summary>
        /// Handles all touch input on the horizontal zoom scroller: two-finger pinch zoom anchored
        /// on the touch point, one-finger vertical panning of the nested vertical scroller, and
        /// double-tap zoom. It returns false outside pinches so horizontal scrolling still works.
        /// </summary>
        [Register("boorunav.Droid.Binders.PostViewModelBinder_HorizontalScrollListener")]
        class HorizontalScrollListener : JavaSimpleBinder<PostViewModelBinder, HorizontalScrollListener>, View.IOnTouchListener
        {
            ScaleGestureDetector scaleGestureDetector;
            GestureDetector gestureDetector;
            HorizontalScrollView horizontalScrollView;
            ScrollView verticalScrollView;
            PostViewModel viewModel;
            private double spareX, spareY;
            private bool zooming = false;
            private double oldCornerX = 0;
            private double oldCornerY = 0;
            private double oldCenterX = 0;
            private double oldCenterY = 0;
            /// <summary>
            /// These values are captured when a pinch starts: the zoom factor and the content-space
            /// point under the first finger. During the pinch every scroll position is computed
            /// from them.
            /// </summary>
            private double oldZoomFactor = 0;
            private double oldMarginTop = 0;
            private double oldMarginLeft = 0;
            double mx, my, curX, curY;
            bool started;
            DateTime? lastTimeTapped;
            /// <summary>
            /// The number of upcoming single-finger Move events to skip before panning starts. It
            /// is set to 1 after a pinch or a lift, so the first move after either is not treated
            /// as a drag.
            /// </summary>
            int ignoreMoveCount;
            public HorizontalScrollListener() { }
            public HorizontalScrollListener(IntPtr javaReference, JniHandleOwnership transfer)
                : base(javaReference, transfer) { }
            public HorizontalScrollListener(PostViewModel viewModel, HorizontalScrollView horizontalScrollView, ScrollView verticalScrollView, GestureDetector gestureDetector, ScaleGestureDetector scaleGestureDetector)
            {
                this.viewModel = viewModel;
                this.scaleGestureDetector = scaleGestureDetector;
                this.gestureDetector = gestureDetector;
                this.horizontalScrollView = horizontalScrollView;
                this.verticalScrollView = verticalScrollView;
            }
            /// <summary>
            /// The position delta is taken against the previous event of any kind, so mx and my are
            /// updated on every touch, including the first Down.
            /// </summary>
            public bool OnTouch(View v, MotionEvent e)
            {
                // Zooming.
                curX = e.GetX();
                curY = e.GetY();
                int changeX = (int)(mx - curX);
                int changeY = (int)(my - curY);
                mx = curX;
                my = curY;
                // Ignore rest for frame after zooming.  
                if (e.PointerCount > 1)
                {
                    // When a pinch starts, the content-space point under the first pointer is
                    // recorded as scroll offset minus zoom margin plus touch position. For
                    // example, ScrollX 200, left margin 0 and touch x 300 give oldCenterX 500.
                    if (!zooming)
                    {
                        oldZoomFactor = viewModel.ZoomFactor;
                        oldCornerX = horizontalScrollView.ScrollX - viewModel.ZoomMargins.Item1;
                        oldCenterX = oldCornerX + e.GetX();
                        oldCornerY = verticalScrollView.ScrollY - viewModel.ZoomMargins.Item2;
                        oldCenterY = oldCornerY + e.GetY();
                        zooming = true;
                    }
                    scaleGestureDetector.OnTouchEvent(e);
                    // Keeps the recorded point under the finger: new scroll = oldCenter times the
                    // zoom ratio, plus the margin, minus the touch position. Continuing the
                    // example, zooming from 1 to 2 gives 500 x 2 + 0 - 300 = 700, which puts
                    // content point 1000 under x 300. The ratio is checked against an unchanged
                    // factor so no scroll happens before the scale detector reports a change.
                    double offsetRatio = viewModel.ZoomFactor / oldZoomFactor;
                    if (viewModel.ZoomFactor != oldZoomFactor)
                    {
                        var oldTargetX = oldCenterX * offsetRatio + viewModel.ZoomMargins.Item1;
                        var newHorizontalX = (int)(oldTargetX - e.GetX());
                        var oldTargetY = oldCenterY * offsetRatio + viewModel.ZoomMargins.Item2;
                        var newVerticalY = (int)(oldTargetY - e.GetY());
                        verticalScrollView.ScrollTo(0, newVerticalY);
                        horizontalScrollView.ScrollTo(newHorizontalX, 0);
                    }
                    // A pinch consumes the event and cancels any pending double tap, and the first
                    // Move after the pinch will be skipped.
                    lastTimeTapped = null;
                    ignoreMoveCount = 1;
                    return true;
                } else
                {
                    zooming = false;
                }
                // Deltas larger than 120 px in either direction are ignored, so a jump in finger
                // position is not applied as a scroll.
                if (changeY >= -120 && changeY <= 120)
                {
                    switch (e.Action)
                    {
                        // The first Move only arms panning, or uses up a pending skip; after that,
                        // each Move scrolls the vertical view by the finger's vertical delta.
                        case MotionEventActions.Move:
                            if (started)
                            {
                                verticalScrollView.ScrollBy(0, changeY);
                            }
                            else if (ignoreMoveCount > 0)
                            {
                                ignoreMoveCount--;
                            }
                            else
                            {
                                started = true;
                            }
                            break;
                        case MotionEventActions.Up:
                            ignoreMoveCount = 1;
                            started = false;
                            break;
                        // Two Down events within 300 ms count as a double tap. The zoom command
                        // then runs with SelectedIndex -1, the binder's flag keeps the following
                        // confirmed tap from toggling overlays, and the current page's views are
                        // recovered.
                        case MotionEventActions.Down:
                            DateTime nowTimeTapped = DateTime.Now;
                            if (lastTimeTapped != null)
                            {
                                if ((DateTime)lastTimeTapped + TimeSpan.FromMilliseconds(300) >= nowTimeTapped)
                                {
                                    boundItem.hadJustDoubleTapped = true;
                                    PostViewModel.ZoomParameters parameters = new PostViewModel.ZoomParameters() { SelectedIndex = -1 };
                                    if (viewModel.Zoom.CanExecute(parameters))
                                    {
                                        viewModel.Zoom.Execute(parameters);
                                    }
                                    PostViewModelBinder binding = boundItem;
                                    PostsFlipViewerAdapter.Binding t = binding.postsFlipViewerAdapter.GetBinding(binding.postViewModel.SelectedIndex);
                                    t?.RecoverViews();
                                }
                            }
                            lastTimeTapped = nowTimeTapped;
                            break;
                    }
                }
                
                // Taps reach the shared detector only while a view model is bound, so after
                // Dispose no overlay toggling can run.
                if (boundItem?.IsBound ?? false)
                {
                    gestureDetector.OnTouchEvent(e);
                }
                return false;
            }
        }

        /// <summary>
        /// Changes the view model's zoom factor from pinch gestures; the view model recomputes the
        /// layout sizes, and the binder applies them through the ZoomLayout actions.
        /// </summary>
        [Register("boorunav.Droid.Binders.PostViewModelBinder_ZoomGestureListener")]
        class ZoomGestureListener : ScaleGestureDetector.SimpleOnScaleGestureListener
        {
            PostViewModel viewModel;
            public ZoomGestureListener(PostViewModel viewModel)
            {
                this.viewModel = viewModel;
            }
            public override bool OnScale(ScaleGestureDetector detector)
            {
                if (detector.ScaleFactor != 1)
                {
                    double zoomFactorToSet = viewModel.ZoomFactor;
                    // The pinch scale is raised to the power 1.32 so zooming responds faster than
                    // the fingers move. For example, a scale step of 1.1 multiplies the zoom
                    // factor by about 1.134. Returning true marks the step as used, so the
                    // detector measures the next factor from here.
                    zoomFactorToSet *= Math.Pow(detector.ScaleFactor, 1.32);
                    viewModel.UpdateZoomLayoutSizes(zoomFactorToSet);
                }
                return true;
            }
        }
        /// <summary>
        /// Unsubscribes first so each highlight animation ends only once, then clears the finished
        /// animation and leaves the message bar at its resting alpha of 0.8.
        /// </summary>
        private void Highlight_AnimationEnd(object sender, Android.Views.Animations.Animation.AnimationEndEventArgs e)
        {
            (sender as AlphaAnimation).AnimationEnd -= Highlight_AnimationEnd;
            llMessages.ClearAnimation();
            llMessages.Alpha = 0.8f;
        }
        /// <summary>
        /// Unknown property names are ignored. The name must not be null, because
        /// Dictionary.TryGetValue throws on a null key. A matching action is handed to
        /// Marshaller.MarshalTask with the activity instead of being invoked directly.
        /// </summary>
        private void PostViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (listeningPostViewModelProperties.TryGetValue(e.PropertyName, out var action))
            {
                Marshaller.MarshalTask(() => { action(this); }, activity);
            }
        }
        /// <summary>
        /// The guard fills the shared table only once per process, so adding a key here affects
        /// every binder. Each action reads the current model state instead of the event's value, so
        /// repeating an action is harmless.
        /// </summary>
        static void RegisterPostViewModelBindingsActions()
        {
            if (!listeningPostViewModelProperties.Any())
            {
                // The toolbar needs both the overlay toggle and ActionBarIsVisible. The message
                // bar also requires the current item not to be a video, so it does not cover the
                // media controls. For a video page, that page's own media bar and filler follow
                // the overlay toggle.
                listeningPostViewModelProperties.Add("DisplayMenuOverlays", (binder) => {
                    binder.toolbar.Visibility = 
                        binder.postViewModel.DisplayMenuOverlays && binder.postViewModel.ActionBarIsVisible ? ViewStates.Visible : ViewStates.Gone;
                    var paginatorVisibility = binder.postViewModel.ShowPaginator ? ViewStates.Visible : ViewStates.Gone;
                    var messagesVisibility = binder.postViewModel.HasOperationMessage && 
                        binder.postViewModel.DisplayMenuOverlays && 
                        !binder.CurrentIsVideoItem ? ViewStates.Visible : ViewStates.Gone;
                    PostsFlipViewerAdapter.Binding b = binder.postsFlipViewerAdapter.GetBinding(binder.postViewModel.SelectedIndex);
                    if(b != null && b.ImageDataItem.FullImage.IsOSCompatibleVideo)
                    {
                        if(binder.postViewModel.DisplayMenuOverlays)
                        {
                            b.llMediaPlayer.Visibility = ViewStates.Visible;
                            b.llFiller.Visibility = ViewStates.Visible;
                        } else
                        {
                            b.llMediaPlayer.Visibility = ViewStates.Gone;
                            b.llFiller.Visibility = ViewStates.Gone;
                        }
                    }
                    binder.rlPaginator.Visibility = paginatorVisibility;
                    binder.llMessages.Visibility = messagesVisibility;
                });
                // Shows or hides the paging viewer directly from the model's flag.
                listeningPostViewModelProperties.Add("FlipViewerIsVisible", (binding) => {
                    binding.flipViewer.Visibility = binding.postViewModel.FlipViewerIsVisible ? ViewStates.Visible : ViewStates.Gone;
                });
                // The pre-draw listener is added before the scroller becomes visible, so the saved
                // offsets are applied before its first frame.
                listeningPostViewModelProperties.Add("ZoomScrollViewerIsVisible", (binding) => {
                    if (binding.postViewModel.ZoomScrollViewerIsVisible)
                    {
                        binding.zoomHorizontalScrollView.ViewTreeObserver.AddOnPreDrawListener(new ZoomPreDrawListener(binding));
                    }
                    binding.zoomHorizontalScrollView.Visibility = binding.postViewModel.ZoomScrollViewerIsVisible ? ViewStates.Visible : ViewStates.Gone;
                });
                // Scrolling is posted so it runs after pending layout has sized the zoom content.
                // The IsBound check covers a binder disposed before the post runs.
                listeningPostViewModelProperties.Add("ZoomHorizontalOffset", (binding) => {
                    binding.zoomHorizontalScrollView.Post(() => {
                        if(!binding.IsBound) return;
                        binding.zoomHorizontalScrollView.ScrollTo(
                                (int)binding.postViewModel.ZoomHorizontalOffset,
                                (int)binding.postViewModel.ZoomVerticalOffset);
                    });
                });
                listeningPostViewModelProperties.Add("ZoomVerticalOffset", (binding) => {
                    binding.zoomVerticalScrollView.Post(() => {
                        if(!binding.IsBound) return;
                        binding.zoomVerticalScrollView.ScrollTo(
                                (int)binding.postViewModel.ZoomHorizontalOffset,
                                (int)binding.postViewModel.ZoomVerticalOffset);
                    });
                });
                // An intentional no-op; the ZoomImageDataItem action still calls it through the
                // table, so the key must exist.
                listeningPostViewModelProperties.Add("ZoomFactor", (binding) => {
                });
                // The write is skipped when the width is unchanged, because reassigning
                // LayoutParameters requests a new layout pass.
                listeningPostViewModelProperties.Add("ZoomLayoutWidth", (binding) => {
                    ViewGroup.LayoutParams p = binding.zoomFrameLayout.LayoutParameters;
                    if (p.Width == (int)binding.postViewModel.ZoomLayoutWidth)
                    {
                        return;
                    }
                    p.Width = (int)binding.postViewModel.ZoomLayoutWidth;
                    binding.zoomFrameLayout.LayoutParameters = p;
                });
                listeningPostViewModelProperties.Add("ZoomLayoutHeight", (binding) => {
                    ViewGroup.LayoutParams p = binding.zoomFrameLayout.LayoutParameters;
                    if (p.Height == (int)binding.postViewModel.ZoomLayoutHeight)
                    {
                        return;
                    }

                    p.Height = (int)binding.postViewModel.ZoomLayoutHeight;
                    binding.zoomFrameLayout.LayoutParameters = p;
                });
                // Item1 to Item4 are left, top, right and bottom margins. Nothing is written when
                // all four already match, again to avoid a redundant layout request.
                listeningPostViewModelProperties.Add("ZoomMargins", (binding) => {
                    LinearLayout.LayoutParams p = (LinearLayout.LayoutParams)binding.zoomFrameLayout.LayoutParameters;
                    if(p.LeftMargin             == (int)binding.postViewModel.ZoomMargins.Item1 &&
                        p.TopMargin             == (int)binding.postViewModel.ZoomMargins.Item2 &&
                        p.RightMargin           == (int)binding.postViewModel.ZoomMargins.Item3 &&
                        p.BottomMargin          == (int)binding.postViewModel.ZoomMargins.Item4)
                    {
                        return;
                    }

                    p.SetMargins(
                            (int)binding.postViewModel.ZoomMargins.Item1,
                            (int)binding.postViewModel.ZoomMargins.Item2,
                            (int)binding.postViewModel.ZoomMargins.Item3,
                            (int)binding.postViewModel.ZoomMargins.Item4);
                    binding.zoomFrameLayout.LayoutParameters = p;
                });
                // Switching the zoom item rewires the layer listeners first, and then runs the
                // ZoomFactor action for a non-null item.
                listeningPostViewModelProperties.Add("ZoomImageDataItem", (binding) => {
                    binding.SwitchZoomImage(binding.postViewModel?.ZoomImageDataItem);
                    if (binding.postViewModel?.ZoomImageDataItem != null)
                    {
                        listeningPostViewModelProperties["ZoomFactor"](binding);
                    }
                });
                // The badge text comes from the global download summary, not from the view model;
                // the event only signals when to refresh it.
                listeningPostViewModelProperties.Add("ShortestSummaryText", (binding) => {
                    if (binding.CheckActiveDownloadsItemBadge == null) return;
                    binding.CheckActiveDownloadsItemBadge.Text = DownloadManager.DownloadsSummary.ShortestSummaryText;
                });
                // The check is on the badge, but what changes is the visibility of the whole
                // check-downloads menu item.
                listeningPostViewModelProperties.Add("DownloadTextIsVisible", (binding) => {
                    if (binding.CheckActiveDownloadsItemBadge == null) return;
                    binding.CheckActiveDownloadsItem.SetVisible(binding.postViewModel.DownloadTextIsVisible);
                });
                // When the toolbar shows, the paginator is only ever made visible here, never
                // hidden. The message bar shows only while a message exists and zoom is off. When
                // the toolbar hides, all three are hidden.
                listeningPostViewModelProperties.Add("ActionBarIsVisible", (binding) => {
                    if (binding.postViewModel.ActionBarIsVisible && binding.postViewModel.DisplayMenuOverlays)
                    {
                        binding.toolbar.Visibility = ViewStates.Visible;
                        if (binding.postViewModel.ShowPaginator)
                        {
                            binding.rlPaginator.Visibility = ViewStates.Visible;
                        }
                        binding.llMessages.Visibility = (binding.postViewModel.HasOperationMessage && !binding.postViewModel.ZoomScrollViewerIsVisible) ?
                            ViewStates.Visible : ViewStates.Gone;
                    } else
                    {
                        binding.toolbar.Visibility = ViewStates.Gone;
                        binding.rlPaginator.Visibility = ViewStates.Gone;
                        binding.llMessages.Visibility = ViewStates.Gone;
                    }
                });
                // Kept as a no-op key, because the FavoriteItem setter indexes it and would throw
                // KeyNotFoundException without it.
                listeningPostViewModelProperties.Add("FavoriteButtonIsEnabled", (binding) => {
                });
                // All three favorite items must be assigned. With the favorite button setting on,
                // one button is dimmed to alpha 160 when favorited and is full (255) otherwise;
                // with it off, the alternate favorite and unfavorite items swap visibility.
                listeningPostViewModelProperties.Add("IsFavorited", (binding) => {
                    if (binding.FavoriteItem != null && binding.FavoriteItemAlt != null && binding.UnfavoriteItemAlt != null)
                    {
                        if (State.SettingsSet.DeviceSettings.ShowFavoriteButton)
                        {
                            binding.FavoriteItemIcon.Alpha = !binding.postViewModel.IsFavorited ? 255 : 160;
                        }
                        else
                        {
                            binding.FavoriteItemAlt.SetVisible(!binding.postViewModel.IsFavorited);
                            binding.UnfavoriteItemAlt.SetVisible(binding.postViewModel.IsFavorited);
                        }
                    }
                });
                // Disabled downloads show at alpha 160 instead of 255, matching the favorite
                // dimming.
                listeningPostViewModelProperties.Add("DownloadButtonIsEnabled", (binding) => {
                    if (binding.DownloadItem != null)
                    {
                        binding.DownloadItem.SetEnabled(binding.postViewModel.DownloadButtonIsEnabled);
                        binding.DownloadItemIcon.Alpha = binding.postViewModel.DownloadButtonIsEnabled ? 255 : 160;
                    }
                });
                listeningPostViewModelProperties.Add("ShowPaginator", (binding) => {
                    var paginator = binding.rlPaginator;
                    var model = binding.postViewModel;
                    paginator.Visibility = model.ShowPaginator ? ViewStates.Visible : ViewStates.Gone;
                });
                // The bar width comes from the narrowest measured status text width seen so far,
                // stored in a static GalleryViewModel field shared across screens. Widths of 0, as
                // before measurement, are not recorded. The remaining part takes whatever width
                // the progress part leaves, so the two always add up to the total.
                listeningPostViewModelProperties.Add("PaginatorProgress", (binding) => {
                    TextView tv = binding.tvPaginatorStatus;
                    View progress = binding.vPaginatorProgress;
                    View remaining = binding.vPaginatorRemaining;
                    var model = binding.postViewModel;
                    var width = tv.MeasuredWidth;
                    if(width > 0)
                    {
                        if(GalleryViewModel.MinKnownPaginatorStatusTextWidth == 0 || width < GalleryViewModel.MinKnownPaginatorStatusTextWidth)
                        {
                            GalleryViewModel.MinKnownPaginatorStatusTextWidth = width;
                        }
                    }
                    // Uses 70% of the known text width, with a 100 px minimum. For example, a
                    // smallest width of 300 gives 210 px, while an unmeasured width of 0 gives 70
                    // px.
                    var totalWidth = Math.Max(100, GalleryViewModel.MinKnownPaginatorStatusTextWidth) * 0.7;
                    progress.LayoutParameters.Width = (int)ScaleHelper.GetLinearScaledValueToTarget((0, model.PaginatorProgress, 100), (0, totalWidth));
                    remaining.LayoutParameters.Width = (int)(totalWidth - progress.LayoutParameters.Width);
                });
                listeningPostViewModelProperties.Add("PaginatorStatus", (binding) => {
                    TextView tv = binding.tvPaginatorStatus;
                    var model = binding.postViewModel;
                    tv.Text = model.PaginatorStatus;
                    
                });
                // Chooses an icon resource for each content type and loads it through Glide.
                // Unknown and unlisted types share the download file icon.
                listeningPostViewModelProperties.Add("ContentType", (binding) => {
                    ImageView imageView = binding.ivContentType;
                    var model = binding.postViewModel;
                    switch (model.ContentType)
                    {
                        case SimplifiedContentType.Video:
                            Glide.With(binding.ivContentType).Load(Resource.Drawable.file_video_duotone).Into(binding.ivContentType);
                            break;
                        case SimplifiedContentType.Gif:
                            Glide.With(binding.ivContentType).Load(Resource.Drawable.file_image_duotone).Into(binding.ivContentType);
                            break;
                        case SimplifiedContentType.Image:
                            Glide.With(binding.ivContentType).Load(Resource.Drawable.file_duotone).Into(binding.ivContentType);
                            break;
                        default:
                        case SimplifiedContentType.Unknown:
                            Glide.With(binding.ivContentType).Load(Resource.Drawable.file_download_duotone).Into(binding.ivContentType);
                            break;
                    }
                });
                listeningPostViewModelProperties.Add("ContentTypeText", (binding) => {
                    TextView tv = binding.tvContentType;
                    var model = binding.postViewModel;
                    tv.Text = model.ContentTypeText;
                });
                // The same horizontal padding goes on both sides of the paginator and the message
                // bar, so the two stay aligned.
                listeningPostViewModelProperties.Add("PaginatorOffset", (binding) => {
                    var paginator = binding.rlPaginator;
                    var messages = binding.llMessages;
                    var model = binding.postViewModel;
                    paginator.SetPadding(model.PaginatorOffset, paginator.PaddingTop, model.PaginatorOffset, paginator.PaddingBottom);
                    messages.SetPadding(model.PaginatorOffset, messages.PaddingTop, model.PaginatorOffset, messages.PaddingBottom);
                });
                // The IsBound guard covers actions that were marshalled before Dispose but run
                // after it.
                listeningPostViewModelProperties.Add("OperationMessage", (binding) => {
                    if (!binding.IsBound) return;
                    TextView tv = binding.tvOperationMessage;
                    var model = binding.postViewModel;
                    tv.Text = model.OperationMessage;
                });
                // The message bar is visible only when a message exists, overlays are shown and
                // zoom is off. A visibility change first clears the running highlight animation.
                listeningPostViewModelProperties.Add("HasOperationMessage", (binding) => {
                    if (!binding.IsBound) return;
                    var layout = binding.llMessages;
                    var model = binding.postViewModel;
                    var newVisibility = model.HasOperationMessage && model.DisplayMenuOverlays && !model.ZoomScrollViewerIsVisible ? ViewStates.Visible : ViewStates.Gone;
                    if(newVisibility != layout.Visibility)
                    {
                        layout.ClearAnimation();
                    }
                    layout.Visibility = newVisibility;

                    // With a favorite or download message active, that menu icon is multiplied by
                    // the warning or danger color; otherwise it is redrawn with SrcIn in the
                    // default action color at the viewer button alpha. Both branches sit inside
                    // the FavoriteItem check, so the download icon is updated only when the
                    // favorite item exists.
                    if (binding.FavoriteItem != null)
                    {
                        if (model.HasOperationMessage && model.OperationMessageIcon == PostViewModel.OperationMessageIconOption.Favorite)
                        {
                            switch (model.OperationMessageColor)
                            {
                                case PostViewModel.OperationMessageColorOption.Warning:
                                    if (binding.FavoriteItem != null)
                                    {
                                        binding.FavoriteItem.Icon.SetColorFilter(new PorterDuffColorFilter(ThemeManager.CurrentTheme.WarningColor, PorterDuff.Mode.Multiply));
                                    }
                                    break;
                                case PostViewModel.OperationMessageColorOption.Error:                        
                                    if (binding.FavoriteItem != null)
                                    {
                                        binding.FavoriteItem.Icon.SetColorFilter(new PorterDuffColorFilter(ThemeManager.CurrentTheme.DangerColor, PorterDuff.Mode.Multiply));
                                    }
                                    break;
                                default:
                                case PostViewModel.OperationMessageColorOption.White:
                                case PostViewModel.OperationMessageColorOption.Confirmed:
                                    if (binding.FavoriteItem != null)
                                    {
                                        binding.FavoriteItem.Icon.SetColorFilter(new PorterDuffColorFilter(
                                            ThemeManager.CurrentTheme.DefaultActionIconColor.SetAlpha(ThemeManager.CurrentTheme.ImageViewerButtonsAlpha),
                                            PorterDuff.Mode.SrcIn));
                                    }
                                    break;
                            }
                        } else
                        {
                            binding.FavoriteItem.Icon.SetColorFilter(new PorterDuffColorFilter(
                                ThemeManager.CurrentTheme.DefaultActionIconColor.SetAlpha(ThemeManager.CurrentTheme.ImageViewerButtonsAlpha),
                                PorterDuff.Mode.SrcIn));
                        }

                        if (model.HasOperationMessage && model.OperationMessageIcon == PostViewModel.OperationMessageIconOption.Download)
                        {
                            switch (model.OperationMessageColor)
                            {
                                case PostViewModel.OperationMessageColorOption.Warning:
                                    if (binding.DownloadItem != null)
                                    {
                                        binding.DownloadItem.Icon.SetColorFilter(new PorterDuffColorFilter(ThemeManager.CurrentTheme.WarningColor, PorterDuff.Mode.Multiply));
                                    }
                                    break;
                                case PostViewModel.OperationMessageColorOption.Error:
                                    if (binding.DownloadItem != null)
                                    {
                                        binding.DownloadItem.Icon.SetColorFilter(new PorterDuffColorFilter(ThemeManager.CurrentTheme.DangerColor, PorterDuff.Mode.Multiply));
                                    }
                                    break;
                                default:
                                case PostViewModel.OperationMessageColorOption.White:
                                case PostViewModel.OperationMessageColorOption.Confirmed:
                                    if (binding.DownloadItem != null)
                                    {
                                        binding.DownloadItem.Icon.SetColorFilter(new PorterDuffColorFilter(
                                            ThemeManager.CurrentTheme.DefaultActionIconColor.SetAlpha(ThemeManager.CurrentTheme.ImageViewerButtonsAlpha),
                                            PorterDuff.Mode.SrcIn));
                                    }
                                    break;
                            }
                        }
                        else
                        {
                            binding.DownloadItem.Icon.SetColorFilter(new PorterDuffColorFilter(
                                    ThemeManager.CurrentTheme.DefaultActionIconColor.SetAlpha(ThemeManager.CurrentTheme.ImageViewerButtonsAlpha),
                                    PorterDuff.Mode.SrcIn));
                        }
                    }
                });
                // An Error message shows only the warning triangle. Otherwise the download or
                // favorite glyph matching OperationMessageIcon is shown. Each visibility is
                // compared before it is assigned, so unchanged icons are not rewritten.
                listeningPostViewModelProperties.Add("OperationMessageIcon", (binding) => {
                    if (!binding.IsBound) return;
                    var layout = binding.llMessages;
                    var ivDownloading = binding.ivDownloading;
                    var ivFavoriting = binding.ivFavoriting;
                    var ivWarning = binding.ivWarning;
                    var model = binding.postViewModel;
                    if(model.OperationMessageColor != PostViewModel.OperationMessageColorOption.Error)
                    {
                        if (ivDownloading.Visibility != (model.OperationMessageIcon == PostViewModel.OperationMessageIconOption.Download ? ViewStates.Visible : ViewStates.Gone))
                        {
                            ivDownloading.Visibility = model.OperationMessageColor != PostViewModel.OperationMessageColorOption.Error && model.OperationMessageIcon == PostViewModel.OperationMessageIconOption.Download ?
                                ViewStates.Visible : ViewStates.Gone;
                        }
                    }

                    if ((ivFavoriting.Visibility != (model.OperationMessageColor != PostViewModel.OperationMessageColorOption.Error && model.OperationMessageIcon == PostViewModel.OperationMessageIconOption.Favorite ? ViewStates.Visible : ViewStates.Gone)))
                    {
                        ivFavoriting.Visibility = model.OperationMessageColor != PostViewModel.OperationMessageColorOption.Error && model.OperationMessageIcon == PostViewModel.OperationMessageIconOption.Favorite ?
                            ViewStates.Visible : ViewStates.Gone;
                    }

                    if ((ivWarning.Visibility != (model.OperationMessageColor == PostViewModel.OperationMessageColorOption.Error ? ViewStates.Visible : ViewStates.Gone)))
                    {
                        ivWarning.Visibility = model.OperationMessageColor == PostViewModel.OperationMessageColorOption.Error ? ViewStates.Visible : ViewStates.Gone;
                    }
                });
                // Rebuilds the three message icons with tints for the new color. The menu icon
                // matching the message type is then colored with SrcIn (warning or danger color,
                // or the default color for others), and the other icon is reset to the default.
                listeningPostViewModelProperties.Add("OperationMessageColor", (binding) => {
                    if (!binding.IsBound) return;
                    var layout = binding.llMessages;
                    var ivDownloading = binding.ivDownloading;
                    var ivFavoriting = binding.ivFavoriting;
                    var ivWarning = binding.ivWarning;
                    var tv = binding.tvOperationMessage;
                    var model = binding.postViewModel;
                    ivDownloading.SetImageDrawable(binding.OperationDownloadIcon);
                    ivFavoriting.SetImageDrawable(binding.OperationFavoriteIcon);
                    ivWarning.SetImageDrawable(binding.OperationWarningIcon);

                    if (model.OperationMessageIcon != PostViewModel.OperationMessageIconOption.Favorite)
                    {
                        if (binding.FavoriteItem != null)
                        {
                            binding.FavoriteItem.Icon.SetColorFilter(new PorterDuffColorFilter(ThemeManager.CurrentTheme.DefaultActionIconColor.SetAlpha(ThemeManager.CurrentTheme.ImageViewerButtonsAlpha), PorterDuff.Mode.SrcIn));
                        }
                    } else
                    {
                        switch (model.OperationMessageColor)
                        {
                            case PostViewModel.OperationMessageColorOption.Warning:
                                if (binding.FavoriteItem != null)
                                {
                                    binding.FavoriteItem.Icon.SetColorFilter(new PorterDuffColorFilter(ThemeManager.CurrentTheme.WarningColor, PorterDuff.Mode.SrcIn));
                                }
                                break;
                            case PostViewModel.OperationMessageColorOption.Error:
                                if (binding.FavoriteItem != null)
                                {
                                    binding.FavoriteItem.Icon.SetColorFilter(new PorterDuffColorFilter(ThemeManager.CurrentTheme.DangerColor, PorterDuff.Mode.SrcIn));
                                }
                                break;
                            default:
                            case PostViewModel.OperationMessageColorOption.White:
                            case PostViewModel.OperationMessageColorOption.Confirmed:
                                if (binding.FavoriteItem != null)
                                {
                                    binding.FavoriteItem.Icon.SetColorFilter(new PorterDuffColorFilter(
                                        ThemeManager.CurrentTheme.DefaultActionIconColor.SetAlpha(ThemeManager.CurrentTheme.ImageViewerButtonsAlpha),
                                        PorterDuff.Mode.SrcIn));
                                }
                                break;
                        }
                        
                    }

                    if (model.OperationMessageIcon != PostViewModel.OperationMessageIconOption.Download)
                    {
                        if (binding.DownloadItem != null)
                        {
                            binding.DownloadItem.Icon.SetColorFilter(new PorterDuffColorFilter(ThemeManager.CurrentTheme.DefaultActionIconColor.SetAlpha(ThemeManager.CurrentTheme.ImageViewerButtonsAlpha), PorterDuff.Mode.SrcIn));
                        }
                    }
                    else
                    {
                        switch (model.OperationMessageColor)
                        {
                            case PostViewModel.OperationMessageColorOption.Warning:
                                if (binding.DownloadItem != null)
                                {
                                    binding.DownloadItem.Icon.SetColorFilter(new PorterDuffColorFilter(ThemeManager.CurrentTheme.WarningColor, PorterDuff.Mode.SrcIn));
                                }
                                break;
                            case PostViewModel.OperationMessageColorOption.Error:
                                if (binding.DownloadItem != null)
                                {
                                    binding.DownloadItem.Icon.SetColorFilter(new PorterDuffColorFilter(ThemeManager.CurrentTheme.DangerColor, PorterDuff.Mode.SrcIn));
                                }
                                break;
                            default:
                            case PostViewModel.OperationMessageColorOption.White:
                            case PostViewModel.OperationMessageColorOption.Confirmed:
                                if (binding.DownloadItem != null)
                                {
                                    binding.DownloadItem.Icon.SetColorFilter(new PorterDuffColorFilter(
                                        ThemeManager.CurrentTheme.DefaultActionIconColor.SetAlpha(ThemeManager.CurrentTheme.ImageViewerButtonsAlpha),
                                        PorterDuff.Mode.SrcIn));
                                }
                                break;
                        }
                        
                    }

                    // The text color follows the same mapping as the icons: Warning gives the
                    // warning color, Error and Confirmed give the danger color, and anything else
                    // gives white.
                    switch (model.OperationMessageColor)
                    {
                        case PostViewModel.OperationMessageColorOption.Warning:
                            tv.SetTextColor(ThemeManager.CurrentTheme.WarningColor);
                            break;
                        case PostViewModel.OperationMessageColorOption.Error:
                        case PostViewModel.OperationMessageColorOption.Confirmed:
                            tv.SetTextColor(ThemeManager.CurrentTheme.DangerColor);
                            break;
                        default:
                        case PostViewModel.OperationMessageColorOption.White:
                            tv.SetTextColor(ThemeManager.CurrentTheme.WhiteColor);
                            break;
                    }

                });
                // A flash that runs each time a new message is raised while one is showing. The
                // bar's TransitionDrawable background jumps to its second layer and fades back
                // over 500 ms, while the alpha animates from 0.91 to 0.8. The background must be a
                // TransitionDrawable, or the cast throws InvalidCastException.
                listeningPostViewModelProperties.Add("OperationMessageGen", (binding) => {
                    if (!binding.IsBound) return;
                    var layout = binding.llMessages;
                    var model = binding.postViewModel;
                    if (!model.HasOperationMessage)
                    {
                        return;
                    }
                    TransitionDrawable colorChange = (TransitionDrawable)layout.Background;
                    colorChange.StartTransition(0);
                    colorChange.ReverseTransition(500);

                    AlphaAnimation anim = new AlphaAnimation(0.91f, 0.8f);
                    anim.Duration = 500;
                    anim.FillAfter = true;
                    // The end handler removes itself and pins the alpha at 0.8 once the animation
                    // is cleared.
                    anim.AnimationEnd += binding.Highlight_AnimationEnd;

                    layout.ClearAnimation();
                    layout.Alpha = 1f;
                    layout.StartAnimation(anim);
                });
            }
        }

        /// <summary>
        /// Swaps the image layers the zoom view listens to: it detaches the old handlers, picks the
        /// new layers, attaches handlers and replays every action of each new layer to load its
        /// current image. Passing null leaves all three unset, which Dispose relies on.
        /// </summary>
        void SwitchZoomImage(ImageDataItem zoomImageDataItem)
        {
            if (ZoomThumbnailData != null)
            {
                ZoomThumbnailData.PropertyChanged -= ZoomThumbnailData_PropertyChanged;
            }
            if (ZoomMediumImageData != null)
            {
                ZoomMediumImageData.PropertyChanged -= ZoomMediumImageData_PropertyChanged;
            }
            if (ZoomZoomImageData != null)
            {
                ZoomZoomImageData.PropertyChanged -= ZoomZoomImageData_PropertyChanged;
            }
            if (zoomImageDataItem == null)
            {
                ZoomThumbnailData = null;
                ZoomMediumImageData = null;
                ZoomZoomImageData = null;
            }
            else
            {
                // Layers that repeat one another are left out. If the thumbnail and medium image
                // are the same object and the zoom image is not animated, no thumbnail layer is
                // used; if the medium and zoom images are the same object, no medium layer is
                // used. The zoom layer is always set.
                ZoomThumbnailData = ((zoomImageDataItem.Thumbnail == zoomImageDataItem.MediumImage) &&
                    !zoomImageDataItem.ZoomImage.IsAnimated) ?
                    null : zoomImageDataItem.Thumbnail;
                ZoomMediumImageData = (zoomImageDataItem.MediumImage == zoomImageDataItem.ZoomImage) ?
                    null : zoomImageDataItem.MediumImage;
                ZoomZoomImageData = zoomImageDataItem.ZoomImage;
            }
            if (ZoomThumbnailData != null)
            {
                ZoomThumbnailData.PropertyChanged += ZoomThumbnailData_PropertyChanged;
                foreach (var o in listeningZoomThumbnailDataProperties)
                {
                    o.Value(this);
                }
            }
            if (ZoomMediumImageData != null)
            {
                ZoomMediumImageData.PropertyChanged += ZoomMediumImageData_PropertyChanged;
                foreach (var o in listeningZoomMediumImageDataProperties)
                {
                    o.Value(this);
                }
            }
            if (ZoomZoomImageData != null)
            {
                ZoomZoomImageData.PropertyChanged += ZoomZoomImageData_PropertyChanged;
                foreach (var o in listeningZoomZoomImageDataProperties)
                {
                    o.Value(this);
                }
            }
        }

        /// <summary>
        /// Uses the same lookup-and-marshal pattern as the post model handler, against the
        /// thumbnail table.
        /// </summary>
        private void ZoomThumbnailData_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (listeningZoomThumbnailDataProperties.TryGetValue(e.PropertyName, out var action))
            {
                Marshaller.MarshalTask(() => { action(this); }, activity);
            }
        }

        static void RegisterZoomThumbnailDataBindingsActions()
        {
            if (!listeningZoomThumbnailDataProperties.Any())
            {
                // Glide-handled thumbnails load when the bitmap is enabled and are cleared from
                // the view when it is disabled; BooruNav-handled ones are ignored here.
                listeningZoomThumbnailDataProperties.Add("BitmapEnabled", (binding) => {
                    switch(binding.ZoomThumbnailData?.DisplayHandler)
                    {
                        default:
                        case DisplayHandler.BooruNav:
                            break;
                        case DisplayHandler.Glide:
                            if(binding.ZoomThumbnailData.BitmapEnabled)
                            {
                                State.BooruAPIHandler?.GetGlideImageRequestTo(binding.ZoomThumbnailData, Glide.With(binding.zoomThumbnailDataView))
                                    .Into(binding.zoomThumbnailDataView);
                            } else
                            {
                                Glide.With(binding.context).Clear(binding.zoomThumbnailDataView);
                            }
                            break;
                    }
                });
                // BooruNav-handled thumbnails deliver a Bitmap, which is placed straight into the
                // view; Glide layers ignore this property.
                listeningZoomThumbnailDataProperties.Add("Bitmap", (binding) => {
                    switch (binding.ZoomThumbnailData?.DisplayHandler)
                    {
                        case DisplayHandler.BooruNav:
                            binding.zoomThumbnailDataView.SetImageBitmap(binding.ZoomThumbnailData.Bitmap);
                            break;
                        default:
                        case DisplayHandler.Glide:
                            break;
                    }
                });
            }
        }

        private void ZoomMediumImageData_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (listeningZoomMediumImageDataProperties.TryGetValue(e.PropertyName, out var action))
            {
                Marshaller.MarshalTask(() => { action(this); }, activity);
            }
        }

        static void RegisterZoomMediumImageDataBindingsActions()
        {
            if (!listeningZoomMediumImageDataProperties.Any())
            {
                // The medium layer loads through Glide, sized to its decode dimensions, unless the
                // zoom image is animated. In that case, or when disabled, the loading overlay
                // returns and the view is cleared.
                listeningZoomMediumImageDataProperties.Add("BitmapEnabled", (binding) => {
                    switch (binding.ZoomMediumImageData?.DisplayHandler)
                    {
                        default:
                        case DisplayHandler.BooruNav:
                            break;
                        case DisplayHandler.Glide:
                            if (binding.ZoomMediumImageData.BitmapEnabled && !binding.ZoomZoomImageData.IsAnimated)
                            {
                                State.BooruAPIHandler?.GetGlideImageRequestTo(binding.ZoomMediumImageData, Glide.With(binding.zoomMediumImageDataView))
                                    .Listener(ElementCache.GetSharedOrStoreNewElement<GlideMediumOrZoomImageLoadedListener>().BindTo(binding))
                                    .Apply(RequestOptions.OverrideOf((int)binding.ZoomMediumImageData.DecodeWidth, (int)binding.ZoomMediumImageData.DecodeHeight))
                                    .Into(binding.zoomMediumImageDataView);
                            } else
                            {
                                binding.zoomOverlay.Visibility = ViewStates.Visible;
                                Glide.With(binding.context).Clear(binding.zoomMediumImageDataView);
                            }
                            break;
                    }
                });
                // For BooruNav images, the loading overlay shows only while neither the medium nor
                // the zoom bitmap exists; either one hides it.
                listeningZoomMediumImageDataProperties.Add("Bitmap", (binding) => {
                    switch (binding.ZoomMediumImageData?.DisplayHandler)
                    {
                        case DisplayHandler.BooruNav:
                            binding.zoomOverlay.Visibility = (binding.ZoomMediumImageData?.Bitmap == null && binding.ZoomZoomImageData?.Bitmap == null) ? ViewStates.Visible : ViewStates.Gone;
                            binding.zoomMediumImageDataView.SetImageBitmap(binding.ZoomMediumImageData.Bitmap);
                            break;
                        default:
                        case DisplayHandler.Glide:
                            break;
                    }
                });
            }
        }

        private void ZoomZoomImageData_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (listeningZoomZoomImageDataProperties.TryGetValue(e.PropertyName, out var action))
            {
                Marshaller.MarshalTask(() => { action(this); }, activity);
            }
        }

        static void RegisterZoomZoomImageDataBindingsActions()
        {
            if (!listeningZoomZoomImageDataProperties.Any())
            {
                // Enabling the zoom layer starts the full Glide load with ARGB_8888 and its decode
                // size. Disabling it makes every lower layer and the overlay visible again, then
                // clears the zoom view.
                listeningZoomZoomImageDataProperties.Add("BitmapEnabled", (binding) => {
                    switch (binding.ZoomZoomImageData?.DisplayHandler)
                    {
                        default:
                        case DisplayHandler.BooruNav:
                            break;
                        case DisplayHandler.Glide:
                            if (binding.ZoomZoomImageData.BitmapEnabled)
                            {
                                State.BooruAPIHandler?.GetGlideImageRequestTo(binding.ZoomZoomImageData, Glide.With(binding.zoomZoomImageDataView))
                                    .Listener(ElementCache.GetSharedOrStoreNewElement<GlideMediumOrZoomImageLoadedListener>().BindTo(binding))
                                    .Apply(RequestOptions.FormatOf(DecodeFormat.PreferArgb8888))
                                    .Apply(RequestOptions.OverrideOf((int)binding.ZoomZoomImageData.DecodeWidth, (int)binding.ZoomZoomImageData.DecodeHeight))
                                    .Into(binding.zoomZoomImageDataView);
                            } else
                            {
                                binding.zoomThumbnailDataView.Visibility = ViewStates.Visible;
                                binding.zoomMediumImageDataView.Visibility = ViewStates.Visible;
                                binding.zoomZoomImageDataView.Visibility = ViewStates.Visible;
                                binding.zoomOverlay.Visibility = ViewStates.Visible;
                                Glide.With(binding.context).Clear(binding.zoomZoomImageDataView);
                            }
                            break;
                    }
                });
                // Shows the zoom bitmap as a drawable with filtering and anti-aliasing off, so
                // upscaled pixels stay sharp instead of blurred. A null bitmap sets a null
                // drawable, which empties the layer.
                listeningZoomZoomImageDataProperties.Add("Bitmap", (binding) => {
                    switch (binding.ZoomZoomImageData?.DisplayHandler)
                    {
                        case DisplayHandler.BooruNav:
                            binding.zoomOverlay.Visibility = (binding.ZoomMediumImageData?.Bitmap == null && binding.ZoomZoomImageData?.Bitmap == null) ? ViewStates.Visible : ViewStates.Gone;
                            BitmapDrawable d = null;
                            if (binding.ZoomZoomImageData?.Bitmap != null)
                            {
                                d = new BitmapDrawable(binding.ZoomZoomImageData.Bitmap);
                                d.SetFilterBitmap(false);
                                d.SetAntiAlias(false);
                            }
                            binding.zoomZoomImageDataView.SetImageDrawable(d);
                            break;
                        default:
                        case DisplayHandler.Glide:
                            break;
                    }
                });
            }
        }

        /// <summary>
        /// Runs once, guarded by destroyed. The video surface and zoom-layer handlers are removed
        /// while their fields are still set, the model handler is detached before postViewModel is
        /// cleared, and then every view and menu reference is released. Clearing postViewModel
        /// makes IsBound false, which the posted and marshalled actions check.
        /// </summary>
        public void Dispose()
        {
            if (!destroyed)
            {
                DisposeVideoView();
                SwitchZoomImage(null);
                postViewModel.PropertyChanged -= PostViewModel_PropertyChanged;
                GCHelper.DisposeAndSetNull(ref zoomThumbnailDataView);
                GCHelper.DisposeAndSetNull(ref zoomMediumImageDataView);
                GCHelper.DisposeAndSetNull(ref zoomZoomImageDataView);
                GCHelper.DisposeAndSetNull(ref zoomFrameLayout);
                GCHelper.DisposeAndSetNull(ref zoomOverlay);
                GCHelper.DisposeAndSetNull(ref gestureDetector);
                GCHelper.DisposeAndSetNull(ref postsFlipViewerAdapter);
                GCHelper.DisposeAndSetNull(ref preparedForPlayback, false);
                GCHelper.DisposeAndSetNull(ref scaleGestureDetector);
                GCHelper.DisposeAndSetNull(ref llMediaPlayer);
                GCHelper.DisposeAndSetNull(ref btnSound);
                GCHelper.DisposeAndSetNull(ref btnMute);
                GCHelper.DisposeAndSetNull(ref btnBackward);
                GCHelper.DisposeAndSetNull(ref btnPause);
                GCHelper.DisposeAndSetNull(ref btnPlay);
                GCHelper.DisposeAndSetNull(ref btnForward);
                GCHelper.DisposeAndSetNull(ref tvCurrent);
                GCHelper.DisposeAndSetNull(ref sbCurrent);
                GCHelper.DisposeAndSetNull(ref tvEnd);
                GCHelper.DisposeAndSetNull(ref llMessages);
                GCHelper.DisposeAndSetNull(ref ivDownloading);
                GCHelper.DisposeAndSetNull(ref ivFavoriting);
                GCHelper.DisposeAndSetNull(ref ivWarning);
                GCHelper.DisposeAndSetNull(ref tvOperationMessage);
                GCHelper.DisposeAndSetNull(ref llFiller);
                GCHelper.DisposeAndSetNull(ref rlPaginator);
                GCHelper.DisposeAndSetNull(ref ivContentType);
                GCHelper.DisposeAndSetNull(ref tvContentType);
                GCHelper.DisposeAndSetNull(ref vPaginatorProgress);
                GCHelper.DisposeAndSetNull(ref vPaginatorRemaining);
                GCHelper.DisposeAndSetNull(ref tvPaginatorStatus);
                checkActiveDownloadsItem = null;
                downloadItem = null;
                viewTagsItem = null;
                moreOptionsItem = null;
                activity = null;
                context = null;
                toolbar = null;
                favoriteItem = null;
                favoriteItemAlt = null;
                unfavoriteItem = null;
                unfavoriteItemAlt = null;
                downloadItem = null;
                rootLayout = null;
                zoomLinearLayout = null;
                flipViewer = null;
                zoomHorizontalScrollView = null;
                zoomVerticalScrollView = null;
                zoomThumbnailDataView = null;
                postViewModel = null;
                previousVideoItem = null;
                destroyed = true;
            }
        }

        /// <summary>
        /// If Dispose was never called, the finalizer runs the same release steps.
        /// </summary>
        ~PostViewModelBinder()
        {
            if (!destroyed)
            {
                Dispose();
            }
        }

        /// <summary>
        /// Does the same as the listener's double-tap path: it marks the tap, runs the zoom command
        /// with SelectedIndex -1, and re-runs page selection for the current index so views and
        /// video preparation refresh.
        /// </summary>
        private void GestureDetector_DoubleTap(object sender, GestureDetector.DoubleTapEventArgs e)
        {
            hadJustDoubleTapped = true;
            PostViewModel.ZoomParameters parameters = new PostViewModel.ZoomParameters() { SelectedIndex = -1 };
            if (postViewModel.Zoom.CanExecute(parameters))
            {
                postViewModel.Zoom.Execute(parameters);
            }
            FlipViewer_PageSelected(this, new ViewPager.PageSelectedEventArgs(postViewModel.SelectedIndex));
        }

        /// <summary>
        /// These two are exact opposites: the binder can be used only when the frame and all three
        /// image layers exist, and Instantiate builds them only when any one is missing.
        /// </summary>
        public bool CanBeUsed() => zoomFrameLayout != null && zoomThumbnailDataView != null && zoomMediumImageDataView != null && zoomZoomImageDataView != null;
        public bool NeedsView() => zoomFrameLayout == null || zoomThumbnailDataView == null || zoomMediumImageDataView == null || zoomZoomImageDataView == null;
    }
}
