/*
 * Hosts the downloads screen. It takes a DownloadsViewModel handed over through the "__vmr" intent
 * extra, wraps it in a DownloadsViewModelBinder, and passes Android lifecycle events to the view
 * model as navigation events. OnCreate applies theme colors and then calls
 * InitializeViewIfRequired, which fetches the view model and builds the binder once. OnPause and
 * OnResume report leaving and returning without dropping the view model. OnDestroy reports a back
 * navigation that removes the view model from the stack.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using BooruNav.Droid.Binders;
using BooruNav.Droid.PlatformEvents;
using BooruNav.Droid.PlatformUtils;
using BooruNav.Models;
using BooruNav.Services;
using BooruNav.ViewModels;
using DalbeNia.Emvvm;
using DalbeNia.Helpers;
using System;
using static DalbeNia.Emvvm.State;

namespace BooruNav.Droid
{
    [Activity(Label = "Downloads", Theme = "@style/Theme.AppCompat.NoActionBar", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.KeyboardHidden, ResizeableActivity = true, StateNotNeeded = true)]
    [Register("boorunav.Droid.DownloadsActivity")]
    public class DownloadsActivity : AppCompatActivity
    {
        /// <summary>
        /// OnNavigatedTo assigns this only in Activation mode, and a Back-mode OnNavigatedFrom
        /// clears it. IsBound also needs the binder, so a view model alone does not count as bound.
        /// </summary>
        private DownloadsViewModel ViewModel;
        private DownloadsViewModelBinder ViewModelBinder;

        private bool IsBound => ViewModel is not null && ViewModelBinder is not null;

        /// <summary>
        /// Set only when OnCreate restarts the app. After that, InitializeViewIfRequired and
        /// OnResume return at once, so the finishing activity builds nothing.
        /// </summary>
        private bool IsDestroying;
        private bool IsInitialized;

        protected override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            this.SetContentView(Resource.Layout.activity_downloads);

            this.FindViewById<View>(Resource.Id.RootView).SetBackgroundColor(ThemeManager.CurrentTheme.BackgroundColor);

            var toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.newsToolbar);
            toolbar.Background = new Android.Graphics.Drawables.ColorDrawable(ThemeManager.CurrentTheme.MainMenuBarColor);
            SetSupportActionBar(toolbar);

            // SetStatusBarColor only shows when the status bar is not translucent and the window
            // draws its own system bar backgrounds, hence the flag changes. The color is the menu
            // bar color pulled toward opaque black by StatusBarBlendFactor.
            if (State.SettingsSet?.DeviceSettings?.UseColorStatusBar == true)
            {
                this.Window.ClearFlags(Android.Views.WindowManagerFlags.TranslucentStatus);
                this.Window.AddFlags(Android.Views.WindowManagerFlags.DrawsSystemBarBackgrounds);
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

            if (State.SettingsSet is not null)
            {
                // IsInMultiWindowMode exists from Android N on, so older devices reach this only
                // when the setting forces the arrow. For example, on Android N outside
                // multi-window with the setting off, the arrow is hidden. On an older device with
                // the setting off, the action bar is left untouched.
                if ((Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.N) || State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow)
                {
                    this.SupportActionBar?.SetDisplayHomeAsUpEnabled(State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || this.IsInMultiWindowMode);
                }
            }

            // A restart stops setup here, before any view model is fetched.
            if (LifecycleHelper.ShouldRestartApp(this, this.ApplicationContext))
            {
                IsDestroying = true;
                LifecycleHelper.RestartApp(this, this.ApplicationContext);
                Finish();

                return;
            }
            
            InitializeViewIfRequired();
        }

        /// <summary>
        /// Fetches the view model and builds the binder at most once. With forDisposal true, as
        /// called from OnDestroy, the view model can still be taken from the intent so it can later
        /// be removed from the stack, but no binder is built.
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

                // The intent holds an integer reference under "__vmr", or -1 when it is missing,
                // and GetExtra turns it back into the view model.
                OnNavigatedTo(new NavigationEventArgs(GetExtra<DownloadsViewModel>(this.Intent.GetIntExtra("__vmr", -1))));

                if (!forDisposal)
                {
                    OnConfigurationChanged(null);

                    ViewModelBinder = new DownloadsViewModelBinder();
                    ViewModelBinder.BindTo(this, this.ApplicationContext, ViewModel);
                }

                IsInitialized = true;
            }
        }
        
        /// <summary>
        /// Returning false while unbound shows no menu, so the cancel item can't be picked before
        /// the view model and binder exist.
        /// </summary>
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            if (!IsBound)
                return false;

            this.MenuInflater.Inflate(Resource.Menu.topbar_downloads, menu);
            
            return true;
        }

        /// <summary>
        /// Receives both real configuration changes and the null-argument call from
        /// InitializeViewIfRequired. The manifest's ConfigurationChanges route real changes here
        /// instead of recreating the activity. Both recompute the back arrow by the same rule as
        /// OnCreate, so moving in or out of multi-window mode updates it.
        /// </summary>
        public override void OnConfigurationChanged(Android.Content.Res.Configuration? newConfig)
        {
            if (newConfig is not null)
            {
                base.OnConfigurationChanged(newConfig);
            }

            if (!IsBound)
                return;

            if (State.SettingsSet is not null)
            {
                if ((Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.N) || State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow)
                {
                    this.SupportActionBar?.SetDisplayHomeAsUpEnabled(State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || this.IsInMultiWindowMode);
                }
            }
        }

        /// <summary>
        /// Stores the view model only in Activation mode. The Back mode sent from OnResume keeps
        /// the current one. On a first start the call from InitializeViewIfRequired runs before the
        /// binder exists, so the view model's own OnNavigatedTo first fires from OnResume.
        /// </summary>
        private void OnNavigatedTo(NavigationEventArgs e)
        {
            NotifyNavigationCompleted();

            if (e.NavigationMode == NavigationMode.Activation)
            {
                ViewModel = (DownloadsViewModel)e.Parameter;
            }

            if (!IsBound) return;

            ViewModel.OnNavigatedTo();
        }

        /// <summary>
        /// A Forward departure from OnPause only notifies the view model. A Back departure from
        /// OnDestroy also removes it from the stack and drops the reference.
        /// </summary>
        private void OnNavigatedFrom(NavigationEventArgs e)
        {
            if (ViewModel is null) return;

            if (IsBound) ViewModel.OnNavigatedFrom();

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

            InitializeViewIfRequired();

            OnNavigatedTo(new NavigationEventArgs(NavigationMode.Back));
        }

        /// <summary>
        /// Running initialization with forDisposal first means an activity destroyed before it
        /// initialized still has a view model to remove. The binder is disposed only after the view
        /// model has been told it was left.
        /// </summary>
        protected override void OnDestroy()
        {
            InitializeViewIfRequired(true);

            OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Back));

            GCHelper.DisposeAndSetNull(ref ViewModelBinder);

            base.OnDestroy();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Resource.Id.action_cancel_all_with_error:
                    {
                        // Guarded by CanExecute, so picking the item when the command can't run
                        // does nothing but still counts as handled.
                        if (ViewModel.CancelAllDownloadsWithErrorCommand.CanExecute(null))
                        {
                            ViewModel.CancelAllDownloadsWithErrorCommand.Execute(null);
                        }

                        return true;
                    }
                case Android.Resource.Id.Home:
                case Resource.Id.action_back:
                    {
                        OnBackPressed();
                        return true;
                    }
                default:
                    return base.OnOptionsItemSelected(item);
            }
        }

        /// <summary>
        /// IsInRestoreProcess is raised before the base restore. If restoring throws, the exception
        /// is swallowed and MainActivity is started with ClearTop, SingleTop and NewTask, bringing
        /// up the main screen instead.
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
                var activity2 = new Intent(this, typeof(MainActivity));
                activity2.AddFlags(ActivityFlags.ClearTop);
                activity2.AddFlags(ActivityFlags.SingleTop);
                activity2.AddFlags(ActivityFlags.NewTask);
                this.StartActivity(activity2);
            }
        }
    }
}
