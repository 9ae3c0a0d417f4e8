/*
 * Sync settings screen, built the same way as device registration. OnCreate applies the theme
 * colours to the toolbar and system bars, then calls InitializeViewIfRequired, which
 * LifecycleHelper can defer until a later OnResume. Setup pulls a SettingsSyncViewModel from the
 * shared state using the intent's id, binds it with SyncSettingsViewModelBinder and allows the
 * options menu. The menu can skip back or save the settings and then leave. OnDestroy can fetch
 * the view model without binding, so its Back departure still clears it from the navigation stack.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using AndroidX.DrawerLayout.Widget;
using AndroidX.RecyclerView.Widget;
using BooruNav.Droid.Binders;
using BooruNav.Droid.PlatformEvents;
using BooruNav.Droid.PlatformUtils;
using BooruNav.Models;
using BooruNav.Models.Settings;
using BooruNav.Services;
using BooruNav.ViewModels;
using DalbeNia.Emvvm;
using DalbeNia.Emvvm.Base;
using DalbeNia.Helpers;
using System;
using System.Linq;
using Debug = System.Diagnostics.Debug;
using Android.Transitions;
using Android.Util;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace BooruNav.Droid
{
    /// <summary>
    /// Because the listed size, orientation and keyboard changes are declared, the activity is kept
    /// across them and the bound view model carries over.
    /// </summary>
    [Activity(Label = "Sync settings", Theme = "@style/Theme.AppCompat.NoActionBar", ResizeableActivity = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.SmallestScreenSize |
        ConfigChanges.ScreenLayout | ConfigChanges.KeyboardHidden | ConfigChanges.Orientation, StateNotNeeded = true)]
    public class SyncSettingsActivity : AppCompatActivity
    {
        private SettingsSyncViewModel ViewModel;
        private SyncSettingsViewModelBinder ViewModelBinder;
        /// <summary>
        /// IsDestroying marks an activity handed off to a restart. IsInitialized stops setup from
        /// repeating.
        /// </summary>
        private bool IsDestroying, IsInitialized;

        private bool IsBound
        {
            // Needs both the view model and the binder. It is false during deferred setup, during
            // disposal-only setup and after a Back departure.
            get => ViewModel != null && ViewModelBinder != null;
        }

        protected override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_syncsettings);

            FindViewById<View>(Resource.Id.mainView).SetBackgroundColor(ThemeManager.CurrentTheme.BackgroundColor);

            var toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            toolbar.Background = new ColorDrawable(ThemeManager.CurrentTheme.MainMenuBarColor);
            SetSupportActionBar(toolbar);

            if (State.SettingsSet?.DeviceSettings?.UseColorStatusBar == true)
            {
                Window.ClearFlags(WindowManagerFlags.TranslucentStatus);
                Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
                // SetStatusBarColor takes effect only once translucency is cleared and bar
                // backgrounds are drawn. The colour is the menu bar colour blended toward black.
                Window.SetStatusBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.MainMenuBarColor, Color.Argb(255, 0, 0, 0), ThemeManager.CurrentTheme.StatusBarBlendFactor));
            }

            if (State.SettingsSet?.DeviceSettings?.UseColorNavigationBar == true)
            {
                Window.SetNavigationBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.MainMenuBarColor, Color.Argb(255, 0, 0, 0), ThemeManager.CurrentTheme.NavigationBarBlendFactor));
            }
            else
            {
                Window.SetNavigationBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.BackgroundColor, ThemeManager.CurrentTheme.BlackColor, ThemeManager.CurrentTheme.NavigationBarBlendFactor));
            }

            if (State.SettingsSet != null)
            {
                // The arrow follows the setting or multi-window mode, which can only be queried
                // from API 24. Before API 24 with the setting off, the bar keeps its default. For
                // example, API 29, setting off, split screen shows the arrow.
                if (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || Build.VERSION.SdkInt >= BuildVersionCodes.N)
                {
                    SupportActionBar?.SetDisplayHomeAsUpEnabled(
                        State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode);
                }
            }

            // Restart path: the activity finishes before setup, and IsDestroying makes OnResume
            // return at once.
            if (LifecycleHelper.ShouldRestartApp(this, this.ApplicationContext))
            {
                IsDestroying = true;
                LifecycleHelper.RestartApp(this, this.ApplicationContext);
                Finish();
                return;
            }
            InitializeViewIfRequired();
        }

        private void InitializeViewIfRequired(bool forDisposal = false)
        {
            // Setup stops early after a restart handoff or a completed setup, or when
            // LifecycleHelper reports nothing to initialize for this view model.
            if (IsDestroying
                || IsInitialized
                || !LifecycleHelper.CheckIfRequiresInitialization(this, forDisposal, ViewModel))
            {
                return;
            }

            // A deferred result leaves IsInitialized false, so OnResume will call this again.
            if (LifecycleHelper.IsLazyInitialization(this, forDisposal))
            {
                return;
            }

            // The view model is found by the intent's int extra, -1 when absent. ViewModelBinder
            // is still null here, so the view model is only stored.
            OnNavigatedTo(new NavigationEventArgs(DalbeNia.Emvvm.State.GetExtra<SettingsSyncViewModel>(Intent.GetIntExtra("__vmr", -1))));
            // Disposal skips the binder. The view model is known for removal but never notified.
            if (!forDisposal)
            {
                OnConfigurationChanged(null);
                ViewModelBinder = new SyncSettingsViewModelBinder();
                ViewModelBinder.BindTo(this, this.ApplicationContext, ViewModel);
            }
            // Set on both paths, so the routine runs at most once, even for disposal.
            IsInitialized = true;
        }


        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            // No menu until bound, so the save command is never offered without a view model.
            if (!IsBound)
            {
                return false;
            }
            MenuInflater.Inflate(Resource.Menu.settings_sync_menu, menu);
            return true;
        }

        public override void OnConfigurationChanged(Configuration newConfig)
        {
            // With null the base call is skipped, so setup can call this only to refresh the
            // arrow.
            if (newConfig != null)
            {
                base.OnConfigurationChanged(newConfig);
            }
            if (!IsBound)
            {
                return;
            }

            if (State.SettingsSet != null)
            {
                if (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || Build.VERSION.SdkInt >= BuildVersionCodes.N)
                {
                    SupportActionBar?.SetDisplayHomeAsUpEnabled(
                        State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode);
                }
            }
        }

        //This is called when first time navigated to or when returning to this activity from another activity
        private void OnNavigatedTo(NavigationEventArgs e)
        {
            DalbeNia.Emvvm.State.NotifyNavigationCompleted();
            // Only the Activation event from setup assigns the view model. OnResume's Back event
            // keeps the current one.
            if (e.NavigationMode == NavigationMode.Activation)
            {
                ViewModel = (SettingsSyncViewModel)e.Parameter;
            }

            if (!IsBound)
            {
                return;
            }
            ViewModel.OnNavigatedTo();
        }

        //This is called when this activity goes in background or when forwarding to another activity
        private void OnNavigatedFrom(NavigationEventArgs e)
        {
            // Handles destroy for a screen that never got a view model. A disposal-only view model
            // is not notified but is still removed from the stack on Back.
            if (ViewModel is null) return;

            if (IsBound) ViewModel.OnNavigatedFrom();
            if (e.NavigationMode == NavigationMode.Back)
            {
                DalbeNia.Emvvm.State.RemoveFromStack(ViewModel);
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
            {
                return;
            }
            // Retries a deferred setup, then notifies the view model if binding has now happened.
            InitializeViewIfRequired();
            OnNavigatedTo(new NavigationEventArgs(NavigationMode.Back));
        }

        protected override void OnDestroy()
        {
            InitializeViewIfRequired(true);
            OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Back));
            // Disposed only after the Back departure, which needs IsBound to notify the view
            // model.
            GCHelper.DisposeAndSetNull(ref ViewModelBinder);
            base.OnDestroy();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                case Resource.Id.mi_topbarBack:
                // Skipping leaves like back and saves nothing.
                case Resource.Id.mi_skipSyncSettings:
                    OnBackPressed();
                    return true;
                case Resource.Id.mi_completeSyncSettings:
                    // Saves only if the command accepts the current settings. The screen is left
                    // whether or not the save ran.
                    if (ViewModel.SaveSyncSettingsCommand.CanExecute(ViewModel.SyncSettings))
                    {
                        ViewModel.SaveSyncSettingsCommand.Execute(ViewModel.SyncSettings);
                    }
                    OnBackPressed();
                    return true;
                default:
                    return base.OnOptionsItemSelected(item);
            }
        }


        protected override void OnRestoreInstanceState(Bundle? savedInstanceState)
        {
            try
            {
                // On a failed base restore the flag stays set and MainActivity is started instead.
                // ClearTop with SingleTop brings a running MainActivity forward and closes the
                // activities above it.
                State.IsInRestoreProcess = true;
                base.OnRestoreInstanceState(savedInstanceState);
            }
            catch (Exception)
            {
                var intent = new Intent(this, typeof(MainActivity));
                intent.AddFlags(ActivityFlags.ClearTop);
                intent.AddFlags(ActivityFlags.SingleTop);
                intent.AddFlags(ActivityFlags.NewTask);
                StartActivity(intent);
                return;
            }
        }
    }
}
