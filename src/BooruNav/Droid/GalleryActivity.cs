/*
 * Hosts the main thumbnail gallery. It receives a GalleryViewModel through the "__vmr" intent
 * extra, binds it with a GalleryViewModelBinder, and passes lifecycle events to it as navigation
 * events, in the same pattern as DownloadsActivity. The options menu gives its items to the
 * binder, and item selection either changes the view model's mode or activates a new view model.
 * That view model is pushed onto the stack and opened in another activity with its own "__vmr"
 * reference. Configuration and resume handling feed the current screen size into the view model so
 * the image grid can size itself.
 */
using System;
using Android.App;
using Android.Appwidget;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using AndroidX.RecyclerView.Widget;
using Android.Views;
using BooruNav.Models;
using BooruNav.Services;
using BooruNav.ViewModels;
using DalbeNia.Emvvm;
using BooruNav.Droid.Binders;
using static DalbeNia.Emvvm.State;
using BooruNav.Droid.PlatformUtils;
using BooruNav.Droid.PlatformEvents;
using DalbeNia.Helpers;

namespace BooruNav.Droid
{
    [Activity(Label = "Booru Nav", Theme = "@style/Theme.AppCompat.NoActionBar", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.KeyboardHidden, Icon = "@drawable/ic_launcher", ResizeableActivity = true, StateNotNeeded = true)]
    [Register("boorunav.Droid.GalleryActivity")]
    public class GalleryActivity : AppCompatActivity
	{
		private GalleryViewModelBinder ViewModelBinder;

		private GalleryViewModel ViewModel;

		/// <summary>
		/// Menu setup, configuration handling and the view model's navigation callbacks all wait
		/// until InitializeViewIfRequired has built the binder.
		/// </summary>
		private bool IsBound => ViewModel is not null && ViewModelBinder is not null;
        
        /// <summary>
        /// Set only by the restart branch in OnCreate, after which setup in
        /// InitializeViewIfRequired and OnResume is skipped.
        /// </summary>
        private bool IsDestroying;
        private bool IsInitialized;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			SetContentView(Resource.Layout.activity_gallery);

			FindViewById<View>(Resource.Id.RootView).SetBackgroundColor(ThemeManager.CurrentTheme.BackgroundColor);
            FindViewById<View>(Resource.Id.PageBar).SetBackgroundColor(ThemeManager.CurrentTheme.PaginatorBarColor);

			var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.MainMenuToolbar);
            toolbar.Background = new Android.Graphics.Drawables.ColorDrawable(ThemeManager.CurrentTheme.MainMenuBarColor);
			SetSupportActionBar(toolbar);
            // Unlike the downloads screen, the up arrow is shown here no matter the settings or
            // the Android version.
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetHomeButtonEnabled(true);

			if (State.SettingsSet?.DeviceSettings?.UseColorStatusBar == true)
			{
				this.Window.ClearFlags(Android.Views.WindowManagerFlags.TranslucentStatus);
				this.Window.AddFlags(Android.Views.WindowManagerFlags.DrawsSystemBarBackgrounds);
				// Clearing TranslucentStatus and drawing system bar backgrounds lets the status
				// bar color take effect. The color is the menu bar color blended toward opaque
				// black.
				this.Window.SetStatusBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.MainMenuBarColor, Android.Graphics.Color.Argb(255, 0, 0, 0), ThemeManager.CurrentTheme.StatusBarBlendFactor));
			}

			if (State.SettingsSet?.DeviceSettings?.UseColorNavigationBar == true)
			{
				this.Window.SetNavigationBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.MainMenuBarColor, Android.Graphics.Color.Argb(255, 0, 0, 0), ThemeManager.CurrentTheme.NavigationBarBlendFactor));
			}
			else
			{
				this.Window.SetNavigationBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.BackgroundColor, ThemeManager.CurrentTheme.BlackColor, ThemeManager.CurrentTheme.NavigationBarBlendFactor));
			}

			// Returning here skips the task description and all view model setup for an activity
			// that is about to finish.
			if (LifecycleHelper.ShouldRestartApp(this, this.ApplicationContext))
            {
                IsDestroying = true;
                LifecycleHelper.RestartApp(this, this.ApplicationContext);
                Finish();

                return;
            }
            
            // Android P and later accept the launcher icon as a resource id. Older versions need
            // the bitmap decoded first through the obsolete constructor. Both branches use the
            // same color.
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.P)
            {
                SetTaskDescription(new ActivityManager.TaskDescription(null, Resource.Drawable.ic_launcher, Color.Argb(255, 111, 114, 115)));
            }
            else
            {
#pragma warning disable CS0618 // Type or member is obsolete
                var icon = BitmapFactory.DecodeResource(this.Resources, Resource.Drawable.ic_launcher);
                SetTaskDescription(new ActivityManager.TaskDescription(null, icon, Color.Argb(255, 111, 114, 115)));
#pragma warning restore CS0618 // Type or member is obsolete
            }

            InitializeViewIfRequired();
        }

        /// <summary>
        /// Runs at most once per activity. In OnDestroy the forDisposal pass can still load the
        /// view model so it can be removed from the stack, but it builds no binder. A lazy start
        /// leaves IsInitialized false, so OnResume tries again.
        /// </summary>
        private void InitializeViewIfRequired(bool forDisposal = false)
        {
            if (IsDestroying)
            {
                return;
            }

            if (!IsInitialized && LifecycleHelper.CheckIfRequiresInitialization(this, forDisposal, ViewModel))
            {
                if (LifecycleHelper.IsLazyInitialization(this, forDisposal))
                {
                    return;
                }

                // GetExtra maps the integer under "__vmr", or -1 when it is absent, back to the
                // view model that another screen stored with MakeExtra.
                OnNavigatedTo(new NavigationEventArgs(GetExtra<GalleryViewModel>(this.Intent.GetIntExtra("__vmr", -1))));

                if (!forDisposal)
                {
                    OnConfigurationChanged(null);

                    ViewModelBinder = new GalleryViewModelBinder();
                    ViewModelBinder.BindTo(this, this.ApplicationContext, ViewModel);
                }

                IsInitialized = true;
            }
        }

        /// <summary>
        /// When unbound, the menu is not created at all. Otherwise each item is handed to the
        /// binder, and EnforceUpdate is called only after all of them are assigned.
        /// </summary>
        public override bool OnCreateOptionsMenu(IMenu menu)
		{
            if (!IsBound)
                return false;

            this.MenuInflater.Inflate(Resource.Menu.topbar_gallery, menu);

            ViewModelBinder.ActionStandardMode = menu.FindItem(Resource.Id.action_standard_mode);
            ViewModelBinder.ActionBatchDownloadMode = menu.FindItem(Resource.Id.action_batch_download_mode);
            ViewModelBinder.ActionSetTags = menu.FindItem(Resource.Id.action_set_tags);
            ViewModelBinder.ActionSettings = menu.FindItem(Resource.Id.action_settings);
            ViewModelBinder.ActionDownloadAllHighlighted = menu.FindItem(Resource.Id.action_download_all_highlighted);

            var actionDownloadsActive = menu.FindItem(Resource.Id.action_downloads);
            // A custom action view takes the place of the item's normal click handling. So the
            // icon is copied into the view's image, and its click is forwarded to
            // OnOptionsItemSelected so the downloads button still opens the downloads screen.
            actionDownloadsActive.SetActionView(Resource.Layout.serviceroundimagebutton);
            var dc = actionDownloadsActive.ActionView;
            var di = dc.FindViewById<ImageView>(Resource.Id.DrawableContainer);
            di.SetImageDrawable(actionDownloadsActive.Icon);
            dc.Click += (o, e) => { OnOptionsItemSelected(actionDownloadsActive); };
            ViewModelBinder.ActionCheckActiveDownloads = actionDownloadsActive;

            ViewModelBinder.ActionCancel = menu.FindItem(Resource.Id.action_cancel);

            ViewModelBinder.EnforceUpdate();

            return true;
		}

        public override void OnMultiWindowModeChanged(bool isInMultiWindowMode, Configuration newConfig)
        {
            base.OnMultiWindowModeChanged(isInMultiWindowMode, newConfig);
        }

        /// <summary>
        /// Both real configuration changes and the null-argument calls from
        /// InitializeViewIfRequired and OnResume end here. The base method is called only for a
        /// real configuration.
        /// </summary>
        public override void OnConfigurationChanged(Configuration? newConfig)
        {
            if (newConfig is not null)
            {
                base.OnConfigurationChanged(newConfig);
            }

            if (!IsBound)
                return;

            OrientationHelper.UpdateScreenData(this);
            
            ViewModel.LastKnownOrientation = State.Screen.Orientation;
            // The viewport and grid sizes are seeded only while the height is still 0, and later
            // calls leave them alone. For example, a 1080 by 2340 screen with no framework
            // ActionBar gives a height of 2340 and a width of 1080 for both the viewport and the
            // grid.
            if (ViewModel.ImageGridViewportHeight == 0)
            {
                ViewModel.ImageGridViewportHeight = State.Screen.Height - (this.ActionBar?.Height ?? 0);
                ViewModel.ImageGridViewportWidth = State.Screen.Width;

                ViewModel.ImageGridHeight = State.Screen.Height - (this.ActionBar?.Height ?? 0);
                ViewModel.ImageGridWidth = State.Screen.Width;
            }
        }

        private void OnNavigatedTo(NavigationEventArgs e)
        {
            // The view model is replaced only in Activation mode. The Back mode from OnResume
            // reuses it and calls ViewModel.OnNavigatedTo once the binder exists.
            NotifyNavigationCompleted();

            if (e.NavigationMode == NavigationMode.Activation)
            {
                ViewModel = (GalleryViewModel)e.Parameter;
            }

            if (!IsBound)
                return;

            ViewModel.OnNavigatedTo();
        }

        private void OnNavigatedFrom(NavigationEventArgs e)
        {
            if (ViewModel is null) return;

            if (IsBound) ViewModel.OnNavigatedFrom();

            // Only the Back departure from OnDestroy removes the view model from the stack. The
            // Forward departure from OnPause only notifies it.
            if (e.NavigationMode == NavigationMode.Back)
            {
                RemoveFromStack(ViewModel);

                ViewModel = null;
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
            OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Forward));
        }

        /// <summary>
        /// After a return the screen may have changed, so the configuration is rerun and the
        /// thumbnail adapter, when present, gets its sizes checked. The null-conditional calls
        /// cover a binder or adapter that was never built.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            if (IsDestroying)
                return;

            InitializeViewIfRequired();

            OnNavigatedTo(new NavigationEventArgs(NavigationMode.Back));

            OnConfigurationChanged(null);

            ViewModelBinder?.thumbnailGridAdapter?.EnsureSizesAreUpdated();
        }

        /// <summary>
        /// Initialization with forDisposal comes first, so the following Back departure has a view
        /// model to remove even when the activity was never fully set up.
        /// </summary>
        protected override void OnDestroy()
        {
            InitializeViewIfRequired(true);

            OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Back));

            GCHelper.DisposeAndSetNull(ref ViewModelBinder);
            ViewModel = null;

            base.OnDestroy();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                // The up arrow behaves like the hardware back button.
                case Android.Resource.Id.Home:
                    this.OnBackPressed();
                    return true;
                case Resource.Id.action_downloads:
                    {
                        // TryActivateAndAddToStack receives a callback that starts the target
                        // activity and an activation callback. The downloads view model gets a
                        // fresh NavigationContext whose context items are the download manager's
                        // current download entries.
                        return TryActivateAndAddToStack<DownloadsViewModel>(
                            newViewModel =>
                            {
                                var activity2 = new Intent(this.ApplicationContext, typeof(BooruNav.Droid.DownloadsActivity));
                                // DownloadsActivity reads this reference back with
                                // GetIntExtra("__vmr", -1) in its InitializeViewIfRequired.
                                activity2.PutExtra("__vmr", MakeExtra(newViewModel));
                                this.StartActivity(activity2);

                                return true;
                            },
                            null,
                            (newViewModel, onSuccess, onFailure) => newViewModel.Activate(
                                new NavigationContext { Engine = new NavigationEngine(newViewModel, false), ContextItems = DownloadManager.DownloadsSummary.DownloadsItems }, onSuccess, onFailure));
                    }
                case Resource.Id.action_set_tags:
                    return TryActivateAndAddToStack<SetTagsViewModel>(
                        newViewModel =>
                        {
                            var activity2 = new Intent(this.ApplicationContext, typeof(SetTagsActivity));
                            activity2.PutExtra("__vmr", MakeExtra(newViewModel));
                            this.StartActivity(activity2);

                            return true;
                        },
                        null,
                        (newViewModel, onSuccess, onFailure) => newViewModel.Activate<SetTagsViewModel>(ViewModel.NavigationContext.Clone(), onSuccess, onFailure));
                case Resource.Id.action_settings:
                    return TryActivateAndAddToStack<SettingsViewModel>(
                        newViewModel =>
                        {
                            var activity2 = new Intent(this.ApplicationContext, typeof(BooruNav.Droid.SettingsActivity));
                            // The new settings view model is also stored in
                            // State.SettingsViewModel before its reference is put into the intent.
                            activity2.PutExtra("__vmr", MakeExtra(State.SettingsViewModel = newViewModel));
                            this.StartActivity(activity2);

                            return true;
                        },
                        null,
                        (newViewModel, onSuccess, onFailure) => newViewModel.Activate<SettingsViewModel>(ViewModel.NavigationContext.Clone(), onSuccess, onFailure));
                // Mode items stay inside this activity and only switch the view model's
                // ApplicationMode. Cancel returns to standard mode just like the standard mode
                // item.
                case Resource.Id.action_batch_download_mode:
                    ViewModel.ChangeToMode(ApplicationMode.BatchDownloadMode);
                    return true;
                case Resource.Id.action_standard_mode:
                case Resource.Id.action_cancel:
                    ViewModel.ChangeToMode(ApplicationMode.StandardMode);
                    return true;
                case Resource.Id.action_download_all_highlighted:
                    ViewModel.DownloadAllHighlighted();
                    return true;
                // About and news both open NewsActivity, and no activation callback is passed for
                // the news view model.
                case Resource.Id.action_about:
                case Resource.Id.action_news:
                    var result = TryActivateAndAddToStack<NewsViewModel>(
                        newViewModel =>
                        {
                            var activity2 = new Intent(this.ApplicationContext, typeof(BooruNav.Droid.NewsActivity));
                            activity2.PutExtra("__vmr", MakeExtra(newViewModel));
                            this.StartActivity(activity2);

                            return true;
                        },
                        null,
                        null);

                    return result;
                default:
                    return base.OnOptionsItemSelected(item);
            }
        }

        /// <summary>
        /// If restoring the saved state throws, the exception is swallowed and a GalleryActivity is
        /// started with ClearTop, SingleTop and NewTask. Unlike the downloads screen, no restore
        /// flag is raised first.
        /// </summary>
        protected override void OnRestoreInstanceState(Bundle savedInstanceState)
        {
            try
            {
                base.OnRestoreInstanceState(savedInstanceState);
            }
            catch (Exception)
            {
                var activity2 = new Intent(this, typeof(GalleryActivity));
                activity2.AddFlags(ActivityFlags.ClearTop);
                activity2.AddFlags(ActivityFlags.SingleTop);
                activity2.AddFlags(ActivityFlags.NewTask);
                this.StartActivity(activity2);
            }
        }
    }
}
