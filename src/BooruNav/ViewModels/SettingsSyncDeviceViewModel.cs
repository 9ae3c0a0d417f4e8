/*
 * Shows the list of sync devices, with an entry for the current settings first, and lets the user
 * register or pick one to sync with. Activate refuses when no user is logged in. It puts a working
 * copy of the registration request in place of the first entry of the caller's list, creates the
 * command with the caller's callbacks, and starts InitializeAsync, which fills Items on the UI
 * thread and selects the first entry. The register command registers the chosen device when it has
 * no id yet, logs in with that device, enables sync, saves and initializes the sync settings, and
 * then calls the after-registration callback. Failures are reported through ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using BooruNav.Models;
using BooruNav.Services;
using DalbeNia.Emvvm.Base;
using DalbeNia.Helpers;
using DalbeNia.Models;
using BooruNav.Models.ApiService;
using BooruNav.Models.Settings;

namespace BooruNav.ViewModels
{
    /// <summary>
    /// The Register attribute sets the Java-side name used for this type in the Android runtime.
    /// </summary>
    [Android.Runtime.Register ("boorunav.ViewModels.SettingsSyncDeviceViewModel")]
    public class SettingsSyncDeviceViewModel : ObservableViewModel
    {
        private NavigationContext _navigationContext;
        private NavigationEngine _navigationEngine
            => _navigationContext.Engine;

        #region constructors

        public SettingsSyncDeviceViewModel () => Kind = string.Empty;

        #endregion
        #region command-definitions

        private RegisterDeviceCommandDefinition registerDeviceCommand;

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
            DeviceRegistrationRequest deviceRegistrationRequest,
            IEnumerable<DeviceInformation> existingDeviceInformations,
            Action afterDeviceRegistration, Action onCancellation,
            Func<T, bool> onSuccess, Action onFailure = null)
            where T : ObservableViewModel
        {
            // Returns false before any state is set, so a logged-out user leaves the command null
            // and no device list is loaded.
            if (!State.ApiService.UserInfo.IsLoggedIn)
            {
                return false;
            }

            // The view model edits the result of Clone rather than the caller's request object.
            this.deviceRegistrationRequest = deviceRegistrationRequest.Clone ();

            this.deviceRegistrationRequest.MatchKind = DeviceMatchKind.NewSettings;


            // The request takes the place of the first incoming entry. For example, [A, B, C]
            // becomes [request, B, C], so the list is never empty from here on. The sequence is
            // lazy, so it is only evaluated inside InitializeAsync.
            existingDeviceInformations = new DeviceRegistrationRequest[]
            {
                this.deviceRegistrationRequest,
            }
            .Concat (existingDeviceInformations.Skip (1));


            registerDeviceCommand = new RegisterDeviceCommandDefinition (this, afterDeviceRegistration, onCancellation);
            // Not awaited; Items fills in later, on the UI thread, while activation returns at
            // once.
            InitializeAsync (existingDeviceInformations).ConfigureAwait (false);

            return base.Activate<T> (onSuccess, onFailure);

        }

        #endregion

        #region bindable-properties
        /***********************************************************/
        public ICommand RegisterDeviceCommand => registerDeviceCommand;
        /***********************************************************/

        #endregion

        #region view-controller-lifecycle
        private async Task InitializeAsync (IEnumerable<DeviceInformation> existingDeviceInformations)
        {
            // From Activate the list always holds the request, so this takes the blank response
            // and makes no network call. The fetch branch runs only for a null or empty list.
            RestResponse<IEnumerable<DeviceInformation>> devicesResponse =
                existingDeviceInformations?.Any () == true
                ? RestResponse<IEnumerable<DeviceInformation>>.BlankResponse
                : await State.ApiService.GetDevicesInformationAsync (false, true).ConfigureAwait (false);

            Marshaller.MarshalTask
            (() =>
            {
                IsLoading = false;

                // Keeps only entries whose MatchKind is one of the six listed kinds. The request
                // was set to NewSettings, one of those kinds, so it stays first.
                var items = existingDeviceInformations?.Any () == true
                ? existingDeviceInformations.Where (x => 
                    new[]
                    {
                        DeviceMatchKind.New, DeviceMatchKind.NewSettings,
                        DeviceMatchKind.Match, DeviceMatchKind.Similar,
                        DeviceMatchKind.Compatible, DeviceMatchKind.NotMatching
                    }.Contains (x.MatchKind))
                : devicesResponse.Result;

                // Forces the first kept entry to NewSettings, which marks it as the one that
                // stands for the new settings.
                items.First ().MatchKind = DeviceMatchKind.NewSettings;

                foreach (DeviceInformation device in items)
                {
                    Items.Add (device);
                }

                // Selects the first entry, which is the request built in Activate.
                SelectedIndex = 0;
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

        internal int SelectedIndex
        {
            get => selectedIndex;
            set => SetProperty (ref selectedIndex, value);
        }

        private int selectedIndex;

        internal DeviceRegistrationRequest DeviceRegistrationRequest
        {
            get => deviceRegistrationRequest;
            private set => SetProperty (ref deviceRegistrationRequest, value);
        }

        private DeviceRegistrationRequest deviceRegistrationRequest;

        /// <summary>
        /// False both while no request is set and when the request itself says it cannot be saved.
        /// </summary>
        internal bool CanSave => DeviceRegistrationRequest?.CanSave == true;

        internal ObservableCollection<DeviceInformation> Items => items;

        bool isLoading = true;
        string errorMessage = string.Empty;

        ObservableCollection<DeviceInformation> items = new ObservableCollection<DeviceInformation> ();

        #endregion

        #region duplex-layer

        private protected override void Dispose (bool disposing)
        {
            if (disposed)
            {
                return;
            }

            deviceRegistrationRequest = null;
            // Clears the collection and sets the field to null, so Items returns null after
            // disposal.
            GCHelper.ClearAndSetNull (ref items);

            GCHelper.DisposeAndSetNull (ref registerDeviceCommand);

            base.Dispose (disposing);
        }

        #endregion
        #region private-command-classes

        private class RegisterDeviceCommandDefinition : Command<SettingsSyncDeviceViewModel, DeviceInformation>
        {
            #region construction

            private Action _afterDeviceRegistration;
            private Action _onCancellation;

            public RegisterDeviceCommandDefinition (SettingsSyncDeviceViewModel forViewModel,
                Action afterDeviceRegistration, Action onCancellation) : base(forViewModel)
            {
                _afterDeviceRegistration = afterDeviceRegistration;
                _onCancellation = onCancellation;
            }

            #endregion
            #region duplex-layer

            private protected override void Dispose (bool disposing)
            {
                _afterDeviceRegistration = null;
                _onCancellation = null;

                base.Dispose (disposing);
            }

            #endregion
            #region controller

            /// <summary>
            /// ExecuteAsync closes the busy state itself on the normal path. This continuation runs
            /// only when it faults, and it shows the generic error and then closes the busy state.
            /// </summary>
            protected override void Execute ()
            {
                NotifyAsyncExecutionStarted (false);

                ExecuteAsync ().ContinueWith (t =>
                {
                    Marshaller.MarshalTask
                    (() =>
                    {
                        viewModel.ErrorMessage = $"Unexpected error ocurred while trying to use the selected device.";
                    });

                    NotifyAsyncExecutionCompleted ();
                }, TaskContinuationOptions.OnlyOnFaulted);
            }

            private async Task ExecuteAsync ()
            {
                // A DeviceId of 0 marks a device the server has not registered yet. It is
                // registered first, and the id from the response is written back into the chosen
                // item.
                if (parameter.DeviceId == 0)
                {
                    var response = await State.ApiService.RegisterDeviceAsync (parameter).ConfigureAwait (false);

                    if (response.IsSuccessStatusCode)
                    {
                        parameter.DeviceId = response.Result.DeviceId;
                    }
                }

                // Runs even when registration did not succeed, in which case the id passed is
                // still 0.
                bool loginAttempt = await State.AuthManager.TryLoggingInWithDeviceAsync (parameter.DeviceId).ConfigureAwait (false);

                if (loginAttempt)
                {
                    // The flag is set before the settings are saved and sync is initialized, in
                    // that order, and the page callback runs only after both.
                    State.ApiService.UserInfo.IsSyncEnabled = true;

                    // The settings saved are built from the chosen device's SyncSettingsReduced,
                    // not from any value on this page.
                    await State.ApiService.SaveSyncSettings
                        (new SyncSettings (parameter.SyncSettingsReduced)).ConfigureAwait (false);

                    await State.ApiService.InitializeSync ().ConfigureAwait (false);

                    //Let the view know that it's must be replaced by the sync device page.
                    Marshaller.MarshalTask
                    (() =>
                    {
                        _afterDeviceRegistration ();
                    });
                }
                else
                {
                    Marshaller.MarshalTask
                    (() =>
                    {
                        viewModel.ErrorMessage = $"Unexpected error ocurred while trying to use the selected device.";
                    });
                }

                // Reached on both the success and the error branch, so the busy state is released
                // either way.
                NotifyAsyncExecutionCompleted ();
            }

            #endregion
        }

        #endregion
    }
}
