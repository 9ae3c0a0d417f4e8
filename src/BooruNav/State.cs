/*
 * Holds the app's shared services and settings as static members and runs its staged startup.
 * Initialize builds the services and queues AsyncInitialize, which walks numbered stages and shows
 * each task on the splash screen with actions that re-enter at a given stage. The splash load is
 * marked complete after the restore check, and the tag-history and tag-identifier stages then
 * continue in the background. Navigation-stack members forward unchanged to DalbeNia.Emvvm.State.
 */
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using AndroidX.AppCompat.App;
using AndroidX.Core.View;
using BooruNav.Helpers;
using BooruNav.Interfaces;
using BooruNav.Models.Splash;
using BooruNav.Services;
using BooruNav.ViewModels;
using Google.Android.Material.BottomNavigation;
using Google.Android.Material.FloatingActionButton;
using DalbeNia.AuthClient.Services;
using DalbeNia.BooruClient.Models;
using DalbeNia.Emvvm.Enums;
using DalbeNia.Emvvm.Interfaces;
using DalbeNia.Emvvm.Models;
using DalbeNia.Services;
using DalbeNia.Services.TagIdentifier;
using Newtonsoft.Json;
using Plugin.InAppBilling;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace BooruNav
{
    static internal class State
    {
        /// <summary>
        /// Captured when the class's static fields are initialized, not when Initialize is called.
        /// </summary>
        static internal DateTime StartupTime = DateTime.Now;
        static internal readonly Services.AppInfo AppInfo = new Services.AppInfo();
        static internal AuthManager AuthManager { get; private set; }
        static internal ApiService ApiService { get; private set; }
        /// <summary>
        /// Resolves through the selected booru profile on every read and yields null while settings
        /// are not loaded or no profile is selected.
        /// </summary>
        static internal BooruAPIHandler BooruAPIHandler => SettingsSet?.LocalSettings?.SelectedBooruProfileItem?.BooruAPIHandler;
        static internal ApplicationEngine ApplicationEngine { get; private set; }
        static internal bool FilePermissionsGranted { get; private set; } = false;
        static internal void NotifyFilePermissionsGranted() => FilePermissionsGranted = true;
        static internal TagIdentifier TagIdentifier { get; private set; }
        static internal Models.Settings.SettingsSet SettingsSet { get; set; }
        /// <summary>
        /// Returns the settings view model's set while it holds a different set from the committed
        /// SettingsSet, as while settings are being edited; otherwise returns the committed set.
        /// </summary>
        static internal Models.Settings.SettingsSet PreviewingSettingsSet => SettingsViewModel?.SettingsSet is not null && SettingsViewModel.SettingsSet != SettingsSet ?
            SettingsViewModel.SettingsSet :
            SettingsSet;
        static internal Models.TagsHistory.TagsHistory TagsHistory { get; set; }
        static internal IVisualAdjuster VisualAdjuster { get; set; }
        static internal bool IsInitialized { get; private set; } = false;
        static internal bool IsInRestoreProcess { get; set; } = false;
        /// <summary>
        /// Restored data is only wanted while a restore is running and the app has not yet finished
        /// a successful initialization.
        /// </summary>
        static internal bool ShouldRestoreData => IsInRestoreProcess && !AppHasSucessfullyInitialized;
        static internal bool ShouldRestartApp => !AppHasSucessfullyInitialized;
        static internal bool AppHasSucessfullyInitialized { get; set; } = false;
        /// <summary>
        /// False before Initialize creates the engine and while the engine reports NotStarted or
        /// Stopped.
        /// </summary>
        static internal bool HasStarted => ApplicationEngine is not null && ApplicationEngine.Status is not (EngineStatusCode.NotStarted or EngineStatusCode.Stopped);
        static internal Screen Screen { get; set; }
        static internal IAPManager IAPManager { get; set; }
        static internal NewsManager NewsManager { get; set; }
        static internal SettingsViewModel SettingsViewModel { get; set; }
        static internal SplashViewModel SplashViewModel { get; set; }

        /// <summary>
        /// In-app billing initialization, started in stage 4 and awaited in stage 10 before news is
        /// fetched.
        /// </summary>
        private static Task miscTask = null;
        /// <summary>
        /// Pending-download resume, started in stage 9 without waiting; stage 11 awaits it only
        /// when a saved state may be restored.
        /// </summary>
        private static Task downloadManagerTask = null;

        // Screens in BooruNav.* reach the navigation stack of DalbeNia.Emvvm.State through these.
        static internal bool TryActivateAndAddToStack<T>(Func<T, bool> onActivateNewViewModel, Action onRollback = null,
            Func<T, Func<T, bool>, Action, bool> activate = null) where T : DalbeNia.Emvvm.Base.ObservableViewModel, new()
            => DalbeNia.Emvvm.State.TryActivateAndAddToStack(onActivateNewViewModel, onRollback, activate);
        static internal int MakeExtra(DalbeNia.Emvvm.Base.ObservableViewModel viewModel) => DalbeNia.Emvvm.State.MakeExtra(viewModel);
        static internal T GetExtra<T>(int handle) where T : DalbeNia.Emvvm.Base.ObservableViewModel => DalbeNia.Emvvm.State.GetExtra<T>(handle);
        static internal bool HasExtra(int handle) => DalbeNia.Emvvm.State.HasExtra(handle);
        static internal void RemoveFromStack(DalbeNia.Emvvm.Base.ObservableViewModel viewModel) => DalbeNia.Emvvm.State.RemoveFromStack(viewModel);
        static internal System.Collections.Generic.IEnumerable<DalbeNia.Emvvm.Base.ObservableViewModel> NavigationStack => DalbeNia.Emvvm.State.NavigationStack;
        static internal void ResetToRoot(int keep) => DalbeNia.Emvvm.State.ResetToRoot(keep);
        static internal void NotifyNavigationCompleted() => DalbeNia.Emvvm.State.NotifyNavigationCompleted();
        static internal void NotifyRestartInProgress() => DalbeNia.Emvvm.State.NotifyRestartInProgress();
        static internal void NotifyRestorationStart() => DalbeNia.Emvvm.State.NotifyRestorationStart();
        static internal void NotifyRestorationCompleted(bool successful, bool second) => DalbeNia.Emvvm.State.NotifyRestorationCompleted(successful, second);

        /// <summary>
        /// Ends any pending navigation restart, then re-signals completion if the splash already
        /// finished loading; the result tells the caller whether startup data is ready.
        /// SplashViewModel must already be assigned.
        /// </summary>
        static internal bool ReinitializeIfRequired()
        {
            if (DalbeNia.Emvvm.State.IsRestartInProgress) DalbeNia.Emvvm.State.NotifyRestartCompleted();
            if (SplashViewModel.IsLoadCompleted) SplashViewModel.NotifyLoadCompleted();
            return SplashViewModel.IsLoadCompleted;
        }

        /// <summary>
        /// AppInfo must be usable first, because Web, AuthManager, ApiService, TagIdentifier all
        /// take it, and IAPManager needs ApiService. OperationsManager is initialized before the
        /// last step, which queues AsyncInitialize from stage 1 on it. SplashViewModel must be
        /// assigned before that queued operation runs, since every stage reports to it.
        /// </summary>
        static internal void Initialize()
        {
            Web.Initialize(AppInfo);
#pragma warning disable CS0618
            AuthManager = new AuthManager(AppInfo, "booru-nav", false);
#pragma warning restore CS0618
            ApiService = new ApiService(AppInfo, AppInfo, AuthManager);
            IAPManager = new IAPManager(ApiService);            
            OperationsManager.Initialize();
            AppDomain.CurrentDomain.UnhandledException += (o, e) =>
            {
                return;
            };
            NewsManager = new NewsManager();
            SuperSafeFilterManager.Initialize();
            // Keeps a Screen assigned before Initialize and only creates one when none exists.
            Screen ??= new();
            TagIdentifier = new TagIdentifier(AppInfo);
            ApplicationEngine = new ApplicationEngine();
            // Any engine execution failure leads to a restart through the handler below.
            ApplicationEngine.OnExecutionFailed += ApplicationEngine_OnExecutionFailed;
            VisualAdjuster = new PhoneVisualAdjuster();
            OperationsManager.AddQueuedPendingOperation("runtime-cache", null, null, async (sender, parameter) =>
            {
               await AsyncInitialize(1).ConfigureAwait(false);
            });
        }

        /// <summary>
        /// Runs the startup stages in order from startStage onward; each block increments
        /// startStage so control falls into the next block. A Retry action re-enters at its own
        /// stage, so for example a failed settings load calls AsyncInitialize(4) and stages 1 to 3
        /// are skipped. A faulted task makes its await throw, the catch ends this run, and the
        /// splash screen keeps the failure text and actions.
        /// </summary>
        static internal async Task AsyncInitialize(int startStage = 1)
        {
            try
            {
                SplashViewModel.NotifyLoadStart();

                if (startStage == 1)
                {
                    int currentStage = startStage; // You can only pass variables to callbacks that aren't modified after their use
                    startStage++;
                    var task = AppInfo.RevalidateEndpoints();
                    SplashViewModel.AddWatchedTask(
                        "Internet connection",
                        "Checking for internet connection...",
                        "Failed to connect to the internet",
                        task,
                        null,
                        new TaskAction("Retry", (taskCheckboxes) => AsyncInitialize(currentStage).ConfigureAwait(false)));
                    await task.ConfigureAwait(false);
                }

                if (startStage == 2)
                {
                    int currentStage = startStage;
                    startStage++;
                    var task = FileManager.Preinitialize();
                    SplashViewModel.AddWatchedTask(
                        "Storage check",
                        "Checking available space...",
                        "Failed to check available space in the device",
                        task,
                        null,
                        new TaskAction("Retry", (taskCheckboxes) => AsyncInitialize(currentStage).ConfigureAwait(false)));
                    await task.ConfigureAwait(false);
                }

                if (startStage == 3)
                {
                    int currentStage = startStage;
                    startStage++;
                    var task = NewsManager.Initialize();
                    SplashViewModel.AddWatchedTask(
                        "Load cache",
                        "Loading cache...",
                        "Failed to load cache",
                        task,
                        null,
                        new TaskAction("Retry", (taskCheckboxes) => AsyncInitialize(currentStage).ConfigureAwait(false)));
                    await task.ConfigureAwait(false);
                }

                if (startStage == 4)
                {
                    int currentStage = startStage;
                    startStage++;
                    var task = SettingsManager.LoadSettings();
                    SplashViewModel.AddWatchedTask(
                        "Load settings",
                        "Loading settings...",
                        "Failed to load settings",
                        task,
                        null,
                        new TaskAction("Retry", (taskCheckboxes) => AsyncInitialize(currentStage).ConfigureAwait(false)));
                    SettingsSet = await task.ConfigureAwait(false);

                    // Started without waiting so billing setup overlaps the credential and file
                    // stages.
                    miscTask = IAPManager.Initialize();
                }

                if (startStage == 5)
                {
                    int currentStage = startStage;
                    startStage++;
                    var task = AuthManager.LoadCredentials();
                    SplashViewModel.AddWatchedTask(
                        "Load settings",
                        "Loading settings...",
                        "Failed to load settings (2)",
                        task,
                        null,
                        new TaskAction("Retry", (taskCheckboxes) => AsyncInitialize(currentStage).ConfigureAwait(false)));
                    await task.ConfigureAwait(false);
                }

                // Skips the sync stage only when user info exists and says the user is not logged
                // in; with no user info the comparison is false and the sync still runs.
                if (startStage == 6 && ApiService.UserInfo?.IsLoggedIn == false) startStage++;
                if (startStage == 6)
                {
                    int currentStage = startStage;
                    startStage++;
                    var task = ApiService.InitializeSync();
                    SplashViewModel.AddWatchedTask(
                        "Load settings",
                        "Loading settings...",
                        "Failed to load settings (3)",
                        task,
                        null,
                        new TaskAction("Retry", (taskCheckboxes) => AsyncInitialize(currentStage).ConfigureAwait(false)));
                    await task.ConfigureAwait(false);
                }

                if (startStage == 7)
                {
                    int currentStage = startStage;
                    startStage++;
                    // With permissions granted this stage completes at once; otherwise the faulted
                    // prompt task stops the run and leaves the Ignore and Grant choices on the
                    // splash screen.
                    var task = Task.CompletedTask;
                    if (!FilePermissionsGranted) {
                        task = ThrowExceptionForPrompt();
                    }
                    SplashViewModel.AddWatchedTask(
                        "Check file system permissions",
                        "Checking file system permissions...",
                        "Booru Nav needs permissions to download pictures",
                        task,
                        null,
                        new TaskAction("Ignore", (taskCheckboxes) => AsyncInitialize(currentStage + 2).ConfigureAwait(false)),
                        new TaskAction("Grant", (taskCheckboxes) => Marshaller.MarshalTask(() => SplashViewModel.PerformPermissionsRequest(currentStage))));
                    await task.ConfigureAwait(false);
                }

                if (startStage == 8)
                {
                    int currentStage = startStage;
                    startStage++;
                    var task = FileManager.Initialize();
                    SplashViewModel.AddWatchedTask(
                        "Check file system permissions",
                        "Checking file system permissions...",
                        "Downloads folder permissions check failed",
                        task,
                        null,
                        new TaskAction("Retry", (taskCheckboxes) => AsyncInitialize(currentStage).ConfigureAwait(false)));
                    await task.ConfigureAwait(false);
                }

                if (startStage == 9)
                {
                    int currentStage = startStage;
                    startStage++;
                    // Not awaited here, so pending downloads resume while news and restore checks
                    // run; its progress still shows on the splash screen.
                    downloadManagerTask = DownloadManager.Initialize();
                    SplashViewModel.AddWatchedTask(
                        "Resume downloads",
                        "Checking for pending downloads...",
                        "Failed to resume downloads",
                         downloadManagerTask,
                        null,
                        new TaskAction("Retry", (taskCheckboxes) => AsyncInitialize(currentStage).ConfigureAwait(false)));
                }

                if (startStage == 10)
                {
                    int currentStage = startStage;
                    startStage++;
                    // Waits for billing setup from stage 4, since the static field keeps that task
                    // across retries.
                    if (miscTask != null) await miscTask;
                    var task = NewsManager.FetchNews();
                    SplashViewModel.AddWatchedTask(
                        "Get news",
                        "Getting news...",
                        "Failed to get news",
                        task,
                        null,
                        new TaskAction("Retry", (taskCheckboxes) => AsyncInitialize(currentStage).ConfigureAwait(false)));
                    await task.ConfigureAwait(false);
                }

                if (startStage == 11)
                {
                    // Decides whether stage 11 needs the restore prompt. Every path but an
                    // unanswered prompt advances startStage past the prompt block.
                    if (SettingsSet?.DeviceSettings?.ShouldSaveState == true)
                    {
                        switch (await ApplicationEngine.CheckIfThereIsAnStateToRestore().ConfigureAwait(false))
                        {
                            case StateEngine.StateRestoreStatus.NoStateSaved:
                                // With nothing saved, the engine is told the state is invalid so
                                // it starts fresh.
                                ApplicationEngine.NotifyInvalidState();
                                startStage++;
                                break;
                            case StateEngine.StateRestoreStatus.AutomaticRestore:
                                // Downloads finish resuming before restored state is used; the
                                // field is cleared so the other restore case does not wait again.
                                if (downloadManagerTask != null)
                                {
                                    await downloadManagerTask.ConfigureAwait(false);
                                    downloadManagerTask = null;
                                }
                                startStage++;
                                break;
                            case StateEngine.StateRestoreStatus.PromptForRestore:
                            default:
                                if (downloadManagerTask != null)
                                {
                                    await downloadManagerTask.ConfigureAwait(false);
                                    downloadManagerTask = null;
                                }
                                // A saved "new" preference discards the state; a saved "restore"
                                // preference keeps it; with no saved preference startStage stays
                                // 11 and the prompt block below runs.
                                if (SettingsSet?.DeviceSettings?.ShouldRestoreStatePreference == false) {
                                    ApplicationEngine.NotifyInvalidState();
                                    startStage++;
                                }
                                else if (SettingsSet?.DeviceSettings?.ShouldRestoreStatePreference == true) startStage++;
                                break;
                        }
                    }
                    else startStage++;
                }

                // Reached only when the user must choose. The prompt task always faults, so this
                // run stops and the Restore or New action continues from stage 12.
                if (startStage == 11)
                {
                    int currentStage = startStage;
                    startStage++;
                    var task = ThrowExceptionForPrompt();
                    SplashViewModel.AddWatchedTask(
                        "Check for previous state",
                        "Checking for previous state...",
                        "The app was closed recently, should it attempt to restore or start anew?",
                        task,
                        new TaskCheckbox[] { new("Remember my choice") },
                        new TaskAction("Restore", (taskCheckboxes) => {
                            // The one checkbox is "Remember my choice"; ticking it stores the
                            // answer for later starts.
                            if (taskCheckboxes.ElementAt(0).Checked) SaveRestoreStatePreference(true);
                            AsyncInitialize(currentStage + 1).ConfigureAwait(false);
                        }),
                        new TaskAction("New", (taskCheckboxes) => {
                            if (taskCheckboxes.ElementAt(0).Checked) SaveRestoreStatePreference(false);
                            // Choosing New discards the saved state before startup continues.
                            ApplicationEngine.NotifyInvalidState();
                            AsyncInitialize(currentStage + 1).ConfigureAwait(false);
                        }));
                    await task.ConfigureAwait(false);
                }

                // Set after the restore decision, so a run that stopped at any earlier stage never
                // reaches this line; runs re-entering at stage 12 or 13 pass it again.
                IsInitialized = true;
                SplashViewModel.NotifyLoadCompleted();

                if (startStage == 12)
                {
                    int currentStage = startStage;
                    startStage++;
                    var task = TagsHistoryManager.Initialize();
                    SplashViewModel.AddWatchedTask(
                        "Load cache",
                        "Loading cache...",
                        "Failed to load cache (2)",
                        task,
                        null,
                        new TaskAction("Retry", (taskCheckboxes) => AsyncInitialize(currentStage).ConfigureAwait(false)));
                    await task.ConfigureAwait(false);
                }

                if (startStage == 13)
                {
                    int currentStage = startStage;
                    startStage++;
                    // Delays the tag identifier load by 3 seconds for ad-free users who enabled
                    // reduced speed restrictions, and by 7 seconds otherwise.
                    if (IAPManager.IsAdFree && SettingsSet.DeviceSettings.ReduceSpeedRestrictions) await Task.Delay(3000);
                    else await Task.Delay(7000);
                    var task = TagIdentifier.Initialize();
                    SplashViewModel.AddWatchedTask(
                        "Load cache",
                        "Loading cache...",
                        "Failed to load cache (3)",
                        task,
                        null,
                        new TaskAction("Retry", (taskCheckboxes) => AsyncInitialize(currentStage).ConfigureAwait(false)));
                    await task.ConfigureAwait(false);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// "Remember my choice": the preference is saved at once, so the next start honours it.
        /// </summary>
        static void SaveRestoreStatePreference(bool restore)
        {
            // Changes the loaded settings in memory and then queues their save through
            // OperationsManager; SettingsSet must already be loaded, which stage 4 ensures before
            // this prompt can appear.
            SettingsSet.DeviceSettings.ShouldRestoreStatePreference = restore;
            OperationsManager.AddQueuedPendingOperation(null, null, async (sender, parameter) => await SettingsManager.SaveSettings(SettingsSet));
        }

        /// <summary>
        /// Returns a task that faults after 200 ms, letting a prompt use the same watched-task path
        /// as a failure so its message and actions appear on the splash screen.
        /// </summary>
        static internal async Task ThrowExceptionForPrompt()
        {
            await Task.Delay(200);
            throw new(string.Empty);
        }

        /// <summary>
        /// Starts an engine restart without waiting for it, whatever status code is reported.
        /// </summary>
        static void ApplicationEngine_OnExecutionFailed(IEngine<EngineStatusCode> arg1, EngineStatusCode arg2)
        {
            ApplicationEngine.RestartAsync().ConfigureAwait(false);
        }
    }
}
