/*
 * Activity that shows the settings screen for a SettingsViewModel handed over through the intent,
 * and maps Android lifecycle events onto the view model's navigation callbacks. OnCreate applies
 * theme colors and bar flags, may restart the app and finish early, and otherwise resolves the
 * view model from the "__vmr" extra and binds it through a SettingsViewModelBinder. IsBound gates
 * the menu, configuration handling and navigation calls until both the view model and the binder
 * exist. OnPause reports a forward navigation, OnResume reports navigated-to, and OnDestroy
 * removes the view model from the navigation stack before disposing the binder.
 */
using System;
using DalbeNia.Emvvm;
using DalbeNia.Helpers;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using BooruNav.Droid.Binders;
using BooruNav.Droid.PlatformEvents;
using BooruNav.Droid.PlatformUtils;
using BooruNav.Services;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using BooruNav.Models.Settings;
using BooruNav.ViewModels;

namespace BooruNav.Droid
{
    [Activity(Theme = "@style/Theme.AppCompat.NoActionBar", Label = "Settings", ConfigurationChanges = ConfigChanges.KeyboardHidden | ConfigChanges.SmallestScreenSize | ConfigChanges.ScreenSize | ConfigChanges.ScreenLayout | ConfigChanges.Orientation, ResizeableActivity = true, StateNotNeeded = true)]
    [Register("boorunav.Droid.SettingsActivity")]
    public class SettingsActivity : AppCompatActivity
    {
        SettingsViewModel ViewModel;
        SettingsViewModelBinder ViewModelBinder;
        /// <summary>
        /// Set only on the restart path in OnCreate, so OnResume skips navigation work for the
        /// instance that is finishing.
        /// </summary>
        bool IsDestroying;

        bool IsBound => ViewModel != null && ViewModelBinder != null;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            
            SetContentView(Resource.Layout.activity_settings); // This one can be set once

            /* This one can be set once */
            FindViewById(Resource.Id.screenBackground).SetBackgroundColor(ThemeManager.CurrentTheme.BackgroundColor);

            /* This one can be set once */
            var toolBar = FindViewById<Toolbar>(Resource.Id.toolBar);
            // The toolbar color is fixed for the activity's lifetime; theme changes are not
            // reapplied here.
            toolBar.Background = new Android.Graphics.Drawables.ColorDrawable(ThemeManager.CurrentTheme.MainMenuBarColor);
            SetSupportActionBar(toolBar);

            /* This one can be done once again on configuration changed if SettingsSet is null, otherwise set it once */
            if (State.SettingsSet?.DeviceSettings?.UseColorStatusBar == true)
            {
                // Clearing translucency and enabling system bar backgrounds are needed for
                // SetStatusBarColor to take effect; the color is the menu bar color blended with
                // opaque black using the theme's status bar factor.
                Window.ClearFlags(WindowManagerFlags.TranslucentStatus);
                Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
                Window.SetStatusBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.MainMenuBarColor, Android.Graphics.Color.Argb(255, 0, 0, 0), ThemeManager.CurrentTheme.StatusBarBlendFactor));
            }
            
            /* This one can be done once again on configuration changed if SettingsSet is null, otherwise set it once */
            if (State.SettingsSet?.DeviceSettings?.UseColorNavigationBar == true)
            {
                Window.SetNavigationBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.MainMenuBarColor, Android.Graphics.Color.Argb(255, 0, 0, 0), ThemeManager.CurrentTheme.NavigationBarBlendFactor));
            }
            else
            {
                // Without the colored navigation bar setting, the bar is derived from the screen
                // background and the theme's black color instead.
                Window.SetNavigationBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.BackgroundColor, ThemeManager.CurrentTheme.BlackColor, ThemeManager.CurrentTheme.NavigationBarBlendFactor));
            }

            /* This one can be done once again on configuration changed if SettingsSet is null, otherwise set it once */
            if (State.SettingsSet != null)
            {
                // Below Android N, the back arrow is touched only when the setting is on. From N
                // up, it is shown when the setting is on or the activity is in multi-window mode,
                // and hidden otherwise.
                if (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || Build.VERSION.SdkInt >= BuildVersionCodes.N)
                {
                    SupportActionBar?.SetDisplayHomeAsUpEnabled(State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode);
                }
            }

            // On restart, the method returns before the view model lookup and binding, so IsBound
            // stays false for this instance.
            if (LifecycleHelper.ShouldRestartApp(this, ApplicationContext))
            {
                IsDestroying = true;

                LifecycleHelper.RestartApp(this, ApplicationContext);

                this.Finish();

                return;
            }

            // The view model is looked up by the int "__vmr" extra, which is -1 when the extra is
            // absent. OnNavigatedTo stores the parameter as ViewModel only for an Activation-mode
            // event, and ViewModel.OnNavigatedTo runs later from OnResume, because the binder is
            // not assigned yet at this point.
            OnNavigatedTo(new NavigationEventArgs(DalbeNia.Emvvm.State.GetExtra<SettingsViewModel>(Intent.GetIntExtra("__vmr", -1))));

            OnConfigurationChanged(null);

            // bind
            ViewModelBinder = new SettingsViewModelBinder();
            // Binding comes last; from here on, IsBound is true as long as a view model was found.
            ViewModelBinder.BindTo(this, ApplicationContext, ViewModel);
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            // Returning false shows no menu before binding, so the save item cannot be used on an
            // unbound screen.
            if (!IsBound)
            {
                return false;
            }

            MenuInflater.Inflate(Resource.Menu.settings_menu, menu);

            return true;
        }
        
        public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
            // A null configuration marks the internal call from OnCreate; it skips the base call
            // and the orientation update below.
            if (newConfig != null)
            {
                base.OnConfigurationChanged(newConfig);
            }

            if (!IsBound)
            {
                return;
            }

            /* This one can be done once again on configuration changed if SettingsSet is null, otherwise set it once */
            if (State.SettingsSet != null)
            {
                if (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || Build.VERSION.SdkInt >= BuildVersionCodes.N)
                {
                    SupportActionBar?.SetDisplayHomeAsUpEnabled(State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode);
                }
            }

            if (!IsBound)
            {
                return;
            }

            if (newConfig != null)
            {
                // Screen data is refreshed first so the orientation copied into the view model is
                // the new one.
                OrientationHelper.UpdateScreenData(this);

                ViewModel.LastKnownOrientation = State.Screen.Orientation;
            }
        }

        void OnNavigatedTo(NavigationEventArgs e)
        {
            // Navigation completion is reported on every call, even when the activity is not
            // bound.
            DalbeNia.Emvvm.State.NotifyNavigationCompleted();
            
            if (e.NavigationMode == NavigationMode.Activation)
            {
                ViewModel = (SettingsViewModel)e.Parameter;
            }

            if (!IsBound)
            {
                return;
            }

            ViewModel.OnNavigatedTo();
        }

        void OnNavigatedFrom(NavigationEventArgs e)
        {
            if (!IsBound)
            {
                return;
            }

            ViewModel.OnNavigatedFrom();

            // Back mode comes from OnDestroy: the view model leaves the navigation stack and is
            // cleared, making IsBound false; Forward mode from OnPause keeps it.
            if (e.NavigationMode == NavigationMode.Back)
            {
                DalbeNia.Emvvm.State.RemoveFromStack(ViewModel);
                ViewModel = null;
            }
        }

        protected override void OnPause()
        {
            base.OnPause();

            // Each pause is reported as a forward navigation, so the view model stays in the
            // stack.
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
                
            // Back mode does not replace ViewModel, so the instance stored earlier gets
            // ViewModel.OnNavigatedTo again on every resume.
            OnNavigatedTo(new NavigationEventArgs(NavigationMode.Back));
        }

        protected override void OnDestroy()
        {
            // Runs before the binder is released, because OnNavigatedFrom does nothing once
            // IsBound is false.
            OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Back));

            GCHelper.DisposeAndSetNull(ref ViewModelBinder);

            base.OnDestroy();
        }

        public override void OnBackPressed()
        {
            /* Leave as is */
            base.OnBackPressed();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (IsBound)
            {
                switch (item.ItemId)
                {
                    case Resource.Id.action_save:
                        // Saving happens only when the command allows it, and only then does the
                        // screen close; the item is reported as handled in both cases.
                        if (ViewModel.SaveCommand.CanExecute(null))
                        {
                            ViewModel.SaveCommand.Execute(null);

                            OnBackPressed();
                        }
                        return true;
                }
            }

            switch (item.ItemId)
            {
                // Both the platform and the AppCompat home ids go back, and they work even when
                // the activity is not bound.
                case Android.Resource.Id.Home:
                case Resource.Id.homeAsUp:
                    OnBackPressed();
                    return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        protected override void OnRestoreInstanceState(Bundle savedInstanceState)
        {
            try
            {
                // The flag is raised before the base restore and is not reset in this method.
                State.IsInRestoreProcess = true;

                base.OnRestoreInstanceState(savedInstanceState);
            }
            catch (Exception)
            {
                /* In case the user put the app for extended periods of time while having the app focused to this activity, Android would keep the app's process alive, but remove the stack from memory, reinitializing the app instead.
                   This is a generic catch because this behavior depends on system's background data usage restrictions. */
                // we need to go back to the root activity
                var intent = new Intent(this, typeof(MainActivity));
                // ClearTop with SingleTop brings an existing MainActivity to the front and clears
                // the activities above it; NewTask lets it start from this context. This activity
                // itself is not finished here.
                intent.AddFlags(ActivityFlags.ClearTop);
                intent.AddFlags(ActivityFlags.SingleTop);
                intent.AddFlags(ActivityFlags.NewTask);
                StartActivity(intent);
            }
        }
    }
}
