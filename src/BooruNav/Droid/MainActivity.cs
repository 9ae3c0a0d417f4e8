/*
 * Builds the themed main screen, then takes its MainViewModel from the launching intent and binds
 * it through a MainViewModelBinder. A restart check in OnCreate can hand off to the splash screen
 * before any binding, and IsDestroying then makes the later lifecycle steps return early.
 * Initialization can be deferred and is retried in OnResume; OnDestroy runs it in a disposal-only
 * form so the view model can still be removed from the stack. Lifecycle calls are turned into
 * navigation events for the view model: pause counts as Forward and keeps it, while destroy counts
 * as Back and removes it. Menu items either switch the view model's mode or activate a new view
 * model, push it onto the stack and start its activity with the view model reference in the
 * "__vmr" extra.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.Core.View;
using BooruNav.Models;
using BooruNav.Services;
using BooruNav.ViewModels;
using DalbeNia.Emvvm;
using BooruNav.Droid.Binders;
using static DalbeNia.Emvvm.State;
using BooruNav.Droid.PlatformUtils;
using BooruNav.Droid.PlatformEvents;
using DalbeNia.Helpers;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace BooruNav.Droid
{
    /// <summary>
    /// The main thumbnail grid, with the navigation drawer for the account. Splash starts it with
    /// the root view model of the stack, and other screens bring it back with ClearTop and
    /// SingleTop. Like the gallery it handles configuration changes itself.
    /// </summary>
    [Activity(Label = "Booru Nav", Theme = "@style/Theme.AppCompat.NoActionBar", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.KeyboardHidden, Icon = "@drawable/ic_launcher", ResizeableActivity = true, StateNotNeeded = true)]
    [Register("boorunav.Droid.MainActivity")]
    public class MainActivity : AppCompatActivity
    {
        /// <summary>
        /// Created only by a full, non-disposal initialization. OnCreateOptionsMenu hands it the
        /// menu items, and OnDestroy disposes it and sets it to null.
        /// </summary>
        private MainViewModelBinder ViewModelBinder;

        /// <summary>
        /// Assigned only by an Activation navigation. It is cleared by a Back navigation, which
        /// also removes it from the stack, and again in OnDestroy.
        /// </summary>
        private MainViewModel ViewModel;

        /// <summary>
        /// Menu creation, configuration updates and the view model's navigation callbacks all do
        /// nothing until both the view model and the binder exist.
        /// </summary>
        private bool IsBound => ViewModel is not null && ViewModelBinder is not null;

        /// <summary>
        /// Once set, InitializeViewIfRequired and OnResume return at once, so an activity that is
        /// finishing never binds.
        /// </summary>
        private bool IsDestroying;

        /// <summary>
        /// Prevents a second initialization. It is also set by the disposal-only path, so a later
        /// full initialization cannot follow it.
        /// </summary>
        private bool IsInitialized;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_main);

            FindViewById<View>(Resource.Id.rootLayout).SetBackgroundColor(ThemeManager.CurrentTheme.BackgroundColor);
            FindViewById<View>(Resource.Id.rlPaginatorRoot).SetBackgroundColor(ThemeManager.CurrentTheme.PaginatorBarColor);

            // The binder blends the toolbar colour while scrolling and expects a ColorDrawable here.
            var toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            toolbar.Background = new Android.Graphics.Drawables.ColorDrawable(ThemeManager.CurrentTheme.MainMenuBarColor);
            SetSupportActionBar(toolbar);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetHomeButtonEnabled(true);

            // A null settings set or device settings counts as false here. The status bar colour
            // is the menu bar colour blended towards opaque black by the theme's factor.
            if (State.SettingsSet?.DeviceSettings?.UseColorStatusBar == true)
            {
                this.Window.ClearFlags(WindowManagerFlags.TranslucentStatus);
                this.Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
                this.Window.SetStatusBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.MainMenuBarColor, Color.Argb(255, 0, 0, 0), ThemeManager.CurrentTheme.StatusBarBlendFactor));
            }

            // The navigation bar is coloured either way. It takes the menu bar colour when the
            // setting is on, and otherwise the background blended towards the theme's black.
            if (State.SettingsSet?.DeviceSettings?.UseColorNavigationBar == true)
            {
                this.Window.SetNavigationBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.MainMenuBarColor, Color.Argb(255, 0, 0, 0), ThemeManager.CurrentTheme.NavigationBarBlendFactor));
            }
            else
            {
                this.Window.SetNavigationBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.BackgroundColor, ThemeManager.CurrentTheme.BlackColor, ThemeManager.CurrentTheme.NavigationBarBlendFactor));
            }

            // Started without a view model (a restore fallback elsewhere), the app starts over
            // from the splash screen.
            if (LifecycleHelper.ShouldRestartApp(this, this.ApplicationContext))
            {
                // This is set before restarting so that the OnResume and OnDestroy that follow
                // Finish skip initialization.
                IsDestroying = true;
                LifecycleHelper.RestartApp(this, this.ApplicationContext);
                Finish();

                return;
            }

            // From Android P onward the task description takes a drawable resource id. Older
            // versions need a decoded bitmap and the obsolete constructor.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.P)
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
        /// OnDestroy calls this with forDisposal true. That path only loads the view model from the
        /// intent, so OnNavigatedFrom can remove it, and it creates no binder.
        /// </summary>
        private void InitializeViewIfRequired(bool forDisposal = false)
        {
            if (IsDestroying)
            {
                return;
            }

            if (!IsInitialized && LifecycleHelper.CheckIfRequiresInitialization(this, forDisposal, ViewModel))
            {
                // A deferred initialization leaves IsInitialized false, so OnResume or OnDestroy
                // retries it.
                if (LifecycleHelper.IsLazyInitialization(this, forDisposal))
                {
                    return;
                }

                // The intent holds an integer reference (-1 when missing) that GetExtra resolves.
                // OnNavigatedTo assigns ViewModel only in Activation mode.
                OnNavigatedTo(new NavigationEventArgs(GetExtra<MainViewModel>(this.Intent.GetIntExtra("__vmr", -1))));

                if (!forDisposal)
                {
                    // The viewport sizes are set on the view model before BindTo reads them.
                    OnConfigurationChanged(null);

                    // The binder is created only after the sizes are set, because BindTo reads
                    // them.
                    ViewModelBinder = new MainViewModelBinder();
                    ViewModelBinder.BindTo(this, this.ApplicationContext, ViewModel);
                }

                IsInitialized = true;
            }
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            // Returning false shows no menu until the screen is bound.
            if (!IsBound)
                return false;

            this.MenuInflater.Inflate(Resource.Menu.topbar_main, menu);

            ViewModelBinder.ActionStandardMode = menu.FindItem(Resource.Id.action_standard_mode);
            ViewModelBinder.ActionBatchDownloadMode = menu.FindItem(Resource.Id.action_batch_download_mode);
            ViewModelBinder.ActionSetTags = menu.FindItem(Resource.Id.action_set_tags);
            ViewModelBinder.ActionSettings = menu.FindItem(Resource.Id.action_settings);
            ViewModelBinder.ActionDownloadAllHighlighted = menu.FindItem(Resource.Id.action_download_all_highlighted);
            // The downloads and news items show a badge (tvDownloadStatus) in their own action
            // view, whose clicks are forwarded to OnOptionsItemSelected.
            ViewModelBinder.ActionCheckActiveDownloads = WithBadge(menu.FindItem(Resource.Id.action_downloads));
            ViewModelBinder.ActionCancel = menu.FindItem(Resource.Id.action_cancel);
            ViewModelBinder.ActionCheckNews = WithBadge(menu.FindItem(Resource.Id.action_news));
            ViewModelBinder.ActionSecondaryCheckNews = menu.FindItem(Resource.Id.action_about);

            // Runs once every item reference has been assigned, so the binder can update them all
            // in one pass.
            ViewModelBinder.EnforceUpdate();

            return true;
        }

        /// <summary>
        /// A custom action view replaces the normal item rendering. The item's icon is therefore
        /// copied into the layout, and the view's clicks are forwarded because they would not reach
        /// OnOptionsItemSelected otherwise.
        /// </summary>
        private IMenuItem WithBadge(IMenuItem item)
        {
            item.SetActionView(Resource.Layout.serviceroundimagebutton);
            item.ActionView.FindViewById<ImageView>(Resource.Id.DrawableContainer).SetImageDrawable(item.Icon);
            item.ActionView.Click += (o, e) => { OnOptionsItemSelected(item); };
            return item;
        }

        public override void OnConfigurationChanged(Configuration? newConfig)
        {
            // A null config comes from this class's own calls. The base handler only receives real
            // changes.
            if (newConfig is not null)
            {
                base.OnConfigurationChanged(newConfig);
            }

            if (!IsBound)
                return;

            // Refreshes State.Screen before it is read below.
            OrientationHelper.UpdateScreenData(this);

            ViewModel.LastKnownOrientation = State.Screen.Orientation;
            // The grid sizes are set only once, while the height is still 0; later calls only
            // update the orientation. For example, with a 1920×1080 screen and no framework
            // ActionBar (null counts as 0), the heights become 1920 and the widths 1080.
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
            // Navigation completion is signalled before the bound check, so it happens even when
            // there is no view model.
            NotifyNavigationCompleted();

            if (e.NavigationMode == NavigationMode.Activation)
            {
                ViewModel = (MainViewModel)e.Parameter;
            }

            if (!IsBound)
                return;

            ViewModel.OnNavigatedTo();
        }

        private void OnNavigatedFrom(NavigationEventArgs e)
        {
            // Before any Activation there is nothing to notify or remove.
            if (ViewModel is null) return;

            if (IsBound) ViewModel.OnNavigatedFrom();

            // Only Back, which OnDestroy sends, drops the view model. Forward, sent from OnPause,
            // keeps it for the next resume.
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

        protected override void OnResume()
        {
            base.OnResume();
            if (IsDestroying)
                return;

            // This may complete an initialization that was deferred in OnCreate.
            InitializeViewIfRequired();

            // Back mode keeps the current ViewModel and only re-notifies it.
            OnNavigatedTo(new NavigationEventArgs(NavigationMode.Back));

            OnConfigurationChanged(null);

            // A column count saved in Settings applies on return: the grid keeps its size, so
            // its size handler does not run.
            if (ViewModelBinder?.gridLayoutManager != null)
                ViewModelBinder.UpdateColumns();
            ViewModelBinder?.thumbnailGridAdapter?.EnsureSizesAreUpdated();
            // The user may have signed in or out on another screen.
            if (IsBound)
                ViewModelBinder.BindNavigationDrawer();
        }

        protected override void OnDestroy()
        {
            // An activity whose initialization was deferred still loads its view model here, so
            // that the Back navigation below can take it off the stack.
            InitializeViewIfRequired(true);

            OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Back));

            // The binder is disposed after the navigation call, because OnNavigatedFrom checks
            // IsBound, which needs the binder.
            GCHelper.DisposeAndSetNull(ref ViewModelBinder);
            ViewModel = null;

            base.OnDestroy();
        }

        public override void OnBackPressed()
        {
            // An open drawer is closed first; only a second back press leaves the screen.
            if (ViewModelBinder?.dlNavigation?.IsDrawerOpen(GravityCompat.Start) == true)
            {
                ViewModelBinder.dlNavigation.CloseDrawer(GravityCompat.Start);
                return;
            }

            base.OnBackPressed();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                // The home button, enabled in OnCreate, opens the drawer instead of navigating up.
                case Android.Resource.Id.Home:
                    ViewModelBinder?.dlNavigation?.OpenDrawer(GravityCompat.Start);
                    return true;
                case Resource.Id.action_downloads:
                    // The third argument activates the new view model; once that succeeds, the
                    // first argument starts its activity. The downloads screen gets a new engine
                    // for itself, with the download summary's items as its context items.
                    return TryActivateAndAddToStack<DownloadsViewModel>(
                        newViewModel =>
                        {
                            var activity2 = new Intent(this.ApplicationContext, typeof(DownloadsActivity));
                            activity2.PutExtra("__vmr", MakeExtra(newViewModel));
                            this.StartActivity(activity2);

                            return true;
                        },
                        null,
                        (newViewModel, onSuccess, onFailure) => newViewModel.Activate(
                            new NavigationContext { Engine = new NavigationEngine(newViewModel, false), ContextItems = DownloadManager.DownloadsSummary.DownloadsItems }, onSuccess, onFailure));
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
                            var activity2 = new Intent(this.ApplicationContext, typeof(SettingsActivity));
                            // The settings view model is also stored in State.SettingsViewModel
                            // before being passed to the activity.
                            activity2.PutExtra("__vmr", MakeExtra(State.SettingsViewModel = newViewModel));
                            this.StartActivity(activity2);

                            return true;
                        },
                        null,
                        (newViewModel, onSuccess, onFailure) => newViewModel.Activate<SettingsViewModel>(ViewModel.NavigationContext.Clone(), onSuccess, onFailure));
                case Resource.Id.action_batch_download_mode:
                    ViewModel.ChangeToMode(ApplicationMode.BatchDownloadMode);
                    return true;
                case Resource.Id.action_standard_mode:
                // Cancel, shown in batch download mode, has the same effect as choosing standard
                // mode.
                case Resource.Id.action_cancel:
                    ViewModel.ChangeToMode(ApplicationMode.StandardMode);
                    return true;
                case Resource.Id.action_download_all_highlighted:
                    ViewModel.DownloadAllHighlighted();
                    return true;
                case Resource.Id.action_about:
                // Both items open the news screen. The null activation argument passes no
                // activation step.
                case Resource.Id.action_news:
                    return TryActivateAndAddToStack<NewsViewModel>(
                        newViewModel =>
                        {
                            var activity2 = new Intent(this.ApplicationContext, typeof(NewsActivity));
                            activity2.PutExtra("__vmr", MakeExtra(newViewModel));
                            this.StartActivity(activity2);

                            return true;
                        },
                        null,
                        null);
                default:
                    return base.OnOptionsItemSelected(item);
            }
        }

        protected override void OnRestoreInstanceState(Bundle savedInstanceState)
        {
            try
            {
                base.OnRestoreInstanceState(savedInstanceState);
            }
            catch (Exception)
            {
                // If the saved state cannot be restored, a fresh MainActivity is started at the
                // top of a cleared task. The failing instance continues with its own lifecycle.
                var activity2 = new Intent(this, typeof(MainActivity));
                activity2.AddFlags(ActivityFlags.ClearTop);
                activity2.AddFlags(ActivityFlags.SingleTop);
                activity2.AddFlags(ActivityFlags.NewTask);
                this.StartActivity(activity2);
            }
        }
    }
}
