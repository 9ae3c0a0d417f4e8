/*
 * Three Android screens (profile editing, tag viewing and tag setting) share one lifecycle
 * pattern. OnCreate themes the toolbar and system bars, may restart the app, then looks up its
 * view model in the shared State by the integer "__vmr" intent extra and binds it to the layout
 * through a matching binder. Pause and resume tell the view model it was left or re-entered.
 * Destroy removes it from State's navigation stack and disposes the binder. Menu actions run a
 * view-model command and then close the screen or return to MainActivity.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using BooruNav.Droid.Binders;
using BooruNav.Droid.PlatformEvents;
using BooruNav.Droid.PlatformUtils;
using BooruNav.Services;
using BooruNav.ViewModels;
using DalbeNia.Emvvm;
using DalbeNia.Helpers;
using System;
using System.Linq;

namespace BooruNav.Droid
{
    /// <summary>
    /// The listed ConfigurationChanges keep rotation, resizing and keyboard changes from recreating
    /// the activity; Android calls OnConfigurationChanged instead, which is where the back arrow is
    /// re-evaluated.
    /// </summary>
    [Activity(Label = "Add new profile", Theme = "@style/Theme.AppCompat.NoActionBar", ConfigurationChanges = ConfigChanges.KeyboardHidden | ConfigChanges.SmallestScreenSize | ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.ScreenLayout, ResizeableActivity = true, StateNotNeeded = true)]
    public class BooruProfileActivity : AppCompatActivity
    {
        /// <summary>
        /// Taken from State in OnCreate; set to null in OnNavigatedFrom on a Back navigation, which
        /// turns IsBound false and makes later lifecycle calls do nothing.
        /// </summary>
        BooruProfileViewModel ViewModel;
        /// <summary>
        /// Created in OnCreate and disposed and nulled in OnDestroy, so after destruction IsBound
        /// is false even if ViewModel were still set.
        /// </summary>
        BooruProfileViewModelBinder ViewModelBinder;

        /// <summary>
        /// Set only when OnCreate restarts the app, so OnResume skips navigation for an activity
        /// that is already finishing.
        /// </summary>
        private bool IsDestroying = false;
        private bool IsInitialized = false;
        /// <summary>
        /// Guards every view-model call; both parts are needed because the binder exists before
        /// OnNavigatedTo has a view model, and the view model is dropped before the binder is
        /// disposed.
        /// </summary>
        private bool IsBound 
        { 
            get { return ViewModel != null && ViewModelBinder != null; }
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);


            SetContentView(Resource.Layout.activityBooruProfile);

            // Colours come from ThemeManager at creation time, so a theme change applies to this
            // screen only when it is created again.
            FindViewById<View>(Resource.Id.root).SetBackgroundColor(ThemeManager.CurrentTheme.BackgroundColor);

            var toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            toolbar.Background = (new Android.Graphics.Drawables.ColorDrawable(ThemeManager.CurrentTheme.MainMenuBarColor));
            SetSupportActionBar(toolbar);

            // Null-conditional access treats missing settings as false; the translucent flag is
            // cleared first because a translucent status bar would not show the colour set on the
            // next line.
            if (State.SettingsSet?.DeviceSettings?.UseColorStatusBar == true)
            {
                Window.ClearFlags(WindowManagerFlags.TranslucentStatus);
                Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
                // The status bar colour is the menu bar colour blended toward opaque black by the
                // theme's StatusBarBlendFactor, which gives a shade related to the toolbar.
                Window.SetStatusBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.MainMenuBarColor, Android.Graphics.Color.Argb(255, 0, 0, 0), ThemeManager.CurrentTheme.StatusBarBlendFactor));
            }

            // The navigation bar is always recoloured: it blends the menu bar colour with opaque
            // black when the setting is on, and otherwise blends the background with the theme's
            // BlackColor.
            if (State.SettingsSet?.DeviceSettings?.UseColorNavigationBar == true)
            {
                Window.SetNavigationBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.MainMenuBarColor, Android.Graphics.Color.Argb(255, 0, 0, 0), ThemeManager.CurrentTheme.NavigationBarBlendFactor));
            }
            else
            {
                Window.SetNavigationBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.BackgroundColor, ThemeManager.CurrentTheme.BlackColor, ThemeManager.CurrentTheme.NavigationBarBlendFactor));
            }

            if (State.SettingsSet != null)
            {
                // IsInMultiWindowMode is only read when this test passes. If
                // AlwaysDisplayTopBarBackArrow is true, the || below short-circuits and the arrow
                // shows; below API N with the setting off, nothing is changed.
                if (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || Build.VERSION.SdkInt >= BuildVersionCodes.N)
                {
                    SupportActionBar?.SetDisplayHomeAsUpEnabled(State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode);
                }
            }

            // The restart check runs before any view model is looked up, so a restarting activity
            // never binds or registers navigation.
            if (LifecycleHelper.ShouldRestartApp(this, ApplicationContext))
            {
                IsDestroying = true;
                LifecycleHelper.RestartApp(this, ApplicationContext);
                Finish();
                return;
            }

            // The intent carries only an integer key, and the view model object itself is kept in
            // State; -1 is the default when the extra is missing. Because the binder is still null
            // here, OnNavigatedTo only assigns ViewModel, and the view model's own OnNavigatedTo
            // first runs from OnResume.
            OnNavigatedTo(new NavigationEventArgs(State.GetExtra<BooruProfileViewModel>(Intent.GetIntExtra("__vmr", -1))));

            // A null configuration marks this as an internal call and skips the base handler; with
            // the binder not yet created, IsBound is false and the method returns at once.
            OnConfigurationChanged(null);

            ViewModelBinder = new BooruProfileViewModelBinder();
            // If State returned no view model, the binder is created but not bound, IsBound stays
            // false, and the menu and lifecycle calls do nothing.
            if (ViewModel != null)
            {
                ViewModelBinder.BindTo(this, ApplicationContext, ViewModel);

                Title = ViewModel.Title;
            }
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            // Returning false leaves the screen without an options menu when nothing is bound.
            if (!IsBound) return false;

            MenuInflater.Inflate(Resource.Menu.delete_save_menu, menu);
            // The save item exists only after inflation, so it is handed to the binder here, and
            // EnforceUpdate is then called so the binder can apply the view model's current state
            // to it.
            ViewModelBinder.ActionSave = menu.FindItem(Resource.Id.action_save);
            ViewModelBinder.EnforceUpdate();

            return true;
        }
        /// <summary>
        /// Runs both from OnCreate (with null) and from Android for the configuration changes
        /// listed in the attribute, such as entering or leaving multi-window mode.
        /// </summary>
        public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
            if (newConfig != null) base.OnConfigurationChanged(newConfig);

            if (!IsBound) return;

            if (State.SettingsSet != null)
            {
                if (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || Build.VERSION.SdkInt >= BuildVersionCodes.N)
                {
                    SupportActionBar?.SetDisplayHomeAsUpEnabled(State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode);
                }
            }

            if (!IsBound) return;
        }

        /// <summary>
        /// Every call reports completion to State, including resumes. ViewModel is replaced only on
        /// Activation; the Back arguments from OnResume keep the current one.
        /// </summary>
        private void OnNavigatedTo(NavigationEventArgs e)
        {
            State.NotifyNavigationCompleted();

            if (e.NavigationMode == NavigationMode.Activation)
            {
                ViewModel = (BooruProfileViewModel)e.Parameter;
            }

            if (!IsBound) return;

            ViewModel.OnNavigatedTo();
        }
        /// <summary>
        /// A Forward navigation (pause) notifies the view model but keeps it. A Back navigation
        /// (destroy) also removes it from State's stack and drops the reference.
        /// </summary>
        private void OnNavigatedFrom(NavigationEventArgs e)
        {
            if (!IsBound) return;

            ViewModel.OnNavigatedFrom();

            if (e.NavigationMode == NavigationMode.Back)
            {
                State.RemoveFromStack(ViewModel);
                ViewModel = null;
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
            // A pause is treated as navigating forward, so the view model stays registered and can
            // be re-entered on resume.
            OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Forward));
        }
        protected override void OnResume()
        {
            base.OnResume();
            // Skips navigation when OnCreate chose to restart the app and called Finish.
            if (IsDestroying) return;
            LifecycleHelper.DisableLazyInitialization();
            // Resume counts as returning to this page; on the first resume after OnCreate, this is
            // the call that reaches ViewModel.OnNavigatedTo.
            OnNavigatedTo(new NavigationEventArgs(NavigationMode.Back));
        }
        protected override void OnDestroy()
        {
            // The view model is removed from the stack before the binder is disposed, while
            // IsBound is still true; reversing the two lines would make this call do nothing.
            OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Back));
            GCHelper.DisposeAndSetNull(ref ViewModelBinder);
            base.OnDestroy();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (IsBound)
            {
                if (item.ItemId == Resource.Id.action_save)
                {
                    // When the command cannot run, the click is still consumed and the screen
                    // stays open, so the user can correct the profile.
                    if (ViewModel.SaveProfileCommand.CanExecute(null))
                    {
                        ViewModel.SaveProfileCommand.Execute(null);
                        // After a successful save, the screen closes through the normal back path,
                        // which ends in OnDestroy and removal from the stack.
                        OnBackPressed();

                        return true;
                    }

                    return true;
                }
            }

            // The toolbar up arrow and the content_back item both act as the system back button.
            if (item.ItemId == Android.Resource.Id.Home || item.ItemId == Resource.Id.content_back)
            {
                OnBackPressed();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Marks State as restoring before the base restore runs. If restoring throws, MainActivity
        /// is started with ClearTop, SingleTop and NewTask so the app reopens at its main screen
        /// instead of crashing.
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
                Intent i = new Intent(this, typeof(MainActivity));
                i.AddFlags(ActivityFlags.ClearTop);
                i.AddFlags(ActivityFlags.SingleTop);
                i.AddFlags(ActivityFlags.NewTask);
                StartActivity(i);
            }
        }
    }

    /// <summary>
    /// Follows the same lifecycle as BooruProfileActivity. Its set action hands the result back to
    /// MainActivity instead of simply going back, and StateHidden keeps the soft keyboard closed
    /// when the screen opens.
    /// </summary>
    [Activity(Label = "View tags", Theme = "@style/Theme.AppCompat.NoActionBar", ConfigurationChanges = ConfigChanges.KeyboardHidden | ConfigChanges.SmallestScreenSize | ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.ScreenLayout, ResizeableActivity = true, WindowSoftInputMode = SoftInput.StateHidden, StateNotNeeded = true)]
    public class ViewTagsActivity : AppCompatActivity
    {
        ViewTagsViewModel ViewModel;
        ViewTagsViewModelBinder ViewModelBinder;

        /// <summary>
        /// Set when OnCreate restarts the app; OnResume then skips navigation.
        /// </summary>
        private bool IsDestroying = false;
        private bool IsBound
        {
            get { return ViewModel != null && ViewModelBinder != null; }
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);


            SetContentView(Resource.Layout.activityViewTags);

            FindViewById<View>(Resource.Id.root).SetBackgroundColor(ThemeManager.CurrentTheme.BackgroundColor);

            var toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            toolbar.Background = (new Android.Graphics.Drawables.ColorDrawable(ThemeManager.CurrentTheme.MainMenuBarColor));
            SetSupportActionBar(toolbar);

            if (State.SettingsSet?.DeviceSettings?.UseColorStatusBar == true)
            {
                Window.ClearFlags(WindowManagerFlags.TranslucentStatus);
                Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
                Window.SetStatusBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.MainMenuBarColor, Android.Graphics.Color.Argb(255, 0, 0, 0), ThemeManager.CurrentTheme.StatusBarBlendFactor));
            }

            if (State.SettingsSet?.DeviceSettings?.UseColorNavigationBar == true)
            {
                Window.SetNavigationBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.MainMenuBarColor, Android.Graphics.Color.Argb(255, 0, 0, 0), ThemeManager.CurrentTheme.NavigationBarBlendFactor));
            }
            else
            {
                Window.SetNavigationBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.BackgroundColor, ThemeManager.CurrentTheme.BlackColor, ThemeManager.CurrentTheme.NavigationBarBlendFactor));
            }

            if (State.SettingsSet != null)
            {
                if (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || Build.VERSION.SdkInt >= BuildVersionCodes.N)
                {
                    SupportActionBar?.SetDisplayHomeAsUpEnabled(State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode);
                }
            }

            if (LifecycleHelper.ShouldRestartApp(this, ApplicationContext))
            {
                IsDestroying = true;
                LifecycleHelper.RestartApp(this, ApplicationContext);
                Finish();
                return;
            }

            // The view model is looked up by the "__vmr" key. Because the binder is created after
            // this call, the view model's OnNavigatedTo first runs from OnResume.
            OnNavigatedTo(new NavigationEventArgs(State.GetExtra<ViewTagsViewModel>(Intent.GetIntExtra("__vmr", -1))));

            OnConfigurationChanged(null);

            ViewModelBinder = new ViewTagsViewModelBinder();
            // BindTo receives ViewModel without a null check, unlike the profile screen; when
            // State returns nothing, IsBound still stays false.
            ViewModelBinder.BindTo(this, ApplicationContext, ViewModel);
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            // The set_menu is shown only when a view model and a binder are both present.
            if (!IsBound) return false;

            MenuInflater.Inflate(Resource.Menu.set_menu, menu);

            return true;
        }
        /// <summary>
        /// Re-evaluates the up arrow after configuration changes, such as multi-window transitions;
        /// the call from OnCreate passes null and returns at the IsBound check.
        /// </summary>
        public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
            if (newConfig != null) base.OnConfigurationChanged(newConfig);

            if (!IsBound) return;

            if (State.SettingsSet != null)
            {
                if (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || Build.VERSION.SdkInt >= BuildVersionCodes.N)
                {
                    SupportActionBar?.SetDisplayHomeAsUpEnabled(State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode);
                }
            }

            if (!IsBound) return;
        }

        /// <summary>
        /// Assigns the view model only on Activation and always notifies State that navigation
        /// completed.
        /// </summary>
        private void OnNavigatedTo(NavigationEventArgs e)
        {
            State.NotifyNavigationCompleted();

            if (e.NavigationMode == NavigationMode.Activation)
            {
                ViewModel = (ViewTagsViewModel)e.Parameter;
            }

            if (!IsBound) return;

            ViewModel.OnNavigatedTo();
        }
        /// <summary>
        /// On Back, the view model is removed from State's stack and cleared, so IsBound turns
        /// false for any later lifecycle call.
        /// </summary>
        private void OnNavigatedFrom(NavigationEventArgs e)
        {
            if (!IsBound) return;

            ViewModel.OnNavigatedFrom();

            if (e.NavigationMode == NavigationMode.Back)
            {
                State.RemoveFromStack(ViewModel);
                ViewModel = null;
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
            // Pausing keeps the view model registered so OnResume can re-enter it.
            OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Forward));
        }
        protected override void OnResume()
        {
            base.OnResume();
            if (IsDestroying) return;
            LifecycleHelper.DisableLazyInitialization();
            OnNavigatedTo(new NavigationEventArgs(NavigationMode.Back));
        }
        protected override void OnDestroy()
        {
            // Stack removal must happen before the binder is disposed, because disposal makes
            // IsBound false.
            OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Back));
            GCHelper.DisposeAndSetNull(ref ViewModelBinder);
            base.OnDestroy();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (IsBound)
            {
                if (item.ItemId == Resource.Id.action_set)
                {
                    // When SetTagsCommand cannot run, the click is still consumed and nothing else
                    // happens.
                    if (ViewModel.SetTagsCommand.CanExecute(null))
                    {
                        ViewModel.SetTagsCommand.Execute(null);
                        Intent intent = new Intent(ApplicationContext, typeof(MainActivity));
                        // The first element of State's NavigationStack is passed to MainActivity
                        // as a new "__vmr" key, in the same way this screen received its own view
                        // model.
                        intent.PutExtra("__vmr", State.MakeExtra(State.NavigationStack.ElementAt(0)));
                        // ClearTop with SingleTop brings an existing MainActivity forward and
                        // closes the activities above it, instead of stacking a new copy.
                        intent.AddFlags(ActivityFlags.ClearTop);
                        intent.AddFlags(ActivityFlags.SingleTop);
                        StartActivity(intent);
                        // State's stack is reset only after the intent has been built from its
                        // first element, so this order matters.
                        State.ResetToRoot(1);
                        return true;
                    }

                    return true;
                }
            }

            if (item.ItemId == Android.Resource.Id.Home || item.ItemId == Resource.Id.content_back)
            {
                OnBackPressed();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Same protection as the profile screen: on a failed restore, the app falls back to
        /// MainActivity in a new task.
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
                Intent i = new Intent(this, typeof(MainActivity));
                i.AddFlags(ActivityFlags.ClearTop);
                i.AddFlags(ActivityFlags.SingleTop);
                i.AddFlags(ActivityFlags.NewTask);
                StartActivity(i);
            }
        }
    }

    /// <summary>
    /// Same pattern as ViewTagsActivity, except that a successful set returns to the previous
    /// screen with a normal back step instead of jumping to MainActivity.
    /// </summary>
    [Activity(Label = "Set tags", Theme = "@style/Theme.AppCompat.NoActionBar", ConfigurationChanges = ConfigChanges.KeyboardHidden | ConfigChanges.SmallestScreenSize | ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.ScreenLayout, ResizeableActivity = true, WindowSoftInputMode = SoftInput.StateHidden, StateNotNeeded = true)]
    public class SetTagsActivity : AppCompatActivity
    {
        SetTagsViewModel ViewModel;
        SetTagsViewModelBinder ViewModelBinder;

        /// <summary>
        /// Set only on the restart path in OnCreate, so OnResume does nothing for a finishing
        /// activity.
        /// </summary>
        private bool IsDestroying = false;
        private bool IsBound
        {
            get { return ViewModel != null && ViewModelBinder != null; }
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);


            SetContentView(Resource.Layout.activitySetTags);

            FindViewById<View>(Resource.Id.root).SetBackgroundColor(ThemeManager.CurrentTheme.BackgroundColor);

            var toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            toolbar.Background = (new Android.Graphics.Drawables.ColorDrawable(ThemeManager.CurrentTheme.MainMenuBarColor));
            SetSupportActionBar(toolbar);

            if (State.SettingsSet?.DeviceSettings?.UseColorStatusBar == true)
            {
                Window.ClearFlags(WindowManagerFlags.TranslucentStatus);
                Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
                Window.SetStatusBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.MainMenuBarColor, Android.Graphics.Color.Argb(255, 0, 0, 0), ThemeManager.CurrentTheme.StatusBarBlendFactor));
            }

            if (State.SettingsSet?.DeviceSettings?.UseColorNavigationBar == true)
            {
                Window.SetNavigationBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.MainMenuBarColor, Android.Graphics.Color.Argb(255, 0, 0, 0), ThemeManager.CurrentTheme.NavigationBarBlendFactor));
            }
            else
            {
                Window.SetNavigationBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.BackgroundColor, ThemeManager.CurrentTheme.BlackColor, ThemeManager.CurrentTheme.NavigationBarBlendFactor));
            }

            if (State.SettingsSet != null)
            {
                if (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || Build.VERSION.SdkInt >= BuildVersionCodes.N)
                {
                    SupportActionBar?.SetDisplayHomeAsUpEnabled(State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode);
                }
            }

            if (LifecycleHelper.ShouldRestartApp(this, ApplicationContext))
            {
                IsDestroying = true;
                LifecycleHelper.RestartApp(this, ApplicationContext);
                Finish();
                return;
            }

            // Resolves the SetTagsViewModel stored in State by the integer extra; -1 is used when
            // the intent has none.
            OnNavigatedTo(new NavigationEventArgs(State.GetExtra<SetTagsViewModel>(Intent.GetIntExtra("__vmr", -1))));

            OnConfigurationChanged(null);

            ViewModelBinder = new SetTagsViewModelBinder();
            // Binding follows OnNavigatedTo, so the view model is notified of entry on the first
            // OnResume and not here.
            ViewModelBinder.BindTo(this, ApplicationContext, ViewModel);
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            if (!IsBound) return false;

            MenuInflater.Inflate(Resource.Menu.set_menu, menu);

            return true;
        }
        /// <summary>
        /// The null argument from OnCreate skips the base handler; later calls come from the
        /// declared configuration changes.
        /// </summary>
        public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
            if (newConfig != null) base.OnConfigurationChanged(newConfig);

            if (!IsBound) return;

            if (State.SettingsSet != null)
            {
                if (State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || Build.VERSION.SdkInt >= BuildVersionCodes.N)
                {
                    SupportActionBar?.SetDisplayHomeAsUpEnabled(State.SettingsSet.DeviceSettings.AlwaysDisplayTopBarBackArrow || IsInMultiWindowMode);
                }
            }

            if (!IsBound) return;
        }

        /// <summary>
        /// Non-Activation arguments, such as the Back arguments from OnResume, keep the existing
        /// view model.
        /// </summary>
        private void OnNavigatedTo(NavigationEventArgs e)
        {
            State.NotifyNavigationCompleted();

            if (e.NavigationMode == NavigationMode.Activation)
            {
                ViewModel = (SetTagsViewModel)e.Parameter;
            }

            if (!IsBound) return;

            ViewModel.OnNavigatedTo();
        }
        /// <summary>
        /// Only the Back mode from OnDestroy unregisters the view model; the Forward mode from
        /// OnPause keeps it.
        /// </summary>
        private void OnNavigatedFrom(NavigationEventArgs e)
        {
            if (!IsBound) return;

            ViewModel.OnNavigatedFrom();

            if (e.NavigationMode == NavigationMode.Back)
            {
                State.RemoveFromStack(ViewModel);
                ViewModel = null;
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
            // Treats leaving the foreground as a forward navigation, which keeps the view model
            // alive.
            OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Forward));
        }
        protected override void OnResume()
        {
            base.OnResume();
            if (IsDestroying) return;
            LifecycleHelper.DisableLazyInitialization();
            OnNavigatedTo(new NavigationEventArgs(NavigationMode.Back));
        }
        protected override void OnDestroy()
        {
            OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Back));
            // Runs after OnNavigatedFrom so that the stack removal still sees IsBound as true.
            GCHelper.DisposeAndSetNull(ref ViewModelBinder);
            base.OnDestroy();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (IsBound)
            {
                if (item.ItemId == Resource.Id.action_set)
                {
                    // A disabled command consumes the tap and leaves the screen open.
                    if (ViewModel.SetTagsCommand.CanExecute(null))
                    {
                        ViewModel.SetTagsCommand.Execute(null);
                        // On success, the screen closes through the back path, and OnDestroy then
                        // unregisters the view model.
                        OnBackPressed();

                        return true;
                    }

                    return true;
                }
            }

            if (item.ItemId == Android.Resource.Id.Home || item.ItemId == Resource.Id.content_back)
            {
                OnBackPressed();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// If restoring saved state throws, the app relaunches MainActivity with ClearTop,
        /// SingleTop and NewTask.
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
                Intent i = new Intent(this, typeof(MainActivity));
                i.AddFlags(ActivityFlags.ClearTop);
                i.AddFlags(ActivityFlags.SingleTop);
                i.AddFlags(ActivityFlags.NewTask);
                StartActivity(i);
            }
        }
    }
}
