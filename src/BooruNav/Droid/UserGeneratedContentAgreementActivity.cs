/*
 * Runs the user generated content agreement screen. OnCreate applies theme colours to the
 * background, toolbar, status bar and navigation bar, then either restarts the app and finishes or
 * fetches the view model from State by an intent index, activates it and binds it to the layout.
 * Leaving by the back key or by the toolbar first runs the view model's refusal command when that
 * command can execute. OnPause and OnResume notify the view model. OnDestroy removes the view
 * model from State's stack and disposes the binder. IsBound holds back menu, configuration and
 * view model calls until both the view model and the binder exist.
 */
namespace BooruNav.Droid
{
    using System;
    using Android.App;
    using Android.Content;
    using Android.Content.PM;
    using Android.Content.Res;
    using Android.Graphics;
    using Android.Graphics.Drawables;
    using Android.OS;
    using Android.Runtime;
    using Android.Views;
    using AndroidX.AppCompat.App;
    using AndroidX.AppCompat.Widget;
    using Binders;
    using PlatformEvents;
    using PlatformUtils;
    using Services;
    using ViewModels;
    using DalbeNia.Emvvm.Base;
    using DalbeNia.Helpers;

    [Activity(Label = "User Generated Content Agreement",
        Theme = "@style/Theme.AppCompat.NoActionBar",
        ConfigurationChanges =
            ConfigChanges.Orientation | ConfigChanges.ScreenSize | ConfigChanges.ScreenLayout |
            ConfigChanges.KeyboardHidden | ConfigChanges.SmallestScreenSize,
        ResizeableActivity = true,
        StateNotNeeded = true)]
    [Register("boorunav.Droid.UserGeneratedContentAgreementActivity")]
    public class UserGeneratedContentAgreementActivity : AppCompatActivity
    {

        /// <summary>
        /// Set from the Activation parameter in OnCreate and cleared on Back navigation, which runs
        /// from OnDestroy.
        /// </summary>
        private UserGeneratedContentAgreementViewModel ViewModel;

        /// <summary>
        /// Created in OnCreate after the view model is activated; disposed and nulled in OnDestroy.
        /// </summary>
        private UserGeneratedContentAgreementViewModelBinder ViewModelBinder;

        // Prevents problems with lifecycle methods
        private bool IsDestroying = default;

        // required for resetting state if corrupted
        private bool IsBound => ViewModel != null && ViewModelBinder != null;

        // override activity methods as required
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_usergeneratedcontentagreement);

            FindViewById<View>(Resource.Id.mainBaseBackgroundView).SetBackgroundColor(
                ThemeManager.CurrentTheme.BackgroundColor);

            var Toolbar = FindViewById<Toolbar>(Resource.Id.mainToolbar);
            Toolbar.Background = new ColorDrawable(ThemeManager.CurrentTheme.MainMenuBarColor);
            SetSupportActionBar(Toolbar);

            // The status bar gets the menu bar colour blended toward opaque black; a null
            // SettingsSet or DeviceSettings leaves the default.
            if (State.SettingsSet?.DeviceSettings?.UseColorStatusBar == true)
            {
                Window.ClearFlags(WindowManagerFlags.TranslucentStatus);
                Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
                Window.SetStatusBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.MainMenuBarColor,
                    Color.Argb(255, 0, 0, 0), ThemeManager.CurrentTheme.StatusBarBlendFactor));
            }

            // The navigation bar is coloured in both branches: the darkened menu bar when enabled,
            // otherwise the background blended toward the theme's black.
            if (State.SettingsSet?.DeviceSettings?.UseColorNavigationBar == true)
                Window.SetNavigationBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.MainMenuBarColor,
                    Color.Argb(255, 0, 0, 0), ThemeManager.CurrentTheme.NavigationBarBlendFactor));
            else
                Window.SetNavigationBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.BackgroundColor,
                    ThemeManager.CurrentTheme.BlackColor, ThemeManager.CurrentTheme.NavigationBarBlendFactor));


            // Below API N the arrow is only set when forced, and short-circuiting then avoids
            // IsInMultiWindowMode, which is an API 24 property.
            if (State.SettingsSet != null)
                if (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || Build.VERSION.SdkInt >= BuildVersionCodes.N)
                    SupportActionBar?.SetDisplayHomeAsUpEnabled(State.SettingsSet.DeviceSettings
                        .AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode);

            // Storing the restart decision in IsDestroying makes OnResume skip its navigation work
            // for this instance.
            if ((IsDestroying = LifecycleHelper.ShouldRestartApp(this, ApplicationContext)) == true)
            {
                // If the app needs to reboot for any reason, don't continue the lifecycle methods
                LifecycleHelper.RestartApp(this, ApplicationContext); // then restart
                Finish(); // and close the activity so it will appear closed on back press;
                return;
            }

            // The view model is looked up in State by the "__vmr" int extra, defaulting to -1.
            // Activation mode makes OnNavigatedTo store it in ViewModel.
            OnNavigatedTo(new NavigationEventArgs(State.GetExtra<UserGeneratedContentAgreementViewModel>(
                Intent.GetIntExtra("__vmr", -1))));

            // A null configuration skips the base handler and only reapplies the up-arrow rule.
            OnConfigurationChanged(null);

            ViewModelBinder = new UserGeneratedContentAgreementViewModelBinder();
            // Binding uses the ViewModel just set by OnNavigatedTo.
            ViewModelBinder.BindTo(this, ApplicationContext, ViewModel);
        }

        /// <summary>
        /// Returning false while unbound means no menu is shown.
        /// </summary>
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            if (!IsBound)
                return false;

            MenuInflater.Inflate(Resource.Menu.activity_usergeneratedcontentagreement, menu);
            return true;
        }

        /// <summary>
        /// The declared configuration changes arrive here instead of recreating the activity, so
        /// the up arrow is refreshed for the current multi-window state.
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
        /// NotifyNavigationCompleted runs for every navigation. Only Activation replaces ViewModel;
        /// Back, sent from OnResume, reuses the current one.
        /// </summary>
        private void OnNavigatedTo(NavigationEventArgs e)
        {
            State.NotifyNavigationCompleted();

            if (e.NavigationMode == NavigationMode.Activation)
                ViewModel = (UserGeneratedContentAgreementViewModel) e.Parameter;

            if (!IsBound)
                return;

            ViewModel.OnNavigatedTo();
        }

        /// <summary>
        /// Unlike in the sync setup screen, the stack removal also needs a bound view model, so an
        /// unbound one stays on State's stack.
        /// </summary>
        private void OnNavigatedFrom(NavigationEventArgs e)
        {
            if (!IsBound)
                return;

            ViewModel.OnNavigatedFrom();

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

            // A pause counts as forward navigation, so the view model stays in place.
            OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Forward));
        }

        protected override void OnResume()
        {
            base.OnResume();

            if (IsDestroying)
                return;

            // Lazy initialization is turned off in LifecycleHelper once this screen resumes
            // normally.
            LifecycleHelper.DisableLazyInitialization();

            OnNavigatedTo(new NavigationEventArgs(NavigationMode.Back));
        }

        protected override void OnDestroy()
        {
            // Back mode removes the view model from State's stack and nulls it before the binder
            // is disposed.
            OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Back));
            GCHelper.DisposeAndSetNull(ref ViewModelBinder);

            base.OnDestroy();
        }


        /// <summary>
        /// Both the system back key and the toolbar route through here, so leaving the screen
        /// counts as refusing whenever the refusal command can run. The base call then closes the
        /// activity either way.
        /// </summary>
        public override void OnBackPressed()
        {
            if (IsBound)
                if (ViewModel.NoIRefuseCommand.CanExecute(null)) 
                    ViewModel.NoIRefuseCommand.Execute(null);
            base.OnBackPressed();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            var id = item.ItemId;

            // The home arrow and the menu's go-back item both call OnBackPressed and so also
            // trigger the refusal command.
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
                // started with ClearTop and SingleTop, which brings an existing instance forward
                // and clears the activities above it.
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
