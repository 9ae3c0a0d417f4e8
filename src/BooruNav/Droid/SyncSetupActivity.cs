/*
 * Runs the sync setup screen. OnCreate applies theme colours to the background, toolbar, status
 * bar and navigation bar, then either restarts the app and finishes or builds the view through
 * InitializeViewIfRequired. That method fetches the view model from State by an index passed in
 * the intent, activates it through OnNavigatedTo, and creates the binder that ties it to the
 * layout; IsInitialized stops this from repeating. OnPause and OnResume tell the view model it is
 * being left and returned to. OnDestroy fetches the view model if it is still missing, removes it
 * from State's stack and disposes the binder. IsBound holds back menu, configuration and view
 * model calls until both objects exist.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Views;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using AndroidX.Core.Content;
using BooruNav.Droid.Binders;
using BooruNav.Droid.PlatformEvents;
using BooruNav.Droid.PlatformUtils;
using BooruNav.Models.Settings;
using BooruNav.Services;
using BooruNav.ViewModels;
using DalbeNia.Emvvm;
using DalbeNia.Emvvm.Base;
using DalbeNia.Helpers;

namespace BooruNav.Droid
{
    [Activity(Label = "Setup sync",
        Theme = "@style/Theme.AppCompat.NoActionBar",
        ConfigurationChanges =
            ConfigChanges.Orientation | ConfigChanges.ScreenSize | ConfigChanges.ScreenLayout |
            ConfigChanges.KeyboardHidden | ConfigChanges.SmallestScreenSize,
        ResizeableActivity = true,
        StateNotNeeded = true)]
    public class SyncSetupActivity : AppCompatActivity
    {
        /// <summary>
        /// Set by an Activation navigation and cleared on Back navigation, which runs from
        /// OnDestroy.
        /// </summary>
        private SettingsSyncSetupViewModel ViewModel;

        /// <summary>
        /// Created only by a non-disposal initialization and disposed in OnDestroy, which makes
        /// IsBound false.
        /// </summary>
        private SyncSetupViewModelBinder ViewModelBinder;

        // Prevents problems with lifecycle methods
        private bool IsDestroying = default;
        /// <summary>
        /// Once set, later OnResume calls neither fetch the view model again nor create a second
        /// binder.
        /// </summary>
        private bool IsInitialized = default;

        // required for resetting state if corrupted
        private bool IsBound => ViewModel != null && ViewModelBinder != null;

        // override activity methods as required
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_settingssyncsetup);

            FindViewById<View>(Resource.Id.mainBaseBackgroundView).SetBackgroundColor(
                ThemeManager.CurrentTheme.BackgroundColor);

            var Toolbar = FindViewById<Toolbar>(Resource.Id.mainToolbar);
            Toolbar.Background = new ColorDrawable(ThemeManager.CurrentTheme.MainMenuBarColor);
            SetSupportActionBar(Toolbar);

            // The status bar gets the menu bar colour blended toward opaque black by the theme's
            // factor; a null SettingsSet or DeviceSettings skips this.
            if (State.SettingsSet?.DeviceSettings?.UseColorStatusBar == true)
            {
                Window.ClearFlags(WindowManagerFlags.TranslucentStatus);
                Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
                Window.SetStatusBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.MainMenuBarColor,
                    Color.Argb(255, 0, 0, 0), ThemeManager.CurrentTheme.StatusBarBlendFactor));
            }

            // The navigation bar is coloured in both branches: the darkened menu bar colour when
            // enabled, otherwise the background blended toward the theme's black.
            if (State.SettingsSet?.DeviceSettings?.UseColorNavigationBar == true)
                Window.SetNavigationBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.MainMenuBarColor,
                    Color.Argb(255, 0, 0, 0), ThemeManager.CurrentTheme.NavigationBarBlendFactor));
            else
                Window.SetNavigationBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.BackgroundColor,
                    ThemeManager.CurrentTheme.BlackColor, ThemeManager.CurrentTheme.NavigationBarBlendFactor));


            // Below API N the arrow is only set when forced, and short-circuiting then skips
            // IsInMultiWindowMode, which is an API 24 property.
            if (State.SettingsSet != null)
                if (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || Build.VERSION.SdkInt >= BuildVersionCodes.N)
                    SupportActionBar?.SetDisplayHomeAsUpEnabled(State.SettingsSet.DeviceSettings
                        .AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode);

            // The assignment stores the restart decision in IsDestroying, so OnResume and
            // InitializeViewIfRequired bail out for this instance afterwards.
            if ((IsDestroying = LifecycleHelper.ShouldRestartApp(this, ApplicationContext)) == true)
            {
                // If the app needs to reboot for any reason, don't continue the lifecycle methods
                LifecycleHelper.RestartApp(this, ApplicationContext); // then restart
                Finish(); // and close the activity so it will appear closed on back press;
                return;
            }

            InitializeViewIfRequired();
        }

        /// <summary>
        /// Returns without work when destroying, already initialized, not required by
        /// LifecycleHelper, or deferred by lazy initialization. With forDisposal true it fetches
        /// and activates the view model but creates no binder, which lets OnDestroy still remove
        /// the view model from the stack.
        /// </summary>
        private void InitializeViewIfRequired(bool forDisposal = false)
        {
            if (IsDestroying || IsInitialized ||
                !LifecycleHelper.CheckIfRequiresInitialization(this, forDisposal, ViewModel))
                return;

            if (LifecycleHelper.IsLazyInitialization(this, forDisposal))
                return;

            // The view model is looked up in State by the "__vmr" int extra, defaulting to -1 when
            // the extra is absent.
            OnNavigatedTo(new NavigationEventArgs(State.GetExtra<SettingsSyncSetupViewModel>(
                Intent.GetIntExtra("__vmr", -1))));

            if (!forDisposal)
            {
                // A null configuration skips the base handler and only reapplies the up-arrow
                // rule.
                OnConfigurationChanged(null);

                ViewModelBinder = new SyncSetupViewModelBinder();
                ViewModelBinder.BindTo(this, ApplicationContext, ViewModel);
            }

            IsInitialized = true;
        }

        /// <summary>
        /// Returning false while unbound means no menu is shown.
        /// </summary>
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            if (!IsBound)
                return false;

            MenuInflater.Inflate(Resource.Menu.activity_settingssyncsetup, menu);
            return true;
        }

        /// <summary>
        /// Because the attribute lists these configuration changes, rotation and resizing arrive
        /// here instead of recreating the activity, so the up arrow is refreshed for the new
        /// multi-window state.
        /// </summary>
        public override void OnConfigurationChanged(Configuration? newConfig)
        {
            if (newConfig != null)
                base.OnConfigurationChanged(newConfig);

            if (!IsBound)
                return;

            if (State.SettingsSet != null)
                if (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || Build.VERSION.SdkInt >= BuildVersionCodes.N)
                    SupportActionBar?.SetDisplayHomeAsUpEnabled(State.SettingsSet.DeviceSettings
                        .AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode);
        }

        /// <summary>
        /// NotifyNavigationCompleted runs for every navigation. Only Activation replaces ViewModel
        /// from the parameter; Back, sent from OnResume, keeps the current one.
        /// </summary>
        private void OnNavigatedTo(NavigationEventArgs e)
        {
            State.NotifyNavigationCompleted();

            if (e.NavigationMode == NavigationMode.Activation)
                ViewModel = (SettingsSyncSetupViewModel) e.Parameter;

            if (!IsBound)
                return;

            ViewModel.OnNavigatedTo();
        }

        /// <summary>
        /// Forward, sent from OnPause, only notifies the view model. Back also removes it from
        /// State's stack and clears it, and this happens even when it is unbound.
        /// </summary>
        private void OnNavigatedFrom(NavigationEventArgs e)
        {
            if (ViewModel is null) return;

            if (IsBound) ViewModel.OnNavigatedFrom();

            if (e.NavigationMode == NavigationMode.Back)
            {
                State.RemoveFromStack(ViewModel);
                ViewModel = null;
            }
        }

        // override lifecycle methods
        protected override void OnPause()
        {
            base.OnPause();

            // A pause counts as forward navigation, so the view model is kept.
            OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Forward));
        }

        protected override void OnResume()
        {
            base.OnResume();

            if (IsDestroying)
                return;

            // Initialization deferred in OnCreate can finish here, before the view model gets its
            // resume notification.
            InitializeViewIfRequired();

            OnNavigatedTo(new NavigationEventArgs(NavigationMode.Back));
        }

        protected override void OnDestroy()
        {
            // In disposal mode a view model that was never fetched is loaded now, so the next line
            // can remove it from the stack.
            InitializeViewIfRequired(true);

            OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Back));
            GCHelper.DisposeAndSetNull(ref ViewModelBinder);

            base.OnDestroy();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            var id = item.ItemId;

            // The toolbar home arrow and the menu's go-back item both lead to OnBackPressed.
            if (id == Android.Resource.Id.Home || id == Resource.Id.action_goback)
            {
                OnBackPressed();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        protected override void OnRestoreInstanceState(Bundle savedInstanceState)
        {
            try
            {
                // The flag is set before the base restore. If the restore throws, MainActivity is
                // started with ClearTop and SingleTop, which brings an existing instance to the
                // front and clears the activities above it.
                State.IsInRestoreProcess = true;
                base.OnRestoreInstanceState(savedInstanceState);
            } catch (Exception)
            {
                var intent = new Intent(this, typeof(MainActivity));
                intent.AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop | ActivityFlags.NewTask);
                StartActivity(intent);
            }
        }
    }
}
