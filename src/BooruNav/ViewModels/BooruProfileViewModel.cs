/*
 * Backs the screen for adding or editing a booru profile. It works on a copy of the profile, finds
 * an API handler for the entered host through a compatibility test, and writes the result into the
 * settings on save. Activate must run first, because it sets the settings set, the working profile
 * and the three commands, and Name, FQDN and Protocol read booruProfile without a null check. The
 * check command runs asynchronously and reports through the private Status property, which also
 * drives StatusText, StatusBrush and SaveButtonIsEnabled. Changing FQDN moves Status back and
 * cancels a running test through the shared cancellation token source.
 */
using Android.Graphics;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using DalbeNia.BooruClient.Models;
using DalbeNia.BooruClient.Models.Settings;
using DalbeNia.BooruClient.Services;
using DalbeNia.Emvvm.Base;
using DalbeNia.Enums;
using DalbeNia.Helpers;
using DalbeNia.Services;
using Newtonsoft.Json;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BooruNav.ViewModels
{
    /// <summary>
    /// Registers the class with the Android runtime under the given Java-side name.
    /// </summary>
    [global::Android.Runtime.Register("boorunav.ViewModels.BooruProfileViewModel")]
    public class BooruProfileViewModel : ObservableViewModel
    {
        /// <summary>
        /// All profiles. Save adds to or replaces within its CloudSettings.BooruProfiles list
        /// before publishing it to State.SettingsSet.
        /// </summary>
        private BooruNav.Models.Settings.SettingsSet settingsSet = null;
        /// <summary>
        /// The profile being edited, as it sits in the settings list, or null when adding. Save
        /// locates it with IndexOf, so it must be the instance held in that list.
        /// </summary>
        private BooruProfile existingBooruProfile = null;
        /// <summary>
        /// Working profile bound to the form. In edit mode it is a JSON round-trip copy, so edits
        /// stay off the stored profile until save swaps it in.
        /// </summary>
        private BooruProfile booruProfile = null;

        /// <summary>
        /// Token source whose token is passed to every handler test. The FQDN setter cancels it and
        /// replaces it when the host changes during a test or after a passing one.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// States of the compatibility test. The FQDN setter cancels from Working and OK, and
        /// resets Failed to Idle.
        /// </summary>
        private enum CompatibilityTestStatus
        {
            Idle,
            Working,
            OK,
            Failed,
            Cancelled,
        }

        /// <summary>
        /// Backing field. Assign it through Status so the dependent display properties get
        /// notified.
        /// </summary>
        private CompatibilityTestStatus status = CompatibilityTestStatus.Idle;
        private bool hasErrorMessage = false;
        private string errorMessage = null;
        private CheckCompatibilityCommandDefinition checkCompatibilityCommand = null;
        private SaveProfileCommandDefinition saveProfileCommand = null;
        private CancelCommandDefinition cancelCommand = null;

        public BooruProfileViewModel()
            : base()
        {
            Kind = "";
        }

        /// <summary>
        /// Provides a mechanism for correctly disposing this.
        /// </summary>
        /// <param name="disposing">true if disposing</param>
        private protected override void Dispose(bool disposing)
        {
            // Guard against running the teardown more than once.
            if (disposed)
            {
                return;
            }

            this.settingsSet = null;
            this.booruProfile = null;
            this.existingBooruProfile = null;

            // The profiles and settings are only dereferenced, while the token source and the
            // three commands are disposed and nulled through the helper.
            GCHelper.DisposeAndSetNull(ref this.cancellationTokenSource);
            GCHelper.DisposeAndSetNull(ref this.checkCompatibilityCommand);
            GCHelper.DisposeAndSetNull(ref this.saveProfileCommand);
            GCHelper.DisposeAndSetNull(ref this.cancelCommand);

            base.Dispose(disposing);
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="BooruProfileViewModel" /> class.
        /// </summary>
        ~BooruProfileViewModel()
        {
            // Runs the same teardown when the object is collected without an explicit dispose.
            Dispose(false);
        }

        /// <summary>
        /// If true, name and address will not be editable any more
        /// </summary>
        public bool IsEditMode { get; set; }

        /// <summary>
        /// All profiles. Powers the existingInstances check
        /// </summary>
        public BooruNav.Models.Settings.SettingsSet SettingsSet
        {
            get => settingsSet;
            set => SetProperty(ref settingsSet, value);
        }

        /// <summary>
        /// Powers the name/fqdn validations
        /// </summary>
        public BooruProfile ExistingBooruProfile
        {
            get => existingBooruProfile;
            set => SetProperty(ref existingBooruProfile, value);
        }

        /// <summary>
        /// The created profile. This is the deserialization of an exising one or a fresh one
        /// </summary>
        public BooruProfile BooruProfile
        {
            get => booruProfile;
            set => SetProperty(ref booruProfile, value);
        }

        /// <summary>
        /// Private handle on the profile's handler. Setting it raises change notifications for
        /// every property derived from the handler, because those properties compute their values
        /// from the profile and raise nothing themselves.
        /// </summary>
        private BooruAPIHandler BooruAPIHandler
        {
            get => booruProfile?.BooruAPIHandler;
            set
            {
                // Assumes the working profile exists; setting this before Activate dereferences
                // null.
                booruProfile.BooruAPIHandler = value;
                OnPropertyChanged(nameof(HasFavIco));
                OnPropertyChanged(nameof(FavIcoUri));
                OnPropertyChanged(nameof(Protocol));

                OnPropertyChanged(nameof(AllowsAuthentication));
                OnPropertyChanged(nameof(Username));
                OnPropertyChanged(nameof(Password));
            }
        }

        /// <summary>
        /// Works as a proxy to the inner BooruProfile
        /// </summary>
        public bool HasFavIco => booruProfile?.HasFavIco ?? false;

        /// <summary>
        /// Works as a proxy to the inner BooruProfile
        /// </summary>
        public Uri FavIcoUri => booruProfile?.FavIcoUri;

        /// <summary>
        /// Whether to allow authentication (linked BooruAPIHandler has to be IAuthenticableAPIHandler
        /// </summary>
        public bool AllowsAuthentication => booruProfile?.BooruAPIHandler is IAuthenticableAPIHandler;

        /// <summary>
        /// Works as a proxy to the inner BooruProfile, but only when IAuthenticableAPIHandler
        /// </summary>
        public string Username
        {
            // Returns an empty string rather than null when there is no profile or the handler
            // cannot authenticate, so bindings always get text.
            get => (booruProfile?.BooruAPIHandler as IAuthenticableAPIHandler)?.Username ?? string.Empty;
            // Only valid when AllowsAuthentication is true. Otherwise the cast yields null and the
            // assignment throws.
            set
            {
                (booruProfile.BooruAPIHandler as IAuthenticableAPIHandler).Username = value;
                OnPropertyChanged(nameof(Username));
            }
        }

        /// <summary>
        /// Works as a proxy to the inner BooruProfile, but only when IAuthenticableAPIHandler
        /// </summary>
        public string Password
        {
            // Same empty-string fallback as Username; the setter has the same precondition.
            get => (booruProfile?.BooruAPIHandler as IAuthenticableAPIHandler)?.Password ?? string.Empty;
            set
            {
                (booruProfile.BooruAPIHandler as IAuthenticableAPIHandler).Password = value;
                OnPropertyChanged(nameof(Password));
            }
        }

        /// <summary>
        /// Activates the view model only with the required parameters using a default navigation mechanism
        /// </summary>
        /// <typeparam name="T">The type of view model to navigate to</typeparam>
        /// <param name="activationSuccessful">Code to execute if activation and pre-and-post checks are successful</param>
        /// <param name="activationFailed">Code to execute if activation or pre-and-post checks fail</param>
        /// <returns>true if activation is successful</returns>
        public override bool Activate<T>(Func<T, bool> activationSuccessful, Action activationFailed = null)
        {
            // Rejects this overload so callers must use the internal Activate that supplies the
            // settings and the profile being edited.
            throw new NotSupportedException("This view model does not accept parameterless navigation.");
        }

        /// <summary>
        /// Activates the view model only with the required parameters using a default navigation mechanism
        /// </summary>
        /// <typeparam name="T">The type of view model to navigate to</typeparam>
        /// <param name="settingsSet">The settings, mostly for validation purposes</param>
        /// <param name="existingBooruProfile">The current profile, if it's editing, used for validation</param>
        /// <param name="navigateAction">The navigation action triggered after activation</param>
        /// <returns>true if activation is successful</returns>
        internal bool Activate<T>(BooruNav.Models.Settings.SettingsSet settingsSet, BooruProfile existingBooruProfile, Func<T, bool> navigateAction)
            where T : ObservableViewModel
        {
            // Fields are assigned directly rather than through the properties, so no change
            // notifications fire for them during activation.
            this.settingsSet = settingsSet;

            // Starts from a blank profile, which is replaced below by a copy when editing.
            this.booruProfile = new BooruProfile();
            this.existingBooruProfile = existingBooruProfile;
            // A non-null existing profile turns on edit mode, which picks the title and keeps Save
            // enabled whatever the test result.
            this.IsEditMode = existingBooruProfile != null;
            this.Title = this.IsEditMode ? "Edit profile" : "Add new profile";

            // Commands are created here rather than in the constructor.
            this.checkCompatibilityCommand = new CheckCompatibilityCommandDefinition(this);
            this.saveProfileCommand = new SaveProfileCommandDefinition(this);
            this.cancelCommand = new CancelCommandDefinition(this);

            if (existingBooruProfile != null)
            {
                // Serializing then deserializing with Json.NET produces a separate instance, so
                // edits don't reach the stored profile until save puts this copy in its place.
                this.booruProfile = JsonConvert.DeserializeObject<BooruProfile>(JsonConvert.SerializeObject(existingBooruProfile));
                Status = CompatibilityTestStatus.Idle;
            }
            else
            {
                // For a new profile, Status goes to Idle only if the check command could run now.
                // With no test started yet, this comes down to the base command's own check.
                if (CheckCompatibilityCommand.CanExecute(null))
                {
                    Status = CompatibilityTestStatus.Idle;
                }
            }

            return base.Activate<T>(navigateAction);
        }

        public string Name
        {
            get => booruProfile.Name;
            set
            {
                booruProfile.Name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        /// <summary>
        /// Host with its first label removed, used for the second hint lookup. For example,
        /// "img.example.org" gives "example.org", "example.org" gives "org", and a name without a
        /// dot such as "localhost" is returned whole.
        /// </summary>
        private string ParentFqdn
        {
            get
            {
                var fqdn = FQDN ?? string.Empty;
                if (fqdn.IndexOf('.') != -1)
                {
                    return fqdn.Substring(fqdn.IndexOf('.') + 1);
                }

                return fqdn;
            }
        }

        public string FQDN
        {
            get => booruProfile.FQDN;
            set
            {
                value = value?.ToLower()
                    ?.Replace("https://", "")
                    ?.Replace("http://", "")
                    ?.Trim() ?? string.Empty;
                // Compared after normalization, so retyping the same host in a different case or
                // with a scheme counts as unchanged and leaves the status alone.
                var valueHasChanged = !value.Equals(booruProfile.FQDN);
                booruProfile.FQDN = value;
                OnPropertyChanged(nameof(FQDN));

                // Cancel
                if ((status == CompatibilityTestStatus.Working ||
                     status == CompatibilityTestStatus.OK) &
                    valueHasChanged)
                {
                    // A host change while a test runs or after it passed marks the result
                    // Cancelled. An OK status always lands in this branch, so the branch below
                    // acts only on Failed; for example, Failed plus a new host returns to Idle.
                    Status = CompatibilityTestStatus.Cancelled;

                    try
                    {
                        // Cancels the token that running tests were given. Any exception from the
                        // source is swallowed, so editing the host never fails here.
                        cancellationTokenSource?.Cancel(false);
                    }
                    catch (ObjectDisposedException) { }
                    catch (Exception) { }

                    // A fresh source is needed because a cancelled token stays cancelled. Tests
                    // started later read this new one.
                    cancellationTokenSource = new CancellationTokenSource();
                }
                // Try again
                else if ((status == CompatibilityTestStatus.Failed ||
                          status == CompatibilityTestStatus.OK) &
                         valueHasChanged)
                {
                    Status = CompatibilityTestStatus.Idle;
                }
            }
        }

        public string Protocol
        {
            get
            {
                if (booruProfile.Protocols.Count > 0)
                {
                    return $"{booruProfile.Protocols[0]}://";
                }

                return "http://";
            }
            private set
            {
                // Replaces the whole list with the single given value, dropping any other
                // protocols.
                booruProfile.Protocols = new System.Collections.Generic.List<string> { value };
                OnPropertyChanged(nameof(Protocol));
            }
        }

        public bool SaveButtonIsEnabled
        {
            // Save is allowed after a passing test, or at any time in edit mode whatever the test
            // result.
            get => status == CompatibilityTestStatus.OK || this.IsEditMode;
        }

        private CompatibilityTestStatus Status
        {
            get => status;
            set
            {
                // Dependents are notified only when SetProperty reports an actual change, so
                // reassigning the same status raises nothing.
                if (SetProperty(ref status, value))
                {
                    OnPropertyChanged(nameof(StatusBrush));
                    OnPropertyChanged(nameof(StatusText));
                    OnPropertyChanged(nameof(SaveButtonIsEnabled));
                }
            }
        }

        public bool HasErrorMessage
        {
            get => hasErrorMessage;
            set => SetProperty(ref hasErrorMessage, value);
        }

        public string ErrorMessage
        {
            get => errorMessage;
            set => SetProperty(ref errorMessage, value);
        }

        public string StatusText
        {
            get
            {
                // Maps each state to a label. The default arm only covers values outside the enum.
                switch (this.Status)
                {
                    case CompatibilityTestStatus.Idle:
                        return "IDLE";
                    case CompatibilityTestStatus.Working:
                        return "PLEASE WAIT";
                    case CompatibilityTestStatus.OK:
                        return "OK";
                    case CompatibilityTestStatus.Failed:
                        return "FAILED";
                    case CompatibilityTestStatus.Cancelled:
                        return "CANCELLED";
                    default:
                        return "???";
                }
            }
        }

        public Color StatusBrush
        {
            get
            {
                // Starts from a translucent grey, 160 on every channel including alpha, which any
                // status outside the listed cases keeps.
                byte A = 160;
                byte R = 160;
                byte G = 160;
                byte B = 160;

                switch (this.Status)
                {
                    case CompatibilityTestStatus.Idle:
                        // Idle and Cancelled both show opaque white.
                        A = 255; R = 255; G = 255; B = 255;
                        break;
                    case CompatibilityTestStatus.Working:
                        Color cWorking = Color.Khaki;
                        // Copies the channels of a named colour into the locals, so every case
                        // ends in the single constructor call below.
                        A = cWorking.A; R = cWorking.R; G = cWorking.G; B = cWorking.B;
                        break;
                    case CompatibilityTestStatus.OK:
                        Color cOK = Color.LightGreen;
                        A = cOK.A; R = cOK.R; G = cOK.G; B = cOK.B;
                        break;
                    case CompatibilityTestStatus.Failed:
                        Color cFailed = Color.Salmon;
                        A = cFailed.A; R = cFailed.R; G = cFailed.G; B = cFailed.B;
                        break;
                    case CompatibilityTestStatus.Cancelled:
                        A = 255; R = 255; G = 255; B = 255;
                        break;
                }

                // The Android.Graphics.Color constructor used here takes red, green and blue
                // first, with alpha last.
                return new Color(R, G, B, A);
            }
        }

        /// <summary>
        /// The command properties return null until Activate has created the definitions.
        /// </summary>
        public System.Windows.Input.ICommand CheckCompatibilityCommand => this.checkCompatibilityCommand;

        public System.Windows.Input.ICommand SaveProfileCommand => this.saveProfileCommand;

        public System.Windows.Input.ICommand CancelCommand => this.cancelCommand;

        /// <summary>
        /// Runs the compatibility test, allowing one test at a time as tracked through
        /// checkingTask.
        /// </summary>
        private class CheckCompatibilityCommandDefinition : Command<BooruProfileViewModel>
        {
            /// <summary>
            /// Holds the unwrapped task of the current test; CanExecute reads it to block a second
            /// start.
            /// </summary>
            private Task checkingTask = null;

            public CheckCompatibilityCommandDefinition(BooruProfileViewModel forViewModel)
                : base(forViewModel)
            {
            }

            /// <summary>
            /// Provides a mechanism for correctly disposing this.
            /// </summary>
            /// <param name="disposing">true if disposing</param>
            private protected override void Dispose(bool disposing)
            {
                if (disposed)
                {
                    return;
                }

                // Only drops the reference. Doing so does not stop a test in progress.
                this.checkingTask = null;

                base.Dispose(disposing);
            }

            /// <summary>
            /// Finalizes an instance of the <see cref="CheckCompatibilityCommandDefinition" /> class.
            /// </summary>
            ~CheckCompatibilityCommandDefinition()
            {
                Dispose(false);
            }

            /// <summary>
            /// Checks if the command can execute
            /// </summary>
            /// <returns>true if it can execute</returns>
            protected override bool CanExecute()
            {
                // Allowed when no test has started or the last one finished, provided the base
                // command also agrees.
                return (this.checkingTask == null ||
                         this.checkingTask.IsCompleted) &&
                       base.CanExecute();
            }

            /// <summary>
            /// Code for executing the command
            /// </summary>
            protected override void Execute()
            {
                // Clears any previous error, then trims name and host on the profile directly.
                // This bypasses the view model's setters, so no property change is raised for
                // them.
                this.viewModel.HasErrorMessage = false;
                this.viewModel.BooruProfile.Name = this.viewModel.BooruProfile.Name?.Trim();
                this.viewModel.BooruProfile.FQDN = this.viewModel.BooruProfile.FQDN?.Trim();

                // StartNew with an async lambda returns a task of a task. Unwrap gives the task
                // for the whole async body, so IsCompleted in CanExecute turns true only after the
                // last await, not the first.
                checkingTask = Task.Factory.StartNew(async () =>
                {
                    BooruAPIHandler apiHandler = null;

                    try
                    {
                        // The final status is decided only by whether apiHandler is non-null once
                        // the search below ends.
                        this.viewModel.Status = CompatibilityTestStatus.Working;

                        try
                        {
                            // Search order: retest the handler the profile already has, by its
                            // name; then a hint keyed by the host's MD5 checksum; then one keyed
                            // by the parent domain's checksum; then a lookup by host without
                            // testing; last a test with no handler name. Each later step runs only
                            // while apiHandler is still null.
                            if (this.viewModel.BooruAPIHandler != null)
                            {
                                apiHandler = await BooruAPIHandlersManager.TestBooruAPIHandlersForFQDN(
                                    this.viewModel.booruProfile.FQDN,
                                    this.viewModel.booruProfile,
                                    this.viewModel.cancellationTokenSource.Token,
                                    BooruAPIHandlersManager.GetBooruAPIHandlerNameFor(this.viewModel.BooruAPIHandler));
                            }

                            // Hints come from State.NewsManager.ApiHints. The "== true" turns a
                            // missing dictionary or a failed lookup into false.
                            if (apiHandler == null
                                && State.NewsManager.ApiHints?.TryGetValue(this.viewModel.FQDN.GetChecksumFor(ChecksumAlgorithm.MD5).HexToB64(), out string handlerHint) == true)
                            {
                                var handlerName = BooruAPIHandlersManager.GetBooruAPIHandlerNameFromHint(handlerHint);
                                if (handlerName != null)
                                {
                                    apiHandler = await BooruAPIHandlersManager.TestBooruAPIHandlersForFQDN(
                                        this.viewModel.booruProfile.FQDN,
                                        this.viewModel.booruProfile,
                                        this.viewModel.cancellationTokenSource.Token,
                                        handlerName);
                                }
                            }

                            // Same lookup for the parent domain, so a host such as img.example.org
                            // can use a hint stored for example.org.
                            if (apiHandler == null
                                && State.NewsManager.ApiHints?.TryGetValue(this.viewModel.ParentFqdn.GetChecksumFor(ChecksumAlgorithm.MD5).HexToB64(), out string parentHandlerHint) == true)
                            {
                                var handlerName = BooruAPIHandlersManager.GetBooruAPIHandlerNameFromHint(parentHandlerHint);
                                if (handlerName != null)
                                {
                                    apiHandler = await BooruAPIHandlersManager.TestBooruAPIHandlersForFQDN(
                                        this.viewModel.booruProfile.FQDN,
                                        this.viewModel.booruProfile,
                                        this.viewModel.cancellationTokenSource.Token,
                                        handlerName);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Reported through Services.Marshaller. Rethrowing sends control to
                            // the outer catch, which skips every step below, and the status is
                            // then set from whatever apiHandler held.
                            Services.Marshaller.MarshalTask(() =>
                            {
                                if (this.viewModel != null)
                                {
                                    this.viewModel.ErrorMessage = $"{ex.Message}";
                                    this.viewModel.HasErrorMessage = true;
                                }
                            });

                            throw ex;
                        }

                        if (apiHandler == null)
                        {
                            // Falls back to a handler chosen for the host without a test.
                            apiHandler = BooruAPIHandlersManager.GetBooruAPIHandlerForFQDN(
                                this.viewModel.booruProfile.FQDN,
                                this.viewModel.booruProfile);
                        }

                        if (apiHandler == null)
                        {
                            // Last attempt, made with no handler name passed.
                            apiHandler = await BooruAPIHandlersManager.TestBooruAPIHandlersForFQDN(
                                this.viewModel.booruProfile.FQDN,
                                this.viewModel.booruProfile,
                                this.viewModel.cancellationTokenSource.Token);
                        }

                        if (apiHandler != null)
                        {
                            // Ties the found handler to the previewing settings and the working
                            // profile before it is compared or used.
                            apiHandler.Initialize(State.PreviewingSettingsSet, this.viewModel.booruProfile);
                        }

                        if (apiHandler != null
                            && this.viewModel.BooruAPIHandler != null
                            && BooruAPIHandlersManager.GetBooruAPIHandlerNameFor(apiHandler) == BooruAPIHandlersManager.GetBooruAPIHandlerNameFor(this.viewModel.BooruAPIHandler))
                        {
                            // When the found handler has the same name as the current one, the
                            // current instance is kept. This way the username and password already
                            // typed into it survive the test.
                            apiHandler = this.viewModel.BooruAPIHandler;
                        }

                        if (apiHandler?.BooruProfile != null)
                        {
                            // Fetches the favicon through the handler's profile. The
                            // BooruAPIHandler setter below then raises HasFavIco and FavIcoUri.
                            await apiHandler.BooruProfile.TryFetchFavIco();
                        }

                        // When editing, we need to seal the booru url. When creating we can modify on the fly
                        if (!this.viewModel.IsEditMode || apiHandler != null)
                        {
                            // In edit mode a failed test leaves the existing handler in place.
                            // When adding, a failure sets it to null.
                            this.viewModel.BooruAPIHandler = apiHandler;
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // Exceptions above are swallowed, so execution always reaches this choice
                    // between OK and Failed.
                    if (apiHandler == null)
                    {
                        this.viewModel.Status = CompatibilityTestStatus.Failed;
                    }
                    else
                    {
                        this.viewModel.Status = CompatibilityTestStatus.OK;
                    }
                }).Unwrap();
            }
        }

        /// <summary>
        /// Writes the working profile into the settings. It is enabled under the same rule as
        /// SaveButtonIsEnabled.
        /// </summary>
        private class SaveProfileCommandDefinition : Command<BooruProfileViewModel>
        {
            public SaveProfileCommandDefinition(BooruProfileViewModel forViewModel)
                : base(forViewModel)
            {
            }

            /// <summary>
            /// Checks if the command can execute
            /// </summary>
            /// <returns>true if it can execute</returns>
            protected override bool CanExecute()
            {
                if (!viewModel.SaveButtonIsEnabled)
                {
                    return false;
                }

                return base.CanExecute();
            }

            /// <summary>
            /// Code for executing the command
            /// </summary>
            protected override void Execute()
            {
                this.viewModel.BooruProfile.Name = this.viewModel.BooruProfile.Name?.Trim();
                // Lowercases and trims the host on the profile itself. This covers values that
                // never passed through the FQDN setter, such as those copied from the existing
                // profile.
                this.viewModel.BooruProfile.FQDN = this.viewModel.BooruProfile.FQDN?.ToLower().Trim();

                if (this.viewModel.BooruProfile.BooruAPIHandler is IAuthenticableAPIHandler authenticableAPIHandler)
                {
                    // Credentials are kept only as a pair: if either one is null or empty, both
                    // are cleared to null.
                    if ((authenticableAPIHandler.Username ?? string.Empty).Equals(string.Empty) ||
                        (authenticableAPIHandler.Password ?? string.Empty).Equals(string.Empty))
                    {
                        authenticableAPIHandler.Username = null;
                        authenticableAPIHandler.Password = null;
                    }
                }

                if (this.viewModel.ExistingBooruProfile != null)
                {
                    // Replaces the edited entry at its position, keeping the list order.
                    // ExistingBooruProfile must be found there; otherwise IndexOf returns -1 and
                    // the indexer throws.
                    this.viewModel.SettingsSet.CloudSettings.BooruProfiles[this.viewModel.SettingsSet.CloudSettings.BooruProfiles.IndexOf(this.viewModel.ExistingBooruProfile)] = this.viewModel.BooruProfile;
                }
                else
                {
                    this.viewModel.SettingsSet.CloudSettings.BooruProfiles.Add(this.viewModel.BooruProfile);
                }

                // Publishes the settings set to shared state first. The queued save reads
                // State.SettingsSet when the operation runs, not when it is queued.
                State.SettingsSet = this.viewModel.SettingsSet;

                // Saving is queued as a pending operation rather than awaited, so Execute returns
                // before the settings are persisted.
                Services.OperationsManager.AddQueuedPendingOperation(
                    this,
                    null,
                    async (object sender, object parameter) => await SettingsManager.SaveSettings(State.SettingsSet));
            }
        }

        private class CancelCommandDefinition : Command<BooruProfileViewModel>
        {
            public CancelCommandDefinition(BooruProfileViewModel forViewModel)
                : base(forViewModel)
            {
            }
            protected override void Execute()
            {
            }
        }
    }
}
