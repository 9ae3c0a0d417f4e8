/*
 * Drives the sign-in screen: the view binds to username, password and captcha text, and a sign-in
 * command sends them to State.AuthManager together with the key of the captcha on show. Activate
 * stores the two login flags and creates the command, and OnNavigatedTo then loads a captcha. The
 * captcha key is kept only in a field and checked by the command's CanExecute, so sign-in is
 * possible only while a loaded captcha is in place. A failed attempt shows the returned error and
 * loads a new captcha. A successful one raises LoginSuccessful on the UI thread.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Android.Graphics;
using BooruNav.Services;
using DalbeNia.AuthClient.Models;
using DalbeNia.AuthClient.Models.Responses;
using DalbeNia.Emvvm.Base;
using Xamarin.Essentials;

namespace BooruNav.ViewModels
{
    /// <summary>
    /// Callers must use the Activate overload that takes the two login flags; the inherited
    /// parameterless form throws.
    /// </summary>
    internal class LoginViewModel : ObservableViewModel
    {
        #region local-state

        private bool requireLogin;
        private bool showLoginRequiredMessage;

        private string username;
        private string password;
        private string captchaText;
        private string captchaImage;
        /// <summary>
        /// Key returned by the service with the captcha image; it is blanked while a new captcha
        /// loads, and CanExecute refuses sign-in while it is blank.
        /// </summary>
        private string captchaKey;

        /// <summary>
        /// Bitmap decoded from the captcha data; RenewCaptchaAsync recycles the previous one on the
        /// UI thread before replacing it.
        /// </summary>
        private Bitmap captchaBitmap;
        private string errorMessage;

        #endregion

        #region constructors

        public LoginViewModel ()
        {
            Kind = string.Empty;
        }

        #endregion

        #region command-definitions

        private SignInCommandDefinition signInCommand;

        #endregion

        #region duplex-layer

        /// <summary>
        /// Repeated calls return at the first check. Credentials and the captcha key are blanked,
        /// and LoginSuccessful is set to null so no handler is kept alive by this object. The
        /// bitmap reference is dropped without being recycled here.
        /// </summary>
        private protected override void Dispose (bool disposing)
        {
            if (disposed)
            {
                return;
            }

            Username = string.Empty;
            Password = string.Empty;
            captchaKey = string.Empty;
            captchaText = string.Empty;
            // Sets the event field to null, which removes every subscribed handler at once.
            LoginSuccessful = null;

            captchaBitmap = null;

            // Disposes the sign-in command and sets the field to null, so SignInCommand returns
            // null afterwards.
            DalbeNia.Helpers.GCHelper.DisposeAndSetNull (ref signInCommand);

            base.Dispose (disposing);
        }

        /// <summary>
        /// The finalizer takes the same clearing path with disposing false.
        /// </summary>
        ~LoginViewModel () => Dispose (false);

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
            Func<T, bool> activationSuccessful, Action activationFailed = null)
            => throw new NotSupportedException ("This view model does not accept parameterless navigation.");
        /***********************************************************/

        public bool Activate<T> (
            bool requireLogin, bool showLoginRequiredMessage, 
            Func<T, bool> activationSuccessful,
            Action activationFailed = null) where T: ObservableViewModel
        {
            // The flags are stored only here and are exposed read-only, with no change
            // notification, so the view must read them after activation.
            this.requireLogin = requireLogin;
            this.showLoginRequiredMessage = showLoginRequiredMessage;

            // SignInCommand stays null until this line runs; the Username and Password setters use
            // ?. for that reason.
            signInCommand = new SignInCommandDefinition (this);

            return base.Activate<T> (activationSuccessful, activationFailed);
        }

        public override void OnNavigatedTo ()
        {
            base.OnNavigatedTo ();
            // Not awaited, so navigation goes on while the captcha downloads. Each arrival at the
            // page starts a fresh captcha load.
            RenewCaptchaAsync ().ConfigureAwait (false);
        }

        #endregion

        #region event-delegates

        public delegate void LoginSuccessfulEventHandler ();

        internal event LoginSuccessfulEventHandler LoginSuccessful;

        #endregion

        #region bindable-properties
        /***********************************************************/
        /**
         * These readonly-properties are not bindable 
         * (no propertychanged event).
         */

        internal bool RequireLogin => requireLogin;
        internal bool ShowLoginRequiredMessage => showLoginRequiredMessage;

        /***********************************************************/
        internal string Username
        {
            get => username;
            set
            {
                if (SetProperty (ref username, value))
                {
                    // Re-evaluates CanExecute only when the value really changed, because
                    // SetProperty returns false for an equal value.
                    signInCommand?.RaiseCanExecuteChanged ();
                }
            }
        }

        internal string Password
        {
            get => password;
            set
            {
                if (SetProperty (ref password, value))
                {
                    signInCommand?.RaiseCanExecuteChanged ();
                }
            }
        }

        public string CaptchaText
        {
            get => captchaText;
            set
            {
                if (SetProperty (ref captchaText, value))
                {
                    signInCommand.RaiseCanExecuteChanged ();
                }
            }
        }

        public string CaptchaImage
        {
            get => captchaImage;
            set
            {
                if (SetProperty (ref captchaImage, value))
                {
                    signInCommand.RaiseCanExecuteChanged ();
                }
            }
        }

        public Bitmap CaptchaBitmap
        {
            get => captchaBitmap;
            set => SetProperty (ref captchaBitmap, value);
        }

        public string ErrorMessage
        {
            get => errorMessage;
            set
            {
                if (SetProperty (ref errorMessage, value))
                {
                    // HasErrorMessage has no backing field, so its change is announced from here.
                    // For example, setting "" after "Bad captcha" raises both names, and
                    // HasErrorMessage turns false.
                    OnPropertyChanged (nameof (HasErrorMessage));
                }
            }
        }

        /// <summary>
        /// Whitespace-only messages count as no message.
        /// </summary>
        public bool HasErrorMessage => !string.IsNullOrWhiteSpace (ErrorMessage);
        /***********************************************************/


        /***********************************************************/
        internal ICommand SignInCommand => signInCommand;
        /***********************************************************/

        #endregion

        #region controller-methods

        private async Task RenewCaptchaAsync ()
        {
            
            // Blanking the key first makes CanExecute false for the whole time a new captcha
            // loads.
            captchaKey = string.Empty;
            if (CaptchaBitmap != null)
            {
                // The old bitmap is recycled on the UI thread. The property is cleared first, so
                // the view lets go of the old bitmap before it is recycled. The new bitmap is published
                // later through the property.
                Marshaller.MarshalTask
                (() =>
                {
                    Bitmap bitmap = CaptchaBitmap;
                    CaptchaBitmap = null;

                    bitmap.Recycle ();
                });
            }

            // When this returns null, the key stays blank and no new bitmap is set, so sign-in
            // stays disabled until another captcha loads.
            CaptchaResponse captcha = await State.AuthManager.GetCaptcha ().ConfigureAwait (false);

            //Codes below don't need to wait for MarshalTask execution.
            if (captcha != null)
            {
                //We don't want the image on an UI thread not because it would
                //throw an exception (like a UIImage would), but because it
                //would block the UI thread.
                byte[] base64Data = Convert.FromBase64String (captcha.Data);
                Bitmap bitmap = await BitmapFactory.DecodeByteArrayAsync (base64Data, 0, base64Data.Length);

                Marshaller.MarshalTask
                (() =>
                {
                    CaptchaBitmap = bitmap;
                });

                // The key is written only after the bitmap has been decoded and queued, so a key
                // never stands without an image being on its way.
                captchaKey = captcha.Key;
            }
        }
        #endregion
        #region private-command-classes

        /// <summary>
        /// Enabled only when username, password, captcha text and captcha key are all non-blank and
        /// the base command allows execution. The base presumably refuses while a previous run is
        /// still busy.
        /// </summary>
        private class SignInCommandDefinition : Command<LoginViewModel>
        {
            #region construction

            internal SignInCommandDefinition (LoginViewModel forViewModel) : base (forViewModel)
            {

            }

            #endregion
            #region duplex-layer

            private protected override void Dispose (bool disposing) => base.Dispose (disposing);

            #endregion
            #region modal

            protected override bool CanExecute ()
                => !string.IsNullOrWhiteSpace (viewModel.Username) &&
                   !string.IsNullOrWhiteSpace (viewModel.Password) &&
                   !string.IsNullOrWhiteSpace (viewModel.CaptchaText) &&
                   !string.IsNullOrWhiteSpace (viewModel.captchaKey) &&
                   base.CanExecute ();

            #endregion
            #region controller

            private async Task ExecuteAsync ()
            {
                // The captcha key and the text the user typed are sent together, so the typed text
                // is checked against the captcha that was shown.
                LoginAttemptResult result = await State.AuthManager.TryLoggingInWithCredentials 
                (
                    viewModel.Username, viewModel.Password,
                    false,
                    viewModel.captchaKey, viewModel.captchaText
                ).ConfigureAwait (false);

                if (result.IsSuccessful)
                {
                    Marshaller.MarshalTask
                    (() =>
                    {
                        // Raised on the UI thread so handlers can navigate or change views
                        // directly.
                        viewModel.LoginSuccessful?.Invoke ();
                    });
                }
                else
                {
                    Marshaller.MarshalTask
                    (() =>
                    {
                        viewModel.ErrorMessage = result.ErrorMessage;
                    });

                    // Each failed attempt replaces the captcha, and the busy state is released
                    // only after the new one has loaded.
                    await viewModel.RenewCaptchaAsync ().ConfigureAwait (false);
                }

                NotifyAsyncExecutionCompleted ();
            }

            protected override void Execute ()
            {
                // Clears any earlier error before a new attempt, on the calling thread, before the
                // busy state starts.
                viewModel.ErrorMessage = string.Empty;
                NotifyAsyncExecutionStarted (false);
                
                ExecuteAsync ().ConfigureAwait (false);
            }

            #endregion
        }

        #endregion
    }
}
