/*
 * Runs the login screen. It colours the toolbar and system bars from the current theme, then takes
 * a LoginViewModel from the shared navigation state using an id in the launching intent, and binds
 * it to the views with LoginViewModelBinder. Android lifecycle callbacks become navigation events.
 * OnResume means navigating to the screen. OnPause is a forward departure that keeps the view
 * model. OnDestroy is a back departure that removes it from the navigation stack. Most steps check
 * IsBound, so the view model is not called until both it and the binder exist.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Hardware.Camera2;
using Android.Net;
using Android.OS;
using Android.Renderscripts;
using Android.Text;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using AndroidX.RecyclerView.Widget;
using BooruNav.Droid.Binders;
using BooruNav.Droid.PlatformEvents;
using BooruNav.Droid.PlatformUtils;
using BooruNav.Models;
using BooruNav.Models.Settings;
using BooruNav.Services;
using BooruNav.ViewModels;
using Google.Android.Material.ProgressIndicator;
using DalbeNia.Emvvm;
using DalbeNia.Emvvm.Base;
using DalbeNia.Helpers;
using System;
using System.Linq;
using Debug = System.Diagnostics.Debug;
using Environment = System.Environment;
using Random = System.Random;
using Settings = BooruNav.Models.Settings;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace BooruNav.Droid
{
    /// <summary>
    /// For the listed size, layout, orientation and keyboard changes, Android calls
    /// OnConfigurationChanged and keeps the activity, so the bound view model is not rebuilt.
    /// StateHidden keeps the soft keyboard closed when the screen opens.
    /// </summary>
    [Activity(Label = "Login", Name = "boorunav.Droid.LoginActivity", Theme = "@style/Theme.AppCompat.NoActionBar", ResizeableActivity = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.SmallestScreenSize |
       ConfigChanges.ScreenLayout | ConfigChanges.KeyboardHidden | ConfigChanges.Orientation, StateNotNeeded = true, WindowSoftInputMode = SoftInput.StateHidden)]
    public class LoginActivity : AppCompatActivity
    {
        private LoginViewModel ViewModel;
        private LoginViewModelBinder ViewModelBinder;
        /// <summary>
        /// Set when OnCreate hands off to an app restart, so that OnResume does nothing in an
        /// activity that is already finishing.
        /// </summary>
        private bool IsDestroying;

        /// <summary>
        /// False until OnCreate has both taken the view model and created the binder. It turns
        /// false again after a Back departure clears the view model.
        /// </summary>
        private bool IsBound => ViewModel != null && ViewModelBinder != null;

        protected override void OnCreate(Bundle? savedInstanceState)
        {            
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_Login);
            FindViewById<View>(Resource.Id.mainView).SetBackgroundColor(ThemeManager.CurrentTheme.BackgroundColor);

            var toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            toolbar.Background = new ColorDrawable(ThemeManager.CurrentTheme.MainMenuBarColor);
            SetSupportActionBar(toolbar);

            if (State.SettingsSet?.DeviceSettings?.UseColorStatusBar == true)
            {
                // Translucency has to be cleared and bar backgrounds enabled before
                // SetStatusBarColor has any effect. The colour is the menu bar colour blended
                // toward opaque black by the theme's factor.
                Window.ClearFlags(WindowManagerFlags.TranslucentStatus);
                Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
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
                // The arrow shows when the setting forces it or the window is in multi-window
                // mode, which can be queried from API 24 (N). Below N with the setting off, the
                // bar is left untouched. For example, API 28 with the setting off in full screen
                // gives false and hides the arrow. DeviceSettings is read without a null check, so
                // it must be set whenever SettingsSet is.
                if (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || Build.VERSION.SdkInt >= BuildVersionCodes.N)
                {
                    SupportActionBar?.SetDisplayHomeAsUpEnabled(
                        State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode);
                }
            }

            // Returns before any view model work, so no binder is created for an activity that is
            // being finished.
            if (LifecycleHelper.ShouldRestartApp(this, this.ApplicationContext))
            {
                IsDestroying = true;
                LifecycleHelper.RestartApp(this, this.ApplicationContext);
                Finish();
                return;
            }

            // The key's int extra, or -1 if the intent lacks it, selects the view model. The
            // binder does not exist yet, so this call only stores the view model, and
            // ViewModel.OnNavigatedTo waits for the OnResume that follows.
            OnNavigatedTo(new NavigationEventArgs(DalbeNia.Emvvm.State.GetExtra<LoginViewModel>(Intent.GetIntExtra("__vmr", -1))));
            OnConfigurationChanged(null);
            ViewModelBinder = new LoginViewModelBinder();
            ViewModelBinder.BindTo(this, this.ApplicationContext, ViewModel);
        }

        public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
            // A null configuration skips the base call, so this method can also be used just to
            // refresh the back arrow.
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
            // Only the Activation event carries a view model. The Back event from OnResume keeps
            // the one already held.
            if (e.NavigationMode == NavigationMode.Activation)
            {
                ViewModel = (LoginViewModel)e.Parameter;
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
            if (!IsBound)
            {
                return;
            }
            ViewModel.OnNavigatedFrom();
            // Forward, sent from OnPause, keeps the view model for the next resume. Back, sent
            // from OnDestroy, removes it from the shared stack and clears the field.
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

            LifecycleHelper.DisableLazyInitialization();
            OnNavigatedTo(new NavigationEventArgs(NavigationMode.Back));
        }

        protected override void OnDestroy()
        {
            // This must run before the binder is disposed. Once the binder is gone IsBound is
            // false, OnNavigatedFrom returns early, and the view model would stay on the stack.
            OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Back));
            GCHelper.DisposeAndSetNull(ref ViewModelBinder);
            base.OnDestroy();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                // The system up arrow and the toolbar's back item both act like the back button.
                case Android.Resource.Id.Home:
                case Resource.Id.mi_topbarBack:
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
                State.IsInRestoreProcess = true;
                base.OnRestoreInstanceState(savedInstanceState);
            }
            catch (Exception)
            {
                // If the base restore throws, this screen is abandoned and MainActivity is started
                // instead; IsInRestoreProcess stays set on both paths. If MainActivity already
                // runs in the task, ClearTop with SingleTop reuses that instance and finishes the
                // activities above it.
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
