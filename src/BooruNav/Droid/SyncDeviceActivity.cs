/*
 * Device registration screen with deferred setup. OnCreate themes the window and then calls
 * InitializeViewIfRequired; LifecycleHelper may postpone that work until OnResume calls it again.
 * When setup is allowed, the view model is taken using the intent's id and bound with
 * SyncDeviceViewModelBinder, and only then does the options menu appear. On destroy the same
 * routine can fetch the view model without binding it, so the Back departure can still remove it
 * from the navigation stack.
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
    /// Android delivers size, orientation and keyboard changes to OnConfigurationChanged instead of
    /// recreating the activity, so the deferred setup and its binding survive them.
    /// </summary>
    [Activity(Label = "Register device", Theme = "@style/Theme.AppCompat.NoActionBar", ResizeableActivity = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.SmallestScreenSize |
        ConfigChanges.ScreenLayout | ConfigChanges.KeyboardHidden | ConfigChanges.Orientation, StateNotNeeded = true)]
    public class SyncDeviceActivity : AppCompatActivity
    {
        private SettingsSyncDeviceViewModel ViewModel;
        private SyncDeviceViewModelBinder ViewModelBinder;
        /// <summary>
        /// IsDestroying stops setup and resume work once a restart has been handed off.
        /// IsInitialized lets setup finish at most once per instance.
        /// </summary>
        private bool IsDestroying, IsInitialized;

        private bool IsBound
        {
            // False before setup creates the binder, and again after a Back departure clears the
            // view model.
            get => ViewModel != null && ViewModelBinder != null;
        }

        protected override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_syncdevice);

            FindViewById<View>(Resource.Id.mainView).SetBackgroundColor(ThemeManager.CurrentTheme.BackgroundColor);

            var toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            toolbar.Background = new ColorDrawable(ThemeManager.CurrentTheme.MainMenuBarColor);
            SetSupportActionBar(toolbar);

            if (State.SettingsSet?.DeviceSettings?.UseColorStatusBar == true)
            {
                Window.ClearFlags(WindowManagerFlags.TranslucentStatus);
                Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
                // The colour applies only after translucency is cleared and bar backgrounds are
                // enabled. It is the menu bar colour darkened toward black by the theme's factor.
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
                // The arrow is changed only if the setting forces it or the device is on API 24 or
                // later, where multi-window mode can be queried. For example, API 30 with the
                // setting off in full screen hides the arrow.
                if (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || Build.VERSION.SdkInt >= BuildVersionCodes.N)
                {
                    SupportActionBar?.SetDisplayHomeAsUpEnabled(
                        State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode);
                }
            }

            // On restart the activity finishes without setup, and IsDestroying keeps later resumes
            // from trying.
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
            // Skips setup if a restart is under way or setup is already done, and also unless
            // LifecycleHelper says it is needed for this view model and purpose.
            if (IsDestroying || IsInitialized || !LifecycleHelper.CheckIfRequiresInitialization(this, forDisposal, ViewModel))
            {
                return;
            }
            
            // A lazy result returns without setting IsInitialized, so the next OnResume tries
            // again.
            if (LifecycleHelper.IsLazyInitialization(this, forDisposal))
            {
                return;
            }

            // The int extra, or -1 if missing, selects the view model. The binder is still null,
            // so this only stores the view model.
            OnNavigatedTo(new NavigationEventArgs(DalbeNia.Emvvm.State.GetExtra<SettingsSyncDeviceViewModel>(Intent.GetIntExtra("__vmr", -1))));
            // For disposal only the view model is fetched. No binder is created, so IsBound stays
            // false and a closing screen never receives ViewModel.OnNavigatedTo.
            if (!forDisposal)
            {
                OnConfigurationChanged(null);
                ViewModelBinder = new SyncDeviceViewModelBinder();
                ViewModelBinder.BindTo(this, this.ApplicationContext, ViewModel);
            }            
            IsInitialized = true;            
        }


        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            // Returns false, so no menu is shown, while the screen is unbound. The register item
            // therefore cannot appear before a view model exists.
            if (!IsBound)
            {
                return false;
            }
            MenuInflater.Inflate(Resource.Menu.settings_sync_device_menu, menu);
            return true;
        }

        public override void OnConfigurationChanged(Configuration newConfig)
        {
            // Null skips the base call, so setup can use this method just to refresh the back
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
            // Only the Activation event from setup supplies the view model.
            if (e.NavigationMode == NavigationMode.Activation)
            {
                ViewModel = (SettingsSyncDeviceViewModel)e.Parameter;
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
            // A screen that never got a view model ends here. One fetched only for disposal skips
            // OnNavigatedFrom but is still removed from the stack on Back.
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
            // Setup is retried for the lazy case. The Back event then notifies the view model only
            // if it is now bound.
            InitializeViewIfRequired();
            OnNavigatedTo(new NavigationEventArgs(NavigationMode.Back));
        }

        protected override void OnDestroy()
        {
            // Makes sure a never-initialized screen still fetches its view model, so the Back step
            // below can clean it up.
            InitializeViewIfRequired(true);            
            OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Back));
            // Disposed after the Back departure, because OnNavigatedFrom needs IsBound to notify
            // the view model.
            GCHelper.DisposeAndSetNull(ref ViewModelBinder);
            base.OnDestroy();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                case Resource.Id.mi_topbarBack:
                    OnBackPressed();
                    return true;
                case Resource.Id.mi_registerDevice:
                    // Registration runs only if the command accepts the current request. The item
                    // counts as handled either way.
                    if (ViewModel.RegisterDeviceCommand.CanExecute(ViewModel.DeviceRegistrationRequest))
                    {
                        ViewModel.RegisterDeviceCommand.Execute(ViewModel.DeviceRegistrationRequest);
                    }
                    return true;
                default:
                    return base.OnOptionsItemSelected(item);
            }
        }


        protected override void OnRestoreInstanceState(Bundle? savedInstanceState)
        {
            try
            {
                // If the base restore throws, this flag stays set and MainActivity is started
                // instead. ClearTop with SingleTop reuses a running MainActivity and finishes the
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
