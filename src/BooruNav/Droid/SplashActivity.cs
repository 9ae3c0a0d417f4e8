/*
 * Launcher splash screen. It creates or reuses the app-wide SplashViewModel and binds it with
 * SplashViewModelBinder. On first launch it also initializes the shared state and starts the
 * application engine on a background thread. All of this happens in OnResume, not OnCreate. While
 * IsStartInProgress is set, pause and destroy leave the binding and view model in place for the
 * running start.
 */
using Xamarin.Essentials;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.Core.App;
using BooruNav.Droid.Binders;
using BooruNav.Droid.PlatformEvents;
using BooruNav.Droid.PlatformUtils;
using BooruNav.Models;
using BooruNav.Services;
using BooruNav.ViewModels;
using DalbeNia.Emvvm;
using DalbeNia.Emvvm.Base;
using DalbeNia.Helpers;
using System.Threading;
using Bundle = Android.OS.Bundle;
using Debug = System.Diagnostics.Debug;

namespace BooruNav.Droid
{
    /// <summary>
    /// NoHistory keeps the splash out of the back stack once another activity has been shown.
    /// </summary>
    [Activity(Theme = "@style/Splash", Name = "boorunav.Droid.SplashActivity", MainLauncher = true, NoHistory = true, ResizeableActivity = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.SmallestScreenSize |
       ConfigChanges.ScreenLayout | ConfigChanges.KeyboardHidden | ConfigChanges.Orientation, StateNotNeeded = true)]
    public class SplashActivity : AppCompatActivity
    {
        private SplashViewModel ViewModel;
        private SplashViewModelBinder ViewModelBinder;
        protected override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);            
        }

        protected override void OnResume()
        {
            base.OnResume();

            // If the screen resumes while a start is already running, the existing layout and
            // binding are left as they are.
            if (State.SplashViewModel != null && DalbeNia.Emvvm.State.IsStartInProgress)
            {
                return;
            }

            SetContentView(Resource.Layout.activity_splash);
            if (State.SplashViewModel != null)
            {
                OnNavigatedTo(new NavigationEventArgs(State.SplashViewModel));
                // The binder is recreated here when OnDestroy has nulled it, and bound again when
                // OnPause has unbound it.
                if (ViewModelBinder == null)
                {
                    ViewModelBinder = new SplashViewModelBinder();
                }

                if (!ViewModelBinder.IsBound)
                {
                    ViewModelBinder.BindTo(this, this.ApplicationContext, ViewModel);
                }
                State.ReinitializeIfRequired();
            }
            else if (State.SplashViewModel == null)
            {                
                // The callback receives the newly activated view model. It stores the view model
                // in State so later resumes take the branch above, binds it, initializes the
                // shared state once and returns true.
                DalbeNia.Emvvm.State.TryActivateAndAddToStack<SplashViewModel>(newViewModel =>
                {
                    State.SplashViewModel = newViewModel;
                    OnNavigatedTo(new NavigationEventArgs(newViewModel));
                    ViewModelBinder = new SplashViewModelBinder();
                    ViewModelBinder.BindTo(this, this.ApplicationContext, ViewModel);
                    if (!State.IsInitialized)
                    {
                        State.Initialize();
                    }
                    if (!State.HasStarted)
                    {
                        // The engine starts on its own thread, so the UI thread stays free to show
                        // the splash.
                        var bootThread = new Thread(new ThreadStart(() =>
                        {
                            State.ApplicationEngine.Start();
                        }));
                        bootThread.Start();
                    }
                    return true;
                });
                
            }            
            OrientationHelper.UpdateScreenData(this);
            // File permission is reported on every resume where the binder already finds it valid,
            // not only after a request.
            if (ViewModelBinder.CheckIfHasValidPermissions())
            {
                State.NotifyFilePermissionsGranted();
            }
        }

        readonly string[] permissions =
        {
            Android.Manifest.Permission.WriteExternalStorage
        };

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            var whoCares = false;
            var _permissions = permissions;
            if (_permissions != null)
            {
                // Each returned permission is paired with the result at the same index. For
                // example, permissions [WriteExternalStorage] with results [Granted] gives true,
                // while an empty result gives false. The binder is told the outcome in every case.
                for (int i = 0; i < _permissions.Length; i++)
                {
                    if (_permissions[i] == Android.Manifest.Permission.WriteExternalStorage)
                    {
                        if (grantResults.Length > 0 && grantResults[i] == Android.Content.PM.Permission.Granted)
                        {
                            whoCares = true;
                        }
                    }
                }
            }
            ViewModelBinder.NotifyPermissionsUpdated(whoCares);
        }

        protected override void OnPause()
        {
            base.OnPause();
            // During a start the binding is kept. Otherwise it is unbound, and OnResume binds it
            // again.
            if (!DalbeNia.Emvvm.State.IsStartInProgress)
            {
                ViewModelBinder?.Unbind();
            }
        }

        protected override void OnDestroy()
        {
            // A normal destroy removes the view model from the navigation stack. During a start
            // only the local reference is dropped, so State.SplashViewModel still holds the view
            // model for the next splash instance.
            if (!DalbeNia.Emvvm.State.IsStartInProgress)
            {
                OnNavigatedFrom(new NavigationEventArgs(NavigationMode.Back));
            } else
            {
                ViewModel = null;
            }
            GCHelper.DisposeAndSetNull(ref ViewModelBinder);
            base.OnDestroy();
        }

        //This is called when first time navigated to or when returning to this activity from another activity
        private void OnNavigatedTo(NavigationEventArgs e)
        {
            DalbeNia.Emvvm.State.NotifyNavigationCompleted();
            // The parameter is taken whatever the navigation mode, so every caller must pass a
            // view model.
            ViewModel = (SplashViewModel)e.Parameter;
            ViewModel.OnNavigatedTo();
        }

        //This is called when this activity goes in background or when forwarding to another activity
        private void OnNavigatedFrom(NavigationEventArgs e)
        {
            // Requires ViewModel to have been set by an earlier OnNavigatedTo.
            ViewModel.OnNavigatedFrom();
            if (e.NavigationMode == NavigationMode.Back)
            {
                DalbeNia.Emvvm.State.RemoveFromStack(ViewModel);
                ViewModel = null;
            }
        }
    }
}
