/*
 * Hosts the news screen, whose view model is taken from a shared store by an integer intent extra.
 * OnCreate themes the window and may restart the app; otherwise it navigates to that view model
 * and binds it. Pause and resume are treated as navigating away and back, and a pause while
 * finishing removes the view model from the shared stack. The back key, the Home arrow and the
 * Back menu item all go through OnBackPressed, which first marks news as read while bound, and two
 * bound-only menu items open web pages.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using BooruNav.Droid.Binders;
using BooruNav.Droid.PlatformEvents;
using BooruNav.Droid.PlatformUtils;
using BooruNav.Models.Settings;
using BooruNav.Services;
using BooruNav.ViewModels;
using Emvvm = DalbeNia.Emvvm;
using GCHelper = DalbeNia.Helpers.GCHelper;
using ColorHelper = DalbeNia.Helpers.ColorHelper;
using Xamarin.Essentials;

namespace BooruNav.Droid
{
    [Activity(Label = "News"
        , ResizeableActivity = true
        , StateNotNeeded = true
        , ConfigurationChanges = ConfigChanges.KeyboardHidden | ConfigChanges.ScreenLayout | ConfigChanges.ScreenSize | ConfigChanges.SmallestScreenSize | ConfigChanges.Orientation
        , Theme = "@style/Theme.AppCompat.NoActionBar")]
    [Register("boorunav.Droid.NewsActivity")]
    public class NewsActivity : AppCompatActivity
    {
        #region Private Properties
        private NewsViewModel ViewModel { get; set; }
        private NewsViewModelBinder ViewModelBinder;
        /// <summary>
        /// Both the view model and the binder must exist; every handler that touches the view model
        /// checks this first.
        /// </summary>
        private bool IsBound { get => ViewModel != null && ViewModelBinder != null; }
        /// <summary>
        /// Set only when OnCreate hands off to an app restart, so the OnResume that can still
        /// follow does not navigate to a view model that was never loaded.
        /// </summary>
        private bool IsDestroying { get; set; }
        #endregion

        #region Public Methods
        #region Life cycle methods
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.ActivityNews);

            FindViewById<View>(Resource.Id.RootContainerView).SetBackgroundColor(ThemeManager.CurrentTheme.BackgroundColor);

            var toolbar = FindViewById<Toolbar>(Resource.Id.ToolBarMain);
            ((View)toolbar).Background = new Android.Graphics.Drawables.ColorDrawable(ThemeManager.CurrentTheme.MainMenuBarColor);
            SetSupportActionBar(toolbar);

            // The status bar takes the menu bar colour blended toward opaque black by the theme's
            // blend factor, and only when the device setting asks for it.
            if (State.SettingsSet?.DeviceSettings?.UseColorStatusBar == true)
            {
                Window.ClearFlags(WindowManagerFlags.TranslucentStatus);
                Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
                Window.SetStatusBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.MainMenuBarColor, Android.Graphics.Color.Argb(255, 0, 0, 0), (double)ThemeManager.CurrentTheme.StatusBarBlendFactor));
            }

            if (State.SettingsSet?.DeviceSettings?.UseColorNavigationBar == true)
            {
                Window.SetNavigationBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.MainMenuBarColor, Android.Graphics.Color.Argb(255, 0, 0, 0), (double)ThemeManager.CurrentTheme.NavigationBarBlendFactor));
            }
            else
            {
                // With the coloured navigation bar off, the bar still follows the theme, blending
                // the background colour with the theme's black.
                Window.SetNavigationBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.BackgroundColor, ThemeManager.CurrentTheme.BlackColor, (double)ThemeManager.CurrentTheme.NavigationBarBlendFactor));
            }
            // IsInMultiWindowMode exists only from API 24 (N), so on older systems the arrow is
            // set only when the setting forces it.
            if (State.SettingsSet?.DeviceSettings?.AlwaysDisplayTopBarBackArrow == true
                || Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.N)
            {
                SupportActionBar?.SetDisplayHomeAsUpEnabled(State.SettingsSet?.DeviceSettings?.AlwaysDisplayTopBarBackArrow == true || IsInMultiWindowMode);
            }

            // The restart check runs before any view model is fetched, so a restarting activity
            // finishes without binding anything.
            if (LifecycleHelper.ShouldRestartApp(this, ApplicationContext))
            {
                IsDestroying = true;
                LifecycleHelper.RestartApp(this, ApplicationContext);

                Finish();
                return;
            }

            // Reads the integer extra, defaulting to -1, and fetches the view model stored under
            // that key; only Activation navigation assigns ViewModel.
            OnNavigatedTo(new NavigationEventArgs(
                Emvvm.State.GetExtra<NewsViewModel>(Intent.GetIntExtra("__vmr", -1))));

            OnConfigurationChanged(null);

            ViewModelBinder = new NewsViewModelBinder();
            ViewModelBinder.BindTo(this, ApplicationContext, ViewModel);
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            if (!IsBound)
                return false;

            MenuInflater.Inflate(Resource.Menu.MenuNews, menu);
            return true;
        }

        public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
            // OnCreate calls this with null, so the base handler runs only for real configuration
            // changes.
            if (newConfig != null)
                base.OnConfigurationChanged(newConfig);

            if (!IsBound)
                return;

            if (State.SettingsSet?.DeviceSettings?.AlwaysDisplayTopBarBackArrow == true
                || Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.N)
            {
                SupportActionBar?.SetDisplayHomeAsUpEnabled(State.SettingsSet?.DeviceSettings?.AlwaysDisplayTopBarBackArrow == true || IsInMultiWindowMode);
            }
        }

        private void OnNavigatedTo(NavigationEventArgs e)
        {
            Emvvm.State.NotifyNavigationCompleted();

            // Other navigation modes keep the view model already held, which lets OnResume reuse
            // it after a non-finishing pause.
            if (e.NavigationMode == NavigationMode.Activation)
                ViewModel = (NewsViewModel)e.Parameter;

            if (!IsBound)
                return;

            ViewModel.OnNavigatedTo();
        }

        private void OnNavigatedFrom(NavigationEventArgs e)
        {
            if (!IsBound)
                return;

            ViewModel.OnNavigatedFrom();

            // Forward navigation is final: the view model leaves the shared stack and the
            // reference is dropped, so IsBound turns false.
            if (e.NavigationMode == NavigationMode.Forward)
            {
                Emvvm.State.RemoveFromStack(ViewModel);
                ViewModel = null;
            }
        }

        /// <summary>
        /// Pausing while finishing counts as forward navigation, so the view model is notified,
        /// removed from the stack and cleared; otherwise it is only notified, so OnResume can renavigate.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();
            OnNavigatedFrom(new NavigationEventArgs(IsFinishing ? NavigationMode.Forward : NavigationMode.Back));
        }

        protected override void OnResume()
        {
            base.OnResume();

            if (IsDestroying)
                return;

            LifecycleHelper.DisableLazyInitialization();
            OnNavigatedTo(new NavigationEventArgs(NavigationMode.Back));
        }

        protected override void OnDestroy()
        {
            // By the time this runs after a finishing pause, ViewModel is already null, so this call returns
            // without acting; it only acts if the activity is destroyed while still bound.
            OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Back));
            // Runs after OnNavigatedFrom because that call needs the binder for IsBound; disposing
            // also nulls the field.
            GCHelper.DisposeAndSetNull(ref ViewModelBinder);

            base.OnDestroy();
        }

        public override void OnBackPressed()
        {
            // News is marked read only while a view model is bound, before the default back
            // handling closes the activity.
            if (IsBound)
                State.NewsManager.MarkAsRead(false);

            base.OnBackPressed();
        }
        #endregion

        #region Menu methods
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // The two link items act only while bound; unbound, they fall through to the base
            // handler.
            if (IsBound)
            switch (item.ItemId)
            {
                case Resource.Id.DonateItem:
                {
                    // The browser task is not awaited, so the menu handler returns at once.
                    Browser.OpenAsync("https://patreon.com/example-maker").ConfigureAwait(false);
                    return true;
                }
                case Resource.Id.BooruNavWebItem:
                {
                    Browser.OpenAsync("https://maker.example/booru-nav").ConfigureAwait(false);
                    return true;
                }
            }

            switch (item.ItemId)
            {
                // The action bar's Home arrow and the Back menu item share the same path as the
                // back key.
                case Android.Resource.Id.Home:
                case Resource.Id.BackItem:
                {
                    OnBackPressed();
                    return true;
                }
            }

            return base.OnOptionsItemSelected(item);
        }
        #endregion

        #region State restoration methods
        protected override void OnRestoreInstanceState(Bundle savedInstanceState)
        {
            try
            {
                // The flag is raised before the base restore so restoring code can tell it is part
                // of a restore.
                State.IsInRestoreProcess = true;
                base.OnRestoreInstanceState(savedInstanceState);
            }
            catch (System.Exception)
            {
                // If restoring fails, the main activity is started instead; ClearTop with
                // SingleTop reuses an existing instance and clears the activities above it.
                var intent = new Android.Content.Intent(this, typeof(MainActivity));
                intent.AddFlags(Android.Content.ActivityFlags.ClearTop);
                intent.AddFlags(Android.Content.ActivityFlags.SingleTop);
                intent.AddFlags(Android.Content.ActivityFlags.NewTask);
                StartActivity(intent);
            }
        }
        #endregion
        #endregion
    }
}
