/*
 * Loads the signed-in user's sync devices and lets the user choose one, which decides the next
 * step. The choice can cancel, pass on to a device-registration page, register the device as
 * anonymous, or log in with an already registered device. Activate refuses when no user is logged
 * in; otherwise it creates the command with the three callbacks and starts InitializeAsync, which
 * fills Items on the UI thread. After a successful device login, the command enables sync, saves
 * and initializes the device's sync settings, and calls onDeviceSelection. Errors appear in
 * ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using BooruNav.Models;
using BooruNav.Services;
using DalbeNia.Emvvm.Base;
using DalbeNia.Helpers;
using DalbeNia.Models;
using BooruNav.Models.ApiService;

namespace BooruNav.ViewModels
{
    /// <summary>
    /// The Register attribute sets the Java-side name used for this type in the Android runtime.
    /// </summary>
    [Android.Runtime.Register ("boorunav.ViewModels.SettingsSyncSetupViewModel")]
    public class SettingsSyncSetupViewModel : ObservableViewModel
    {
        private NavigationContext _navigationContext;
        private NavigationEngine _navigationEngine => _navigationContext.Engine;

        #region constructors

        public SettingsSyncSetupViewModel () => Kind = string.Empty;

        #endregion
        #region command-definitions

        SelectDeviceCommandDefinition selectDeviceCommand;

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

        internal bool Activate<T> (Action<DeviceRegistrationRequest, IEnumerable<DeviceInformation>> onDeviceRegistration,
            Action onDeviceSelection, Action onCancellation,
            Func<T, bool> onSuccess, Action onFailure = null)
            where T : ObservableViewModel
        {
            // A logged-out user gets false and no command, so SelectDeviceCommand stays null.
            if (!State.ApiService.UserInfo.IsLoggedIn)
            {
                return false;
            }

            selectDeviceCommand =
                new SelectDeviceCommandDefinition (this, onDeviceRegistration, onDeviceSelection, onCancellation);

            // Not awaited, so activation returns before the device list arrives.
            InitializeAsync ().ConfigureAwait (false);

            return base.Activate<T> (onSuccess, onFailure);

        }

        #endregion

        #region bindable-properties
        /***********************************************************/
        public ICommand SelectDeviceCommand => selectDeviceCommand;
        /***********************************************************/

        #endregion

        #region view-controller-lifecycle
        private async Task InitializeAsync ()
        {
            RestResponse<IEnumerable<DeviceInformation>> devicesResponse =
                await State.ApiService.GetDevicesInformationAsync (false, true).ConfigureAwait (false);

            Marshaller.MarshalTask
            (() =>
            {
                IsLoading = false;

                // A failed fetch leaves Items empty. IsLoading is cleared either way, so the view
                // stops loading even when there is nothing to show.
                foreach (DeviceInformation device in devicesResponse.IsSuccessStatusCode ? devicesResponse.Result : new DeviceInformation[0])
                {
                    Items.Add (device);
                }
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

            // Clears the collection and sets the field to null, so Items returns null after
            // disposal.
            GCHelper.ClearAndSetNull (ref items);
            GCHelper.DisposeAndSetNull (ref selectDeviceCommand);

            base.Dispose (disposing);
        }

        #endregion
        #region private-command-classes

        class SelectDeviceCommandDefinition : Command<SettingsSyncSetupViewModel, DeviceInformation>
        {
            #region construction

            private Action<DeviceRegistrationRequest, IEnumerable<DeviceInformation>> _onDeviceRegistration;
            private Action _onDeviceSelection;
            private Action _onCancellation;

            public SelectDeviceCommandDefinition (SettingsSyncSetupViewModel forViewModel,
                Action<DeviceRegistrationRequest, IEnumerable<DeviceInformation>> onDeviceRegistration,
                Action onDeviceSelection, Action onCancellation) : base(forViewModel)
            {
                _onDeviceRegistration = onDeviceRegistration;
                _onDeviceSelection = onDeviceSelection;
                _onCancellation = onCancellation;
            }

            #endregion
            #region duplex-layer

            private protected override void Dispose (bool disposing)
            {
                _onDeviceRegistration = null;
                _onDeviceSelection = null;
                _onCancellation = null;

                base.Dispose (disposing);
            }

            #endregion
            #region controller

            protected override void Execute ()
            {
                NotifyAsyncExecutionStarted (false);

                // The continuation runs whether ExecuteAsync finishes, returns early from the
                // switch or faults, so the busy state is always released. ExecuteSynchronously
                // runs it on the thread that completed the task.
                ExecuteAsync ().ContinueWith (task => NotifyAsyncExecutionCompleted (), TaskContinuationOptions.ExecuteSynchronously);
            }

            private async Task ExecuteAsync ()
            {
                // An id of 0 means the device is not registered yet, so MatchKind picks the step.
                // A device with an id skips the switch and goes straight to login.
                if (parameter.DeviceId == 0)
                {
                    switch (parameter.MatchKind)
                    {
                        case DeviceMatchKind.None:
                            Marshaller.MarshalTask
                            (() =>
                            {
                                // Selecting the None entry only calls the cancellation callback.
                                _onCancellation ();
                            });
                            return;

                        case DeviceMatchKind.New:
                            Marshaller.MarshalTask
                            (() =>
                            {
                                // The item is cast to DeviceRegistrationRequest and passed on with
                                // the whole current list. These two values fit the first two
                                // parameters of SettingsSyncDeviceViewModel.Activate.
                                _onDeviceRegistration ((DeviceRegistrationRequest) parameter, viewModel.Items);
                            });
                            return;

                        // This is the only case that falls through to login; it does so after the
                        // server has returned an id.
                        case DeviceMatchKind.Anonymous:
                            //Register as an anonymous device.
                            var response = await State.ApiService.RegisterDeviceAsync (parameter).ConfigureAwait (false);

                            if (response.IsSuccessStatusCode)
                            {
                                parameter.DeviceId = response.Result.DeviceId;
                            }
                            else
                            {
                                Marshaller.MarshalTask
                                (() =>
                                {
                                    viewModel.ErrorMessage =
                                        $"Unexpected error ocurred while trying to use as anonymous device.";
                                });
                                return;
                            }
                            break;

                        default:
                            // Any other match kind on an unregistered device does nothing.
                            return;
                    }
                }

                bool loginAttempt = await State.AuthManager.TryLoggingInWithDeviceAsync (parameter.DeviceId).ConfigureAwait (false);

                if (loginAttempt)
                {
                    // The same steps as in SettingsSyncDeviceViewModel run after a login: enable
                    // sync, save settings built from SyncSettingsReduced, initialize sync, then
                    // call the callback.
                    State.ApiService.UserInfo.IsSyncEnabled = true;

                    await State.ApiService.SaveSyncSettings
                        (new Models.Settings.SyncSettings (parameter.SyncSettingsReduced)).ConfigureAwait (false);

                    await State.ApiService.InitializeSync ().ConfigureAwait (false);

                    //Let the view know that it's must be replaced by the sync device page.
                    Marshaller.MarshalTask
                    (() =>
                    {
                        _onDeviceSelection ();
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
            }

            #endregion
        }

        #endregion
    }
}
