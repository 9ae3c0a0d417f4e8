/*
 * Hosts the post viewer screen: it loads a PostViewModel from the State stack using the integer
 * "__vmr" intent extra, builds a PostViewModelBinder over the image, comments and scroll layouts,
 * and sends toolbar menu actions to the view model's commands or to other activities. On create
 * the window and toolbar are themed and the activity can restart the whole app instead of
 * starting. After that, InitializeViewIfRequired loads the view model and then creates the binder.
 * IsBound only becomes true once both exist, and most handlers do nothing until then. Pause and
 * resume send navigated-from and navigated-to notices and switch keep-screen-on. Destroy tears
 * down the pager, removes the view model from the stack and disposes the binder.
 */
using System;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using Android.Runtime;
using Android.Content.PM;
using Android.Views;
using AndroidX.AppCompat.Widget;
using AndroidX.ViewPager.Widget;
using Android.Graphics.Drawables;
using AndroidX.Core.Graphics.Drawable;
using AndroidX.AppCompat.App;
using Android.Graphics;

using Binder = BooruNav.Droid.Binders.PostViewModelBinder;
using BooruNav.Services;
using BooruNav.Models.Settings;
using DalbeNia.Emvvm.Enums;
using DalbeNia.Helpers;
using BooruNav.Droid.PlatformEvents;
using BooruNav.Droid.Adapters;
using Android.Content.Res;
using Android.Util;
using DalbeNia.Emvvm.Models;
using BooruNav.Models;
using Android.Graphics.Drawables.Shapes;
using System.Threading.Tasks;
using DalbeNia.Booru.Models;
using tryActivateGallery = System.Func<BooruNav.ViewModels.GalleryViewModel, System.Func<BooruNav.ViewModels.GalleryViewModel, bool>, System.Action, bool>;
using BooruNav.ViewModels;
using Android.Runtime;
using AndroidX.Core.Content.Resources;
using AndroidX.Core.Graphics;

namespace BooruNav.Droid
{
    /// <summary>
    /// Because of the listed ConfigurationChanges, rotation and resizing call
    /// OnConfigurationChanged instead of recreating the activity, so the binder and view model
    /// survive those changes; ResizeableActivity allows multi-window mode, which the back-arrow
    /// logic below checks.
    /// </summary>
    [Activity(Label = "", Theme = "@style/Theme.AppCompat.NoActionBar", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.KeyboardHidden | ConfigChanges.ScreenSize | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize, ResizeableActivity = true, StateNotNeeded = true)]
    [Register("boorunav.Droid.PostActivity")]
    public class PostActivity : AppCompatActivity
    {
        /// <summary>
        /// Created only in InitializeViewIfRequired when not disposing, and released in OnDestroy
        /// through GCHelper.DisposeAndSetNull; it holds the menu items and the toolbar that the
        /// menu code themes.
        /// </summary>
        Binder ViewModelBinder;
        /// <summary>
        /// Set only by an Activation navigation and cleared by a Back navigation in
        /// OnNavigatedFrom, after which it is removed from the State stack.
        /// </summary>
        PostViewModel ViewModel;

        /// <summary>
        /// Set only when the lifecycle helper restarts the app from OnCreate; it then makes
        /// InitializeViewIfRequired and OnResume return early, so no binding is attempted on an
        /// activity that is finishing.
        /// </summary>
        bool IsDestroying;
        /// <summary>
        /// Makes InitializeViewIfRequired run its body at most once per instance, including the
        /// disposal call made from OnDestroy.
        /// </summary>
        bool IsInitialized;

        /// <summary>
        /// Both the view model and the binder are required, so in the window between loading the
        /// view model and creating the binder this is still false.
        /// </summary>
        bool IsBound => ViewModel != null && ViewModelBinder != null;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_post);
            // Colors are read from ThemeManager.CurrentTheme at creation, so a theme change only
            // reaches an activity that is created afterwards.
            FindViewById<View>(Resource.Id.rootRelativeLayout).SetBackgroundColor(ThemeManager.CurrentTheme.BackgroundColor);
            FindViewById<View>(Resource.Id.screenScrollViewCorrector).SetBackgroundColor(ThemeManager.CurrentTheme.PaginatorBarColor);
            var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
            toolbar.Background = new ColorDrawable(Color.Transparent);
            SetSupportActionBar(toolbar);
            // The comparison with true makes a null SettingsSet or DeviceSettings count as off,
            // leaving the default translucent status bar.
            if (State.SettingsSet?.DeviceSettings?.UseColorStatusBar == true)
            {
                Window.ClearFlags(WindowManagerFlags.TranslucentStatus);
                Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
                Window.SetStatusBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.BackgroundColor, ThemeManager.CurrentTheme.BlackColor, 0.34));
            }
            Window.SetNavigationBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.BackgroundColor, ThemeManager.CurrentTheme.BlackColor, ThemeManager.CurrentTheme.NavigationBarBlendFactor));
            // IsInMultiWindowMode exists only from Android N, so the SDK check keeps older devices
            // from reading it. When AlwaysDisplayTopBarBackArrow is true the || stops before that
            // property is read. Example: on API 23 with the setting off the whole block is
            // skipped; on API 24 with the setting off the arrow is shown only while in
            // multi-window mode.
            if (State.SettingsSet != null && (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || Build.VERSION.SdkInt >= BuildVersionCodes.N))
            {
                SupportActionBar?.SetDisplayHomeAsUpEnabled(State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode);
                if (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode)
                {
                    ReplaceGoBackIcon();
                }
            }
            this.OnConfigurationChanged(null);
            // When the lifecycle helper asks for a restart, IsDestroying is set first so the later
            // OnResume and OnDestroy skip initialization, then the activity finishes without
            // binding anything.
            if (PlatformUtils.LifecycleHelper.ShouldRestartApp(this, ApplicationContext))
            {
                IsDestroying = true;
                PlatformUtils.LifecycleHelper.RestartApp(this, ApplicationContext);
                Finish();
                return;
            }
            InitializeViewIfRequired();
        }

        /// <summary>
        /// With forDisposal true the view model is still loaded from the intent extra, but no
        /// binder is built. This lets OnDestroy run OnNavigatedFrom and remove the view model from
        /// the stack even if the activity never became visible.
        /// </summary>
        void InitializeViewIfRequired(bool forDisposal = false)
        {
            // CheckIfRequiresInitialization also receives the current ViewModel, so the lifecycle
            // helper decides whether loading is still needed; any false condition leaves
            // IsInitialized unchanged, so a later OnResume can try again.
            if (!IsDestroying && !IsInitialized && PlatformUtils.LifecycleHelper.CheckIfRequiresInitialization(this, forDisposal, ViewModel))
            {
                // A lazy initialization returns without setting IsInitialized, so the next call to
                // this method, from OnResume or OnDestroy, tries again.
                if (PlatformUtils.LifecycleHelper.IsLazyInitialization(this, forDisposal))
                {
                    return;
                }
                // The "__vmr" extra is the integer key that the calling activity got from
                // State.MakeExtra; a missing extra gives -1. OnNavigatedTo only stores the view
                // model here; its OnNavigatedTo is not called yet because the binder does not
                // exist.
                OnNavigatedTo(new NavigationEventArgs(State.GetExtra<PostViewModel>(Intent.GetIntExtra("__vmr", -1))));
                if (!forDisposal)
                {
                    this.OnConfigurationChanged(null);
                    var imageViewerParent = FindViewById<HorizontalScrollView>(Resource.Id.imageViewerParent);
                    var commentsParent = FindViewById<ScrollView>(Resource.Id.commentsParent);
                    var screenScrollViewLayout = FindViewById<LinearLayout>(Resource.Id.screenScrollViewLayout);
                    // The binder gets the view model set just above, so the order of these two
                    // steps matters; creating the binder first would bind to a null view model.
                    ViewModelBinder = new Binder(this, ApplicationContext, imageViewerParent, commentsParent, screenScrollViewLayout, ViewModel);
                }
                // Set on the disposal path as well, so a call made with forDisposal true blocks
                // any later call from building a binder.
                IsInitialized = true;
            }
        }

        /// <summary>
        /// Returning false while unbound keeps the menu from being shown; Android calls this again
        /// when the menu is invalidated.
        /// </summary>
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            // Every step below uses ViewModelBinder and its toolbar, so an unbound activity must
            // stop here.
            if (!IsBound)
            {
                return false;
            }
            MenuInflater.Inflate(Resource.Menu.top_bar_post_menu, menu);
            // Each action item gets the same treatment: a custom action view layout, a tinted
            // background, a color-filtered icon, its original Icon saved on the binder, and a
            // click forwarder. The binder keeps these references to update the buttons later.
            ViewModelBinder.CheckActiveDownloadsItem = menu.FindItem(Resource.Id.CheckActiveDownloads);
            ViewModelBinder.CheckActiveDownloadsItem.SetActionView(Resource.Layout.overflow_drawable);
            var rootCheckActiveDownloads = ViewModelBinder.CheckActiveDownloadsItem.ActionView;
            var actionViewImageBackgroundInactiveCheckActiveDownloads = rootCheckActiveDownloads.FindViewById<RelativeLayout>(Resource.Id.actionViewImageBackground);
            // Mutate gives this view its own drawable state, so the tint applied next does not
            // spread to other users of the same background resource.
            var drawableCheckActiveDownloads = actionViewImageBackgroundInactiveCheckActiveDownloads.Background.Mutate();
            DrawableCompat.SetTint(drawableCheckActiveDownloads, ColorHelper.SetAlpha(ThemeManager.CurrentTheme.BackgroundColor, ThemeManager.CurrentTheme.ImageViewerButtonsBackgroundAlpha));
            actionViewImageBackgroundInactiveCheckActiveDownloads.SetBackgroundDrawable(drawableCheckActiveDownloads);
            var actionViewImageCheckActiveDownloads = rootCheckActiveDownloads.FindViewById<ImageView>(Resource.Id.actionViewImage);
            actionViewImageCheckActiveDownloads.SetColorFilter(new PorterDuffColorFilter(ColorHelper.SetAlpha(ThemeManager.CurrentTheme.DefaultActionIconColor, ThemeManager.CurrentTheme.ImageViewerButtonsAlpha), PorterDuff.Mode.SrcIn));
            ViewModelBinder.CheckActiveDownloadsItemIcon = ViewModelBinder.CheckActiveDownloadsItem.Icon;
            // A menu item with a custom action view no longer triggers OnOptionsItemSelected on
            // its own, so clicks on the view are forwarded by hand.
            ViewModelBinder.CheckActiveDownloadsItem.ActionView.Click += (o, e) => {
                OnOptionsItemSelected(ViewModelBinder.CheckActiveDownloadsItem);
            };
            // The Alt items are stored without an action view; they are the overflow versions that
            // are made visible below when a button setting is off.
            ViewModelBinder.FavoriteItemAlt = menu.FindItem(Resource.Id.FavoriteAlt);
            ViewModelBinder.FavoriteItem = menu.FindItem(Resource.Id.Favorite);
            ViewModelBinder.FavoriteItem.SetActionView(Resource.Layout.overflow_drawable_first);
            var rootFavorite = ViewModelBinder.FavoriteItem.ActionView;
            var actionViewImageBackgroundInactiveFavorite = rootFavorite.FindViewById<RelativeLayout>(Resource.Id.actionViewImageBackground);
            var drawableFavorite = actionViewImageBackgroundInactiveFavorite.Background.Mutate();
            DrawableCompat.SetTint(drawableFavorite, ColorHelper.SetAlpha(ThemeManager.CurrentTheme.BackgroundColor, ThemeManager.CurrentTheme.ImageViewerButtonsBackgroundAlpha));
            actionViewImageBackgroundInactiveFavorite.SetBackgroundDrawable(drawableFavorite);
            var actionViewImageFavorite = rootFavorite.FindViewById<ImageView>(Resource.Id.actionViewImage);
            actionViewImageFavorite.SetColorFilter(new PorterDuffColorFilter(ColorHelper.SetAlpha(ThemeManager.CurrentTheme.DefaultActionIconColor, ThemeManager.CurrentTheme.ImageViewerButtonsAlpha), PorterDuff.Mode.SrcIn));
            ViewModelBinder.FavoriteItemIcon = ViewModelBinder.FavoriteItem.Icon;
            ViewModelBinder.FavoriteItem.ActionView.Click += (o, e) => {
                OnOptionsItemSelected(ViewModelBinder.FavoriteItem);
            };
            // The UnfavoriteAlt item is only stored here; its visibility is set in the
            // ShowFavoriteButton check below.
            ViewModelBinder.UnfavoriteItemAlt = menu.FindItem(Resource.Id.UnfavoriteAlt);
            ViewModelBinder.DownloadItem = menu.FindItem(Resource.Id.Download);
            ViewModelBinder.DownloadItem.SetActionView(Resource.Layout.overflow_drawable_first);
            var rootDownload = ViewModelBinder.DownloadItem.ActionView;
            var actionViewImageBackgroundInactiveDownload = rootDownload.FindViewById<RelativeLayout>(Resource.Id.actionViewImageBackground);
            var drawableDownload = actionViewImageBackgroundInactiveDownload.Background.Mutate();
            DrawableCompat.SetTint(drawableDownload, ColorHelper.SetAlpha(ThemeManager.CurrentTheme.BackgroundColor, ThemeManager.CurrentTheme.ImageViewerButtonsBackgroundAlpha));
            actionViewImageBackgroundInactiveDownload.SetBackgroundDrawable(drawableDownload);
            var actionViewImageDownload = rootDownload.FindViewById<ImageView>(Resource.Id.actionViewImage);
            actionViewImageDownload.SetColorFilter(new PorterDuffColorFilter(ColorHelper.SetAlpha(ThemeManager.CurrentTheme.DefaultActionIconColor, ThemeManager.CurrentTheme.ImageViewerButtonsAlpha), PorterDuff.Mode.SrcIn));
            ViewModelBinder.DownloadItemIcon = ViewModelBinder.DownloadItem.Icon;
            ViewModelBinder.DownloadItem.ActionView.Click += (o, e) => {
                OnOptionsItemSelected(ViewModelBinder.DownloadItem);
            };
            ViewModelBinder.ViewTagsItem = menu.FindItem(Resource.Id.ViewTags);
            ViewModelBinder.ViewTagsItem.SetActionView(Resource.Layout.overflow_drawable_first);
            var rootViewTags = ViewModelBinder.ViewTagsItem.ActionView;
            var actionViewImageBackgroundInactiveViewTags = rootViewTags.FindViewById<RelativeLayout>(Resource.Id.actionViewImageBackground);
            var drawableViewTags = actionViewImageBackgroundInactiveViewTags.Background.Mutate();
            DrawableCompat.SetTint(drawableViewTags, ColorHelper.SetAlpha(ThemeManager.CurrentTheme.BackgroundColor, ThemeManager.CurrentTheme.ImageViewerButtonsBackgroundAlpha));
            actionViewImageBackgroundInactiveViewTags.SetBackgroundDrawable(drawableViewTags);
            var actionViewImageViewTags = rootViewTags.FindViewById<ImageView>(Resource.Id.actionViewImage);
            actionViewImageViewTags.SetColorFilter(new PorterDuffColorFilter(ColorHelper.SetAlpha(ThemeManager.CurrentTheme.DefaultActionIconColor, ThemeManager.CurrentTheme.ImageViewerButtonsAlpha), PorterDuff.Mode.SrcIn));
            ViewModelBinder.ViewTagsItemIcon = ViewModelBinder.ViewTagsItem.Icon;
            ViewModelBinder.ViewTagsItem.ActionView.Click += (o, e) => {
                OnOptionsItemSelected(ViewModelBinder.ViewTagsItem);
            };
            // The overflow icon is built as a layer drawable: the animated more-vert icon goes
            // into the image layer and the background layer is tinted like the action item
            // backgrounds, so the overflow button matches the other toolbar buttons.
            var overflowIconDrawableFinal = (Drawable)((LayerDrawable)ResourcesCompat.GetDrawable(Resources, Resource.Drawable.overflow_drawable, null).Mutate());
            var overflowIconDrawable = ResourcesCompat.GetDrawable(Resources, Resource.Drawable.ic_more_vert_animated, null).Mutate();
            ((LayerDrawable)overflowIconDrawableFinal).SetDrawableByLayerId(Resource.Id.actionViewImage, overflowIconDrawable);
            // Each layer is mutated, tinted and put back by layer id, so the shared resource
            // drawables are not changed.
            var overflowIconDrawableBackground = ((LayerDrawable)overflowIconDrawableFinal).FindDrawableByLayerId(Resource.Id.actionViewImageBackground).Mutate();
            DrawableCompat.SetTint(overflowIconDrawableBackground, ColorHelper.SetAlpha(ThemeManager.CurrentTheme.BackgroundColor, ThemeManager.CurrentTheme.ImageViewerButtonsBackgroundAlpha));
            ((LayerDrawable)overflowIconDrawableFinal).SetDrawableByLayerId(Resource.Id.actionViewImageBackground, overflowIconDrawableBackground);
            var overflowIconDrawableActionViewAnimation = ((LayerDrawable)overflowIconDrawableFinal).FindDrawableByLayerId(Resource.Id.actionViewImage);
            DrawableCompat.SetTint(overflowIconDrawableActionViewAnimation, ColorHelper.SetAlpha(ThemeManager.CurrentTheme.DefaultActionIconColor, ThemeManager.CurrentTheme.ImageViewerButtonsAlpha));
            ((LayerDrawable)overflowIconDrawableFinal).SetDrawableByLayerId(Resource.Id.actionViewImage, overflowIconDrawableActionViewAnimation);
            // The toolbar is reached through the binder, not through SupportActionBar, and this
            // only works once the binder exists.
            ViewModelBinder.toolbar.OverflowIcon = (Drawable)overflowIconDrawableFinal;
            if (State.SettingsSet != null && (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || Build.VERSION.SdkInt >= BuildVersionCodes.N))
            {
                if (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode)
                {
                    ReplaceGoBackIcon();
                }
            }
            // With the button setting off, the action item is hidden and its overflow twin is
            // shown. Example: with ShowDownloadButton false, Download is hidden and DownloadAlt
            // appears in the overflow list.
            if (!State.SettingsSet.DeviceSettings.ShowDownloadButton)
            {
                ViewModelBinder.DownloadItem.SetVisible(false);
                menu.FindItem(Resource.Id.DownloadAlt).SetVisible(true);
            }
            // Both FavoriteAlt and UnfavoriteAlt are shown here, and UpdateMenuButtons on the
            // binder runs afterwards with every item reference already stored.
            if (!State.SettingsSet.DeviceSettings.ShowFavoriteButton)
            {
                ViewModelBinder.FavoriteItem.SetVisible(false);
                menu.FindItem(Resource.Id.FavoriteAlt).SetVisible(true);
                menu.FindItem(Resource.Id.UnfavoriteAlt).SetVisible(true);
            }
            ViewModelBinder.UpdateMenuButtons();
            return true;
        }

        /// <summary>
        /// Builds the same two-layer drawable as the overflow icon, but with the back-arrow image,
        /// and sets it as the toolbar navigation icon; while unbound it does nothing because the
        /// toolbar is reached through the binder.
        /// </summary>
        void ReplaceGoBackIcon()
        {
            if (IsBound)
            {
                // A fresh drawable is made on every call, so repeated calls from
                // OnConfigurationChanged and OnCreateOptionsMenu do not tint the same instance
                // again.
                var bglayerDrawableFinal = (LayerDrawable)ResourcesCompat.GetDrawable(Resources, Resource.Drawable.overflow_drawable, null).Mutate();
                var backgroundbgIconDrawable = ResourcesCompat.GetDrawable(Resources, Resource.Drawable.ic_arrow_back_white, null).Mutate();
                bglayerDrawableFinal.SetDrawableByLayerId(Resource.Id.actionViewImage, backgroundbgIconDrawable);
                var backgroundbgIconDrawableBackground = bglayerDrawableFinal.FindDrawableByLayerId(Resource.Id.actionViewImageBackground).Mutate();
                DrawableCompat.SetTint(backgroundbgIconDrawableBackground, ColorHelper.SetAlpha(ThemeManager.CurrentTheme.BackgroundColor, ThemeManager.CurrentTheme.ImageViewerButtonsBackgroundAlpha));
                bglayerDrawableFinal.SetDrawableByLayerId(Resource.Id.actionViewImageBackground, backgroundbgIconDrawableBackground);
                var backgroundbgIconDrawableActionViewAnimation = bglayerDrawableFinal.FindDrawableByLayerId(Resource.Id.actionViewImage);
                DrawableCompat.SetTint(backgroundbgIconDrawableActionViewAnimation, ColorHelper.SetAlpha(ThemeManager.CurrentTheme.DefaultActionIconColor, ThemeManager.CurrentTheme.ImageViewerButtonsAlpha));
                bglayerDrawableFinal.SetDrawableByLayerId(Resource.Id.actionViewImage, backgroundbgIconDrawableActionViewAnimation);
                ViewModelBinder.toolbar.NavigationIcon = (Drawable)bglayerDrawableFinal;
            }
        }

        /// <summary>
        /// Called by Android for the configuration changes listed in the Activity attribute, and
        /// called directly with null from this class; in both cases it records the current screen
        /// in State.Screen.
        /// </summary>
        public override void OnConfigurationChanged(Configuration newConfig)
        {
            if (!IsBound)
            {
                return;
            }
            // Multi-window mode can change with a configuration change, so the back-arrow
            // visibility is worked out again here with the same rules as in OnCreate.
            if (State.SettingsSet != null && (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || Build.VERSION.SdkInt >= BuildVersionCodes.N))
            {
                SupportActionBar?.SetDisplayHomeAsUpEnabled(State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode);
                if (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode)
                {
                    ReplaceGoBackIcon();
                }
            }
            // Direct calls pass null, so the base method runs only when Android delivers a real
            // configuration.
            if (newConfig != null)
            {
                base.OnConfigurationChanged(newConfig);
            }
            // Orientation is read from the application context's resources, while the size values
            // below come from this activity's display and resources.
            var screenOrientation = DalbeNia.Emvvm.Helpers.ScreenHelper.ConvertToUniversalOrientation(Android.App.Application.Context.Resources.Configuration.Orientation);
            var display = WindowManager.DefaultDisplay;
            var size = new Point();
            display.GetSize(size);
            var width = size.X;
            var height = size.Y;
            var displayMetrics = Resources.DisplayMetrics;
            // MaxWidth and MaxHeight come from Display.GetSize, while Width and Height come from
            // DisplayMetrics; the whole Screen object is replaced, not updated field by field.
            State.Screen = new Screen()
            {
                Orientation = screenOrientation,
                RawDpiX = displayMetrics.Xdpi,
                RawDpiY = displayMetrics.Ydpi,
                Height = displayMetrics.HeightPixels,
                MaxHeight = height,
                Width = displayMetrics.WidthPixels,
                MaxWidth = width,
                ScaleFactor = displayMetrics.ScaledDensity
            };
            State.Screen.Orientation = screenOrientation;
        }

        /// <summary>
        /// On a first start the call from InitializeViewIfRequired sets ViewModel but returns
        /// before ViewModel.OnNavigatedTo because the binder does not exist yet; the later Back
        /// call from OnResume finds IsBound true and notifies the view model.
        /// </summary>
        void OnNavigatedTo(NavigationEventArgs e)
        {
            // Runs before any checks, so State is told the navigation finished on every call,
            // including the repeated call from OnResume.
            State.NotifyNavigationCompleted();
            // Only an Activation replaces ViewModel; the Back mode sent by OnResume keeps the
            // current one.
            if (e.NavigationMode == NavigationMode.Activation)
            {
                ViewModel = (PostViewModel)e.Parameter;
            }
            if (!IsBound)
            {
                return;
            }
            ViewModel.OnNavigatedTo();
        }

        /// <summary>
        /// A Forward navigation, sent from OnPause, only notifies the view model. A Back
        /// navigation, sent from OnDestroy, also removes it from the State stack and clears the
        /// field.
        /// </summary>
        void OnNavigatedFrom(NavigationEventArgs e)
        {
            if (ViewModel is null) return;

            if (IsBound) ViewModel.OnNavigatedFrom();
            // Removal happens even when unbound, so a view model loaded only for disposal still
            // leaves the stack.
            if (e.NavigationMode == NavigationMode.Back)
            {
                State.RemoveFromStack(ViewModel);
                ViewModel = null;
            }
        }

        /// <summary>
        /// OnPause notifies with Forward so the view model stays attached and OnResume can send
        /// navigated-to again.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();
            OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Forward));
            // Keep-screen-on is set in OnResume and cleared here, so it applies only while the
            // post is in the foreground.
            Window.ClearFlags(WindowManagerFlags.KeepScreenOn);
        }

        /// <summary>
        /// Runs after OnCreate and after each return to this screen; the call to
        /// InitializeViewIfRequired covers a lazy initialization that OnCreate put off.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            if (IsDestroying)
            {
                return;
            }
            this.InitializeViewIfRequired();
            // Back mode keeps the current ViewModel and, once bound, calls its OnNavigatedTo,
            // which pairs with the Forward notice sent from OnPause.
            OnNavigatedTo(new NavigationEventArgs(NavigationMode.Back));
            Window.AddFlags(WindowManagerFlags.KeepScreenOn);
        }

        /// <summary>
        /// The order matters: disposal loading first, then pager and zoom cleanup while still
        /// bound, then OnNavigatedFrom while the binder still exists so the view model is notified,
        /// and only then is the binder disposed.
        /// </summary>
        protected override void OnDestroy()
        {
            // When IsDestroying is set, this returns at once and nothing from the intent is
            // loaded.
            this.InitializeViewIfRequired(true);
            if (IsBound)
            {
                var container = FindViewById<ViewPager>(Resource.Id.viewPager);
                // The pager adapter is cast straight to PostsFlipViewerAdapter so that DestroyAll
                // can release every page it created.
                var pagerAdapter = (PostsFlipViewerAdapter)container.Adapter;
                pagerAdapter.DestroyAll(container);
                // The Zoom command runs with SelectedIndex -1 instead of a page index, and only
                // when CanExecute allows it.
                var zoomParameters = new PostViewModel.ZoomParameters() { SelectedIndex = -1 };
                if (ViewModel.Zoom.CanExecute(zoomParameters))
                {
                    ViewModel.Zoom.Execute(zoomParameters);
                }
            }
            OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Back));
            // The binder is released last because the steps above still use IsBound and
            // FindViewById on its views.
            GCHelper.DisposeAndSetNull(ref ViewModelBinder);
            base.OnDestroy();
        }

        /// <summary>
        /// Bound-only actions are handled in the first switch and mostly return true. The wallpaper
        /// case breaks out, and any unhandled item falls through to the Home check and then to the
        /// base method, so the back arrow still works while unbound.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (IsBound)
            {
                switch (item.ItemId)
                {
                    case Resource.Id.FavoriteAlt:
                    case Resource.Id.Favorite:
                    case Resource.Id.UnfavoriteAlt:
                        // Comparing with false and true treats a null UserInfo as neither.
                        // Example: with UserInfo null both checks fail and the code goes straight
                        // to CanSyncFavorites; with IsLoggedIn true but IsSyncEnabled false, the
                        // second message is shown.
                        if (State.ApiService.UserInfo?.IsLoggedIn == false)
                        {
                            Toast.MakeText(ApplicationContext, "Please log-in and enable Sync to save Favorites!", ToastLength.Long).Show();
                            return true;
                        }
                        if (State.ApiService.UserInfo?.IsLoggedIn == true && !State.ApiService.UserInfo.IsSyncEnabled)
                        {
                            Toast.MakeText(ApplicationContext, "Please enable Sync to save Favorites!", ToastLength.Long).Show();
                            return true;
                        }
                        if (!State.ApiService.CanSyncFavorites)
                        {
                            Toast.MakeText(ApplicationContext, "Please allow Sync to save Favorites!", ToastLength.Long).Show();
                            return true;
                        }
                        // With no selected post, the action is consumed and nothing happens.
                        if (ViewModel.SelectedItem == null)
                        {
                            return true;
                        }
                        // Support for favoriting is decided by the selected post's own booru
                        // profile handler, so two posts in the same viewer can differ.
                        if (!ViewModel.SelectedItem.BooruProfile.BooruAPIHandler.CanFavorite)
                        {
                            Toast.MakeText(ApplicationContext, "Favoriting is not supported for this site!", ToastLength.Long).Show();
                            return true;
                        }
                        var favoriteParameter = ViewModel.SelectedItem;
                        // The FavoriteAlt, Favorite and UnfavoriteAlt items all run the same
                        // Favorite command with the selected post.
                        if (ViewModel.Favorite.CanExecute(favoriteParameter))
                        {
                            ViewModel.Favorite.Execute(favoriteParameter);
                        }
                        return true;
                    // Only an explicit IsLoggedIn of false is blocked here; a null UserInfo
                    // continues to the access request.
                    case Resource.Id.Favorites:
                        if (State.ApiService.UserInfo?.IsLoggedIn == false)
                        {
                            Toast.MakeText(ApplicationContext, "Please log-in to view Favorites!", ToastLength.Long).Show();
                            return true;
                        }
                        // The task is not awaited, so the menu returns true at once and both
                        // success and failure are handled inside GoToFavoritesAsync.
                        GoToFavoritesAsync(null, null).ConfigureAwait(false);
                        return true;
                    // The action-view button and the overflow item share this branch.
                    // TryActivateAndAddToStack gets a lambda that starts the activity with the new
                    // view model's extra key, and an activation lambda that prepares the view
                    // model first.
                    case Resource.Id.CheckActiveDownloads:
                    case Resource.Id.Downloads:
                        return State.TryActivateAndAddToStack<DownloadsViewModel>(newViewModel =>
                        {
                            var intent = new Intent(ApplicationContext, typeof(DownloadsActivity));
                            intent.PutExtra("__vmr", State.MakeExtra(newViewModel));
                            StartActivity(intent);
                            return true;
                        }, null, (DownloadsViewModel newViewModel, Func<DownloadsViewModel, bool> onSuccess, Action onFailure) => {
                            var navigationContext = new NavigationContext();
                            // The downloads view model is activated over the current items from
                            // DownloadManager.DownloadsSummary, not over a post context.
                            navigationContext.Engine = new NavigationEngine(newViewModel, false, false, false, false, true);
                            navigationContext.ContextItems = BooruNav.Services.DownloadManager.DownloadsSummary.DownloadsItems;
                            return newViewModel.Activate(navigationContext, onSuccess, onFailure);
                        });
                    // Download runs with a null parameter, so the view model picks the target
                    // itself; it is not gated on SelectedItem here.
                    case Resource.Id.Download:
                    case Resource.Id.DownloadAlt:
                        if (ViewModel.Download.CanExecute(null))
                        {
                            ViewModel.Download.Execute(null);
                        }
                        return true;
                    // The tags screen gets a clone of this view model's navigation context
                    // carrying the selected post, so it works on the post currently shown.
                    case Resource.Id.ViewTags:
                        if (ViewModel.SelectedItem == null)
                        {
                            return true;
                        }
                        return State.TryActivateAndAddToStack<ViewTagsViewModel>(newViewModel =>
                        {
                            var intent = new Intent(ApplicationContext, typeof(ViewTagsActivity));
                            intent.PutExtra("__vmr", State.MakeExtra(newViewModel));
                            StartActivity(intent);
                            return true;
                        }, null, (ViewTagsViewModel newViewModel, Func<ViewTagsViewModel, bool> onSuccess, Action onFailure) => {
                            return newViewModel.Activate(ViewModel.NavigationContext.Clone(null, ViewModel.SelectedItem), onSuccess, onFailure);
                        });
                    // Like ViewTags, a null SelectedItem consumes the action without navigating.
                    case Resource.Id.ReportInappropriateContent:
                        if (ViewModel.SelectedItem == null)
                        {
                            return true;
                        }
                        return State.TryActivateAndAddToStack<InappropriateContentReportViewModel>(newViewModel =>
                        {
                            var intent = new Intent(ApplicationContext, typeof(InappropriateContentReportActivity));
                            intent.PutExtra("__vmr", State.MakeExtra(newViewModel));
                            StartActivity(intent);
                            return true;
                        }, null, (InappropriateContentReportViewModel newViewModel, Func<InappropriateContentReportViewModel, bool> onSuccess, Action onFailure) => {
                            // The report activation also receives a device id read through
                            // ContentResolver, and passes null as its failure callback.
                            return newViewModel.Activate(ViewModel.NavigationContext.Clone(null, ViewModel.SelectedItem), State.AppInfo.GetDeviceId(ContentResolver), onSuccess, null);
                        });
                    // The share and copy actions both require a selected post and the command's
                    // CanExecute; the copy toast is shown only when the command actually ran.
                    case Resource.Id.ShareLink:
                        if (ViewModel.SelectedItem != null && ViewModel.ShareLink.CanExecute(null))
                        {
                            ViewModel.ShareLink.Execute(null);
                        }
                        return true;
                    case Resource.Id.CopyLinkToClipboard:
                        if (ViewModel.SelectedItem != null && ViewModel.CopyLinkToClipboard.CanExecute(null))
                        {
                            ViewModel.CopyLinkToClipboard.Execute(null);
                            Toast.MakeText(ApplicationContext, "URL copied to clipboard", ToastLength.Short).Show();
                        }
                        return true;
                    // Both items share one path and differ only in the WallpaperManager flag: Lock
                    // for the lock screen, System for the home screen.
                    case Resource.Id.SetWallpaper:
                    case Resource.Id.SetLockScreen:
                        var largeImageData = ViewModel?.SelectedItem?.LargeImage;
                        // The bitmap falls back to the medium image. Example: a LargeImage that is
                        // not animated, with its Bitmap still null and MediumImage loaded, is set
                        // using the medium bitmap.
                        var imageBitmap = ViewModel?.SelectedItem?.LargeImage?.Bitmap ?? ViewModel?.SelectedItem?.MediumImage?.Bitmap;
                        // A null LargeImage also takes the else branch, so the gate is whether
                        // LargeImage exists and is static, not whether a bitmap exists.
                        if (largeImageData != null && !largeImageData.IsAnimated)
                        {
                            try
                            {
                                if (imageBitmap != null)
                                {
                                    var wallpaperManager = Android.App.WallpaperManager.GetInstance(ApplicationContext);
                                    // Any exception from WallpaperManager is caught and ignored,
                                    // so a failed set shows no toast.
                                    if (item.ItemId == Resource.Id.SetLockScreen)
                                    {
                                        wallpaperManager.SetBitmap(imageBitmap, null, true, WallpaperManagerFlags.Lock);
                                        Toast.MakeText(ApplicationContext, "Image set as lock screen!", ToastLength.Short).Show();
                                    }
                                    else
                                    {
                                        wallpaperManager.SetBitmap(imageBitmap, null, true, WallpaperManagerFlags.System);
                                        Toast.MakeText(ApplicationContext, "Image set as wallpaper!", ToastLength.Short).Show();
                                    }
                                }
                                else
                                {
                                    Toast.MakeText(ApplicationContext, "Please wait for the image to load!", ToastLength.Short).Show();
                                }
                            }
                            catch (Exception)
                            { }
                        }
                        else
                        {
                            Toast.MakeText(ApplicationContext, "Animated wallpapers are not (yet?) supported!", ToastLength.Short).Show();
                        }
                        // Break leaves the first switch; since these ids are not Home, the item
                        // goes to the base method.
                        break;
                }
            }
            // Home is the toolbar's up arrow that is enabled in OnCreate and
            // OnConfigurationChanged, and it acts as a back press.
            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                    OnBackPressed();
                    return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Asks the API service for access to favorites, then either shows the failure status code
        /// or opens a gallery bound to the booru profile from the response; the sender and
        /// parameter arguments are not used.
        /// </summary>
        async Task GoToFavoritesAsync(object _sender, object _parameter)
        {
            var response = await State.ApiService.GetAccessToFavoritesAsync();
            Marshaller.MarshalTask(() =>
            {
                // The status code is shown as its integer value in the toast.
                if (!response.IsSuccessful)
                {
                    Toast.MakeText(ApplicationContext, "Failed to access favorites! Status code: " + ((int)response.ServiceStatusCode).ToString(), ToastLength.Long).Show();
                    return;
                }
                // The gallery is added to the State stack and started like the other screens,
                // through the "__vmr" extra key.
                State.TryActivateAndAddToStack<GalleryViewModel>(newViewModel =>
                {
                    var intent = new Intent(ApplicationContext, typeof(GalleryActivity));
                    intent.PutExtra("__vmr", State.MakeExtra(newViewModel));
                    StartActivity(intent);
                    return true;
                }, null, (GalleryViewModel newViewModel, Func<GalleryViewModel, bool> onSuccess, Action onFailure) =>
                {
                    var navigationContext = new NavigationContext();
                    // The engine is tied to response.BooruProfile, and IsBoundToSettings is set to
                    // false, so the gallery uses the profile granted by the access call.
                    navigationContext.Engine = new NavigationEngine(newViewModel, false, true, true, true, true);
                    navigationContext.Engine.BooruProfile = response.BooruProfile;
                    navigationContext.Engine.IsBoundToSettings = false;
                    return newViewModel.Activate(navigationContext, true, true, onSuccess, onFailure);
                });
            });
        }

        /// <summary>
        /// IsInRestoreProcess is raised before the base restore so that other code can see that a
        /// restore is in progress.
        /// </summary>
        protected override void OnRestoreInstanceState(Bundle savedInstanceState)
        {
            try
            {
                State.IsInRestoreProcess = true;
                base.OnRestoreInstanceState(savedInstanceState);
            }
            catch (Exception)
            {
                // If restoring throws, MainActivity is started with ClearTop, SingleTop and
                // NewTask, which brings an existing main screen to the top and clears the
                // activities above it, without creating a second copy.
                var intent = new Intent(this, typeof(MainActivity));
                intent.AddFlags(ActivityFlags.ClearTop);
                intent.AddFlags(ActivityFlags.SingleTop);
                intent.AddFlags(ActivityFlags.NewTask);
                StartActivity(intent);
            }
        }
    }
}
