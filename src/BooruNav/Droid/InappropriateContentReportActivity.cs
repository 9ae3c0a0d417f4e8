/*
 * Runs the screen for reporting content through a view model that DalbeNia.Emvvm.State hands over
 * by the integer "__vmr" intent extra. OnCreate colours the layout, toolbar and system bars from
 * ThemeManager and the device settings, then either restarts the app through LifecycleHelper or
 * loads and binds the view model. Pause, resume and destroy become navigated-from and navigated-to
 * calls on the view model, and a pause while finishing takes it off the stack. The toolbar tick
 * submits the report, and the up and quit buttons go back.
 */
using System;
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using DalbeNia.Helpers;
using BooruNav.Models;
using BooruNav.Models.Settings;
using BooruNav.Services;
using BooruNav.ViewModels;
using BooruNav.Droid.Binders;
using BooruNav.Droid.PlatformUtils;
using ADialog = AndroidX.AppCompat.App.AlertDialog;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using AndroidX.Core.Content;
using BooruNav.Droid.PlatformEvents;

namespace BooruNav.Droid
{
    [Activity(Label = "Report",
        Theme = "@style/Theme.AppCompat.NoActionBar",
        ConfigurationChanges = ConfigChanges.KeyboardHidden | ConfigChanges.Orientation | ConfigChanges.ScreenLayout | ConfigChanges.ScreenSize | ConfigChanges.SmallestScreenSize,
        ResizeableActivity = true,
        StateNotNeeded = true)]
    [Register("boorunav.Droid.InappropiateContentReportActivity")]
    public class InappropriateContentReportActivity : AppCompatActivity
    {
        /// <summary>
        /// Stored by OnNavigatedTo when the event mode is Activation, and set to null when the
        /// activity leaves by a Forward departure while finishing.
        /// </summary>
        InappropriateContentReportViewModel ViewModel = null;
        /// <summary>
        /// Created at the end of OnCreate, after the view model is loaded, and disposed and set to
        /// null in OnDestroy.
        /// </summary>
        InappropriateContentReportViewModelBinder ViewModelBinder = null;

        /// <summary>
        /// Set only when OnCreate hands off to an app restart, so OnResume does not navigate to a
        /// view model that was never loaded.
        /// </summary>
        bool IsDestroying = false;
        
        /// <summary>
        /// Menu inflation, configuration handling, navigation and menu clicks all check this guard,
        /// so none of them touches the view model until it and its binder both exist.
        /// </summary>
        bool IsBound => ViewModel != null && ViewModelBinder != null;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.InappropriateContentReportActivityLayout);
            FindViewById(Resource.Id.InappropriateContentReportLayoutLayout).SetBackgroundColor(ThemeManager.CurrentTheme.BackgroundColor);
            Toolbar TopBarView = FindViewById<Toolbar>(Resource.Id.InappropriateContentReportToolbarLayout);
            TopBarView.Background = new Android.Graphics.Drawables.ColorDrawable(ThemeManager.CurrentTheme.MainMenuBarColor);
            SetSupportActionBar(TopBarView);
            // The status bar takes the menu bar colour blended toward opaque black by the theme's
            // StatusBarBlendFactor. Translucent status is cleared and system bar backgrounds are
            // enabled so the colour is drawn.
            if (State.SettingsSet?.DeviceSettings?.UseColorStatusBar == true)
            {
                Window.ClearFlags(WindowManagerFlags.TranslucentStatus);
                Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
                Window.SetStatusBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.MainMenuBarColor, Android.Graphics.Color.Argb(255, 0, 0, 0), (double)ThemeManager.CurrentTheme.StatusBarBlendFactor));
            }
            // When the setting is on, the navigation bar uses the same blend with
            // NavigationBarBlendFactor. Otherwise it blends the background colour with the theme's
            // own black colour.
            if (State.SettingsSet?.DeviceSettings?.UseColorNavigationBar == true)
                Window.SetNavigationBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.MainMenuBarColor, Android.Graphics.Color.Argb(255, 0, 0, 0), (double)ThemeManager.CurrentTheme.NavigationBarBlendFactor));
            else
                Window.SetNavigationBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.BackgroundColor, ThemeManager.CurrentTheme.BlackColor, (double)ThemeManager.CurrentTheme.NavigationBarBlendFactor));
            
            if (State.SettingsSet != null)
            {
                // The back arrow shows when the setting forces it or when the activity is in
                // multi-window mode. Below API 24 (N) without the setting, the action bar is left
                // as it is.
                if (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.N)
                    SupportActionBar?.SetDisplayHomeAsUpEnabled(State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode);
            }

            // On the restart path ViewModel and the binder stay null, so IsBound stays false for
            // the rest of this activity's life.
            if (LifecycleHelper.ShouldRestartApp(this, ApplicationContext))
            {
                IsDestroying = true;
                LifecycleHelper.RestartApp(this, ApplicationContext);
                Finish();
                return;
            }

            // The "__vmr" extra, or -1 if it is missing, is looked up in the shared state to get
            // the view model that the navigation mapping stored. The binder does not exist yet, so
            // this call only stores the view model and reports navigation complete, and
            // ViewModel.OnNavigatedTo waits for OnResume.
            OnNavigatedTo(new NavigationEventArgs(DalbeNia.Emvvm.State.GetExtra<InappropriateContentReportViewModel>(Intent.GetIntExtra("__vmr", -1))));

            OnConfigurationChanged(null);

            // Creating the binder after the view model is known makes IsBound true, which turns on
            // the menu and all later lifecycle handling.
            ViewModelBinder = new InappropriateContentReportViewModelBinder();
            ViewModelBinder.BindTo(this, ApplicationContext, ViewModel);
        }

        // Construct the __Menu
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            // When nothing is bound, for example after the restart path, returning false shows no
            // menu.
            if (!IsBound)
                return false;
            MenuInflater.Inflate(Resource.Menu.InappropriateContentReportActivityMenu, menu);

            return true;
        }

        public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
            // A null configuration skips the base handler and only refreshes the back arrow.
            if (!(newConfig is null))
                base.OnConfigurationChanged(newConfig);
            if (!IsBound)
                return;
            // The back-arrow rule from OnCreate is applied again because the ConfigurationChanges
            // in the attribute keep the activity alive through resizes, during which the
            // multi-window state can change.
            if (State.SettingsSet != null)
            {
                if (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.N)
                    SupportActionBar?.SetDisplayHomeAsUpEnabled(State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode);
            }
        }

        void OnNavigatedTo(NavigationEventArgs e)
        {
            // Completion is reported on every call, before the bound check, including the unbound
            // call from OnCreate.
            DalbeNia.Emvvm.State.NotifyNavigationCompleted();
            // Only Activation replaces the view model. The Back mode used by OnResume keeps the
            // stored one and calls its OnNavigatedTo again.
            if (e.NavigationMode == NavigationMode.Activation)
            {
                ViewModel = (InappropriateContentReportViewModel)e.Parameter;
            }
            if (!IsBound)
                return;
            ViewModel.OnNavigatedTo();
        }
        
        void OnNavigatedFrom(NavigationEventArgs e)
        {
            if (!IsBound)
                return;
            ViewModel.OnNavigatedFrom();
            // A Forward departure, sent from OnPause while finishing, takes the view model off the
            // stack and clears it; a plain pause keeps it so a later resume navigates to it again.
            if (e.NavigationMode == NavigationMode.Forward && IsFinishing)
            {
                DalbeNia.Emvvm.State.RemoveFromStack(ViewModel);
                ViewModel = null;
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
            // Every pause is reported as a Forward departure. OnNavigatedFrom then uses
            // IsFinishing to decide whether the view model is dropped.
            OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Forward));
        }

        protected override void OnResume()
        {
            base.OnResume();
            if (IsDestroying)
                return;
            LifecycleHelper.DisableLazyInitialization();
            // The first resume after OnCreate is where the bound view model first receives
            // OnNavigatedTo.
            OnNavigatedTo(new NavigationEventArgs(NavigationMode.Back));
        }
        
        protected override void OnDestroy()
        {
            // If the finishing pause already cleared the view model, this does nothing. Otherwise
            // the view model gets OnNavigatedFrom but stays on the stack, because the mode is
            // Back.
            OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Back));

            // The binder is disposed before base.OnDestroy and set to null, so IsBound is false
            // from here on.
            GCHelper.DisposeAndSetNull(ref ViewModelBinder);

            base.OnDestroy();
        }

        // The selection of a __Menu Button
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (IsBound)
            {
                switch (item.ItemId)
                {
                    case Resource.Id.InappropriateContentReportToolbarTickButton:
                        // When the command cannot run, a toast asks for a reason and the screen
                        // stays open. When it can, Execute is called, the success toast is shown
                        // straight away and the screen closes through OnBackPressed.
                        if (ViewModel.SubmitReportCommand.CanExecute(null))
                        {
                            ViewModel.SubmitReportCommand.Execute(null);
                            Toast.MakeText(this, "Report has been successfully submitted!", ToastLength.Short).Show();
                            this.OnBackPressed();
                        }
                        else
                        {
                            Toast.MakeText(this, "Please fill the reason for the report!", ToastLength.Short).Show();
                        }
                        // The tick is consumed in both cases, so the base handler never sees it.
                        return true;
                }
            }
            // Up and quit work whether or not anything is bound, so the user can still leave an
            // unbound screen.
            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                case Resource.Id.InappropriateContentReportToolbarQuitButton:
                    this.OnBackPressed();
                    return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        protected override void OnRestoreInstanceState(Bundle savedInstanceState)
        {
            try
            {
                // The flag is set before the base restore. If that restore throws, the exception
                // is not rethrown; MainActivity is started with ClearTop, SingleTop and NewTask
                // instead.
                State.IsInRestoreProcess = true;
                base.OnRestoreInstanceState(savedInstanceState);
            }
            catch (Exception)
            {
                var intentMain = new Intent(this, typeof(MainActivity));
                intentMain.AddFlags(ActivityFlags.ClearTop);
                intentMain.AddFlags(ActivityFlags.SingleTop);
                intentMain.AddFlags(ActivityFlags.NewTask);
                StartActivity(intentMain);
            }
        }
    }
}
