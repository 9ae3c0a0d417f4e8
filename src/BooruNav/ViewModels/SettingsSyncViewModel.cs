/*
 * Shows the sync state of the current device and its sync settings, and offers commands to save
 * those settings or stop syncing. Activate refuses when no user is logged in; otherwise it creates
 * both commands and starts InitializeAsync. InitializeAsync first loads the current device
 * registration and reports it to State.ApiService through NotifySyncStatusAt. It then loads the
 * sync settings, and both results reach the bound properties on the UI thread. Dispose reverses
 * the status report by passing null. The save command writes the bound settings and then pushes
 * them.
 */
using System;
using BooruNav.Models;
using BooruNav.Services;
using BooruNav.Models.ApiService;
using DalbeNia.Emvvm.Base;
using System.Windows.Input;
using System.Threading.Tasks;
using DalbeNia.Models;
using BooruNav.Models.Settings;
using DalbeNia.Helpers;

namespace BooruNav.ViewModels
{
    /// <summary>
    /// The Register attribute sets the Java-side name used for this type in the Android runtime.
    /// </summary>
    [Android.Runtime.Register ("boorunav.ViewModels.SettingsSyncViewModel")]
    public class SettingsSyncViewModel : ObservableViewModel
    {
        private NavigationContext _navigationContext;
        private NavigationEngine _navigationEngine => _navigationContext.Engine;

        #region constructors

        public SettingsSyncViewModel () => Kind = string.Empty;

        #endregion
        #region command-definitions

        StopSyncCommandDefinition stopSyncCommand;
        SaveSyncSettingsCommandDefinition saveSyncSettingsCommand;

        #endregion

        #region activation-methods
        /***********************************************************/
        /**
         * View Models from this app don't support the default
         * navigation method that ObservableViewModel implements.
         * 
         * These methods are raising this exception so it's
         * clear to the caller that other method must be used,
         * instead of assuming that it returned false due to
         * any other reason.
         */
        public override bool Activate<T> (
            Func<T, bool> onSuccess, Action onFailure = null)
            => throw new NotSupportedException
                ("This view model does not accept parameterless navigation.");
        /***********************************************************/

        internal bool Activate<T> (
            Action onCancellation, Func<T, bool> onSuccess, Action onFailure = null)
            where T : ObservableViewModel
        {
            // Returns false before any command exists, so both command properties stay null for a
            // logged-out user.
            if (!State.ApiService.UserInfo.IsLoggedIn)
            {
                return false;
            }

            stopSyncCommand = new StopSyncCommandDefinition (this, onCancellation);
            saveSyncSettingsCommand = new SaveSyncSettingsCommandDefinition (this);

            // Not awaited; the device and settings arrive later through property changes.
            InitializeAsync ().ConfigureAwait (false);

            return base.Activate<T> (onSuccess, onFailure);
        }

        #endregion

        #region bindable-properties
        /***********************************************************/
        public ICommand StopSyncCommand => stopSyncCommand;
        public ICommand SaveSyncSettingsCommand => saveSyncSettingsCommand;
        /***********************************************************/

        #endregion

        #region view-controller-lifecycle
        private async Task InitializeAsync ()
        {
            RestResponse<DeviceInformation> deviceResponse =
                await State.ApiService.GetCurrentDeviceRegistrationAsync ().ConfigureAwait (false);

            Marshaller.MarshalTask
            (() =>
            {
                // A response without a device leaves SelectedItem as the empty placeholder from
                // its initializer.
                if (deviceResponse.Result != null)
                {
                    // The current device is shown but cannot be selected from this page.
                    deviceResponse.Result.CanSelect = false;
                    // The device is reported to ApiService here, and Dispose reports null, so the
                    // two calls bracket the page's lifetime.
                    State.ApiService.NotifySyncStatusAt (deviceResponse.Result);
                    SelectedItem = deviceResponse.Result;
                }

                // Loading ends once the device step is done, before the settings fetch has
                // finished.
                IsLoading = false;
            });

            var syncSettings = await State.ApiService.FetchSyncSettings ().ConfigureAwait (false);

            Marshaller.MarshalTask
            (() =>
            {
                // The view binds to the result of Clone rather than to the fetched object.
                SyncSettings = syncSettings.Clone ();
            });
        }
        #endregion

        #region local-state

        internal bool IsLoading
        {
            get => isLoading;
            set => SetProperty (ref isLoading, value);
        }
        internal string ErrorMessage
        {
            get => errorMessage;
            set => SetProperty (ref errorMessage, value);
        }

        internal DeviceInformation SelectedItem
        {
            get => selectedItem;
            set => SetProperty (ref selectedItem, value);
        }

        internal SyncSettings SyncSettings
        {
            get => syncSettings;
            set => SetProperty (ref syncSettings, value);
        }

        bool isLoading = true;
        string errorMessage = string.Empty;

        /// <summary>
        /// Non-null defaults give bindings an object to read before InitializeAsync fills them in.
        /// </summary>
        DeviceInformation selectedItem = new DeviceInformation ();
        SyncSettings syncSettings = new SyncSettings ();

        #endregion

        #region duplex-layer

        private protected override void Dispose (bool disposing)
        {
            if (disposed)
            {
                return;
            }

            // Reports null to ApiService, matching the report made in InitializeAsync.
            State.ApiService.NotifySyncStatusAt (null);

            selectedItem = null;
            syncSettings = null;

            GCHelper.DisposeAndSetNull (ref stopSyncCommand);
            GCHelper.DisposeAndSetNull (ref saveSyncSettingsCommand);

            base.Dispose (disposing);
        }

        #endregion
        #region private-command-classes

        class StopSyncCommandDefinition : Command<SettingsSyncViewModel, DeviceInformation>
        {
            #region construction

            Action _onCancellation;

            public StopSyncCommandDefinition (SettingsSyncViewModel forViewModel, Action onCancellation) : base (forViewModel)
            {
                _onCancellation = onCancellation;
            }

            #endregion
            #region duplex-layer

            private protected override void Dispose (bool disposing)
            {
                _onCancellation = null;

                base.Dispose (disposing);
            }

            #endregion
            #region controller

            protected override void Execute ()
            {
                NotifyAsyncExecutionStarted (false);

                ExecuteAsync ().ConfigureAwait (false);
            }
            
            /// <summary>
            /// Ends the busy state opened by Execute straight away; no service call is made here.
            /// </summary>
            private async Task ExecuteAsync ()
            {
                NotifyAsyncExecutionCompleted ();
            }

            #endregion
        }

        class SaveSyncSettingsCommandDefinition : Command<SettingsSyncViewModel, SyncSettings>
        {
            #region construction

            public SaveSyncSettingsCommandDefinition (SettingsSyncViewModel forViewModel) : base (forViewModel)
            {

            }

            #endregion
            #region duplex-layer

            private protected override void Dispose (bool disposing) => base.Dispose (disposing);

            #endregion
            #region controller

            protected override void Execute ()
            {
                NotifyAsyncExecutionStarted (false);
                ExecuteAsync ().ConfigureAwait (false);
            }

            private async Task ExecuteAsync ()
            {
                // Saves first and pushes after; the busy state is released only once both awaited
                // calls have completed.
                await State.ApiService.SaveSyncSettings (parameter).ConfigureAwait (false);
                await State.ApiService.PushSyncSettings (parameter).ConfigureAwait (false);
                
                NotifyAsyncExecutionCompleted ();
            }

            #endregion
        }

        #endregion
    }
}
