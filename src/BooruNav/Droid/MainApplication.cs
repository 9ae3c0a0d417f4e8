/*
 * Sets up the Android application object: it registers itself for activity lifecycle callbacks
 * and, at startup, gives DalbeNia.Emvvm's ViewModelManager a table from short string keys to view
 * model types. Each entry's NavigateToView calls State.TryActivateAndAddToStack with two
 * delegates. The first starts the matching activity and passes the view model's reference in the
 * "__vmr" extra. The second activates the view model with a navigation context built from
 * State.ApplicationEngine's restoring properties and stores that context back on the engine. After
 * the table is set up, State.NotifyStartInProgress is called, and every resumed activity prompts
 * the engine to EnsureRunning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Content;
using DalbeNia.Emvvm.Models;
using DalbeNia.Emvvm.Services;
using BooruNav.Models;
using BooruNav.ViewModels;
using BooruNav.Services;

namespace BooruNav.Droid
{
    [Application(
        Debuggable = false,
        LargeHeap = false,
        ResizeableActivity = true)]
    [Register("boorunav.Droid.MainApplication")]
    public class MainApplication : Application, Application.IActivityLifecycleCallbacks
    {
        /// <summary>
        /// The handle-and-ownership constructor is the form the Xamarin.Android runtime uses to
        /// create the managed wrapper for the Java application object.
        /// </summary>
        public MainApplication(nint handle, JniHandleOwnership transer) : base(handle, transer)
        {
        }

        public override void OnCreate()
        {
            base.OnCreate();
            // Registering here makes OnActivityResumed run for every activity in the process.
            RegisterActivityLifecycleCallbacks(this);

            // Each NavigateToView casts the view model to the type of its own entry, so a view
            // model of another type reaching an entry would throw InvalidCastException.
            ViewModelManager.SetupMappings(new Dictionary<string, ViewModelMapping>()
                {
                    {
                        "m", new ViewModelMapping()
                        {
                            ViewModelType = typeof(MainViewModel),
                            NavigateToView = (Frame, ViewModel, UseAnimationsOnRestore) =>
                            {
                                // Unlike the other entries, the main screen is launched with
                                // ClearTop and SingleTop. An existing MainActivity is reused and
                                // the activities above it are closed, instead of a second copy
                                // being stacked.
                                DalbeNia.Emvvm.State.TryActivateAndAddToStack((MainViewModel)ViewModel, newViewModel =>
                                {
                                    var intent = new Intent(Frame.ApplicationContext, typeof(MainActivity));
                                    intent.AddFlags(ActivityFlags.ClearTop);
                                    intent.AddFlags(ActivityFlags.SingleTop);
                                    // NoAnimation is added only when animations are off for
                                    // restores.
                                    if (!UseAnimationsOnRestore)
                                        intent.AddFlags(ActivityFlags.NoAnimation);
                                    // MakeExtra returns the integer that the target activity
                                    // passes to GetIntExtra("__vmr") and State.GetExtra to get
                                    // back this view model.
                                    intent.PutExtra("__vmr", DalbeNia.Emvvm.State.MakeExtra(newViewModel));
                                    Frame.StartActivity(intent);
                                    return true;
                                }, null, (newViewModel, onSuccess, onFail) =>
                                {
                                    // The assignment expression stores a fresh context on the
                                    // restoring engine and passes that same object to Activate, so
                                    // later entries clone from it. Its two false arguments are
                                    // passed as given.
                                    return newViewModel.Activate(State.ApplicationEngine.RestoringNavigationContext = new NavigationContext() { Engine = State.ApplicationEngine.RestoringNavigationEngine }, false, false, onSuccess, onFail);
                                });
                            }
                        }
                    },
                    {
                        "st", new ViewModelMapping()
                        {
                            ViewModelType = typeof(SetTagsViewModel),
                            NavigateToView = (Frame, ViewModel, UseAnimationsOnRestore) =>
                            {
                                DalbeNia.Emvvm.State.TryActivateAndAddToStack((SetTagsViewModel)ViewModel, newViewModel =>
                                {
                                    var intent = new Intent(Frame.ApplicationContext, typeof(SetTagsActivity));
                                    if (!UseAnimationsOnRestore)
                                        intent.AddFlags(ActivityFlags.NoAnimation);
                                    intent.PutExtra("__vmr", DalbeNia.Emvvm.State.MakeExtra(newViewModel));
                                    Frame.StartActivity(intent);
                                    return true;
                                }, null, (newViewModel, onSuccess, onFail) =>
                                {
                                    // The tag-setting view model gets a clone of the current
                                    // restoring context with all three clone arguments null.
                                    return newViewModel.Activate(State.ApplicationEngine.RestoringNavigationContext = State.ApplicationEngine.RestoringNavigationContext.Clone(null, null, null), onSuccess, onFail);
                                });
                            }
                        }
                    },
                    {
                        "p", new ViewModelMapping()
                        {
                            ViewModelType = typeof(PostViewModel),
                            NavigateToView = (Frame, ViewModel, UseAnimationsOnRestore) =>
                            {
                                DalbeNia.Emvvm.State.TryActivateAndAddToStack((PostViewModel)ViewModel, newViewModel =>
                                {
                                    var intent = new Intent(Frame.ApplicationContext, typeof(PostActivity));
                                    if (!UseAnimationsOnRestore)
                                        intent.AddFlags(ActivityFlags.NoAnimation);
                                    intent.PutExtra("__vmr", DalbeNia.Emvvm.State.MakeExtra(newViewModel));
                                    Frame.StartActivity(intent);
                                    return true;
                                }, null, (newViewModel, onSuccess, onFail) =>
                                {
                                    // The clone's second argument is the restoring engine's item
                                    // at the view model's SelectedIndex. ElementAtOrDefault gives
                                    // null when the index is out of range, for example index 5
                                    // with 3 items, or index -1.
                                    return newViewModel.Activate(State.ApplicationEngine.RestoringNavigationContext = State.ApplicationEngine.RestoringNavigationContext.Clone(null, State.ApplicationEngine.RestoringNavigationEngine.Items.ElementAtOrDefault(newViewModel.SelectedIndex), null), onSuccess, onFail);
                                });
                            }
                        }
                    },
                    {
                        "vt", new ViewModelMapping()
                        {
                            ViewModelType = typeof(ViewTagsViewModel),
                            NavigateToView = (Frame, ViewModel, UseAnimationsOnRestore) =>
                            {
                                DalbeNia.Emvvm.State.TryActivateAndAddToStack((ViewTagsViewModel)ViewModel, newViewModel =>
                                {
                                    var intent = new Intent(Frame.ApplicationContext, typeof(ViewTagsActivity));
                                    if (!UseAnimationsOnRestore)
                                        intent.AddFlags(ActivityFlags.NoAnimation);
                                    intent.PutExtra("__vmr", DalbeNia.Emvvm.State.MakeExtra(newViewModel));
                                    Frame.StartActivity(intent);
                                    return true;
                                }, null, (newViewModel, onSuccess, onFail) =>
                                {
                                    // Uses the same SelectedIndex lookup as the post entry.
                                    return newViewModel.Activate(State.ApplicationEngine.RestoringNavigationContext = State.ApplicationEngine.RestoringNavigationContext.Clone(null, State.ApplicationEngine.RestoringNavigationEngine.Items.ElementAtOrDefault(newViewModel.SelectedIndex), null), onSuccess, onFail);
                                });
                            }
                        }
                    },
                    {
                        "icr", new ViewModelMapping()
                        {
                            ViewModelType = typeof(InappropriateContentReportViewModel),
                            NavigateToView = (Frame, ViewModel, UseAnimationsOnRestore) =>
                            {
                                DalbeNia.Emvvm.State.TryActivateAndAddToStack((InappropriateContentReportViewModel)ViewModel, newViewModel =>
                                {
                                    var intent = new Intent(Frame.ApplicationContext, typeof(InappropriateContentReportActivity));
                                    if (!UseAnimationsOnRestore)
                                        intent.AddFlags(ActivityFlags.NoAnimation);
                                    intent.PutExtra("__vmr", DalbeNia.Emvvm.State.MakeExtra(newViewModel));
                                    Frame.StartActivity(intent);
                                    return true;
                                }, null, (newViewModel, onSuccess, onFail) =>
                                {
                                    // The report view model also receives the device id from
                                    // State.AppInfo.GetDeviceId, read through the application's
                                    // ContentResolver. The ! only silences the nullable warning.
                                    return newViewModel.Activate(State.ApplicationEngine.RestoringNavigationContext = State.ApplicationEngine.RestoringNavigationContext.Clone(null, State.ApplicationEngine.RestoringNavigationEngine.Items.ElementAtOrDefault(newViewModel.SelectedIndex), null), State.AppInfo.GetDeviceId(ContentResolver!), onSuccess, onFail);
                                });
                            }
                        }
                    },
                    {
                        "d", new ViewModelMapping()
                        {
                            ViewModelType = typeof(DownloadsViewModel),
                            NavigateToView = (Frame, ViewModel, UseAnimationsOnRestore) =>
                            {
                                DalbeNia.Emvvm.State.TryActivateAndAddToStack((DownloadsViewModel)ViewModel, newViewModel =>
                                {
                                    var intent = new Intent(Frame.ApplicationContext, typeof(DownloadsActivity));
                                    if (!UseAnimationsOnRestore)
                                        intent.AddFlags(ActivityFlags.NoAnimation);
                                    intent.PutExtra("__vmr", DalbeNia.Emvvm.State.MakeExtra(newViewModel));
                                    Frame.StartActivity(intent);
                                    return true;
                                }, null, (newViewModel, onSuccess, onFail) =>
                                {
                                    // Downloads get a new context whose engine is the restoring
                                    // engine with its items overridden by the downloads list, and
                                    // whose ContextItems is that same list.
                                    return newViewModel.Activate(State.ApplicationEngine.RestoringNavigationContext = new NavigationContext() { Engine = State.ApplicationEngine.RestoringNavigationEngine.ItemsOverride(DownloadManager.DownloadsSummary.DownloadsItems), ContextItems = DownloadManager.DownloadsSummary.DownloadsItems }, onSuccess, onFail);
                                });
                            }
                        }
                    }
                });

            // Called only after the table is in place, so navigation can resolve its keys.
            DalbeNia.Emvvm.State.NotifyStartInProgress();
        }

        public override void OnTerminate()
        {
            base.OnTerminate();
            UnregisterActivityLifecycleCallbacks(this);
        }

        /// <summary>
        /// The remaining lifecycle callbacks are empty because the interface requires them and only
        /// the resume callback has work to do.
        /// </summary>
        public void OnActivityCreated(Activity activity, Bundle savedInstanceState) { }

        public void OnActivityDestroyed(Activity activity) { }

        public void OnActivityPaused(Activity activity) { }

        public void OnActivityResumed(Activity activity)
        {
            // Does nothing while the application engine has not been created yet.
            State.ApplicationEngine?.EnsureRunning();
        }

        public void OnActivitySaveInstanceState(Activity activity, Bundle outState) { }

        public void OnActivityStarted(Activity activity) { }

        public void OnActivityStopped(Activity activity) { }
    }
}
