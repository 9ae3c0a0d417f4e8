/*
 * Connects the Android sign-in screen to a LoginViewModel. DoBind looks up the username, password
 * and captcha fields, the captcha image, the error text, the sign-in button and the sign-up link,
 * then wires them both ways. Each keystroke is copied into the matching view-model property. The
 * keyboard's Next action moves focus from username to password to captcha, and the captcha field's
 * action submits by clicking the sign-in button, which runs SignInCommand when it can execute.
 * View-model changes come back through DoViewModel_PropertyChanged to the error label, captcha
 * image and activity title, and DoUnbind detaches the same handlers and disposes the views DoBind
 * found.
 */
using Android.Content;
using Android.Text;
using Android.Views.InputMethods;
using Android.Widget;
using BooruNav.Droid.PlatformUtils;
using BooruNav.Droid.Views;
using BooruNav.ViewModels;
using DalbeNia.Emvvm;
using DalbeNia.Emvvm.Binding;
using DalbeNia.Helpers;
using System;
using System.ComponentModel;

namespace BooruNav.Droid.Binders
{
    /// <summary>
    /// Uses the base-class members activity, context, viewModel and State; the view fields below
    /// are filled only by DoBind and disposed and nulled by DoUnbind.
    /// </summary>
    class LoginViewModelBinder : SimpleViewModelBinder<LoginViewModel>
    {
        #region Private Fields

        /// <summary>
        /// Time of the last accepted captcha submit. It starts at construction time, so captcha
        /// editor actions are ignored for the first 2 seconds after the binder is created.
        /// </summary>
        private DateTime LastImeTrigger = DateTime.Now;

        #endregion Private Fields

        #region Private Properties

        private EditText etUsername;
        private EditText etPassword;
        private EditText etCaptcha;
        private ThreadSafeImageView tsivCaptchaBitmap;
        private TextView tvErrorMessage;
        private Button btnSignIn;
        private TextView tvSignUp;

        #endregion Private Properties

        /// <summary>
        /// Applies the app theme to the three named panels, the three text fields and the sign-in
        /// button; it reads the view fields, so it must run after DoBind has looked them up.
        /// </summary>
        private void OverrideTheme()
        {
            Helpers.ThemeHelper.ApplyThemeTo(activity, new int[] { Resource.Id.top_panel, Resource.Id.reset_options_panel, Resource.Id.bottom_panel }, null, null, null, null, null, new EditText[] { etUsername, etPassword, etCaptcha }, null, new Button[] { btnSignIn }, false);
        }

        #region Protected Methods

        private protected override void DoBind()
        {
            btnSignIn = activity.FindViewById<Button>(Resource.Id.btn_sign_in);
            etCaptcha = activity.FindViewById<EditText>(Resource.Id.et_captcha_text);
            etPassword = activity.FindViewById<EditText>(Resource.Id.et_password);
            etUsername = activity.FindViewById<EditText>(Resource.Id.et_username);
            tsivCaptchaBitmap = activity.FindViewById<ThreadSafeImageView>(Resource.Id.tsiv_captcha_bitmap);
            tvErrorMessage = activity.FindViewById<TextView>(Resource.Id.tv_error_message);
            tvSignUp = activity.FindViewById<TextView>(Resource.Id.tv_sign_up);

            viewModel.PropertyChanged += ViewModel_PropertyChanged;

            // All three fields request Next and ask the keyboard not to go fullscreen; the captcha
            // field's EditorAction treats Next as a submit, so the chain ends at sign-in.
            etUsername.ImeOptions = ImeAction.Next | ImeAction.NoFullscreen;
            etPassword.ImeOptions = ImeAction.Next | ImeAction.NoFullscreen;
            etCaptcha.ImeOptions = ImeAction.Next | ImeAction.NoFullscreen;

            etUsername.TextChanged += EtUsername_TextChanged;
            etUsername.EditorAction += EtUsername_EditorAction;

            etPassword.TextChanged += EtPassword_TextChanged;
            etPassword.EditorAction += EtPassword_EditorAction;

            etCaptcha.TextChanged += EtCaptcha_TextChanged;
            etCaptcha.EditorAction += EtCaptcha_EditorAction;

            btnSignIn.Click += BtnSignIn_Click;

            tvSignUp.Click += TvSignUp_Click;

            OverrideTheme();
        }

        private protected override void DoUnbind()
        {
            base.DoUnbind();

            etUsername.TextChanged -= EtUsername_TextChanged;
            etUsername.EditorAction -= EtUsername_EditorAction;

            etPassword.TextChanged -= EtPassword_TextChanged;
            etPassword.EditorAction -= EtPassword_EditorAction;

            etCaptcha.TextChanged -= EtCaptcha_TextChanged;
            etCaptcha.EditorAction -= EtCaptcha_EditorAction;

            btnSignIn.Click -= BtnSignIn_Click;

            tvSignUp.Click -= TvSignUp_Click;

            viewModel.PropertyChanged -= ViewModel_PropertyChanged;

            // The views are disposed and nulled only after every handler is detached, since the
            // unsubscribe lines above dereference these same fields.
            GCHelper.DisposeAndSetNull(ref btnSignIn);
            GCHelper.DisposeAndSetNull(ref etCaptcha);
            GCHelper.DisposeAndSetNull(ref etPassword);
            GCHelper.DisposeAndSetNull(ref etUsername);
            GCHelper.DisposeAndSetNull(ref tsivCaptchaBitmap);
            GCHelper.DisposeAndSetNull(ref tvErrorMessage);
            GCHelper.DisposeAndSetNull(ref tvSignUp);
        }

        #endregion Protected Methods

        #region Private Methods

        private void EtUsername_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Runs on every keystroke, so the view model holds the field's current text, including
            // the empty string after the field is cleared.
            viewModel.Username = etUsername.Text;
        }

        private void EtUsername_EditorAction(object sender, TextView.EditorActionEventArgs e)
        {
            #pragma warning disable CA1416 // OSVersion = 24+
            // Only Next moves focus on to the password field; other actions are ignored here.
            if (e.ActionId == ImeAction.Next)
            {
                etPassword.RequestFocus();
            }
            #pragma warning restore CA1416
        }

        private void EtPassword_TextChanged(object sender, TextChangedEventArgs e)
        {
            viewModel.Password = etPassword.Text;
        }

        private void EtPassword_EditorAction(object sender, TextView.EditorActionEventArgs e)
        {
            #pragma warning disable CA1416 // OSVersion = 24+
            if (e.ActionId == ImeAction.Next)
            {
                etCaptcha.RequestFocus();
            }
            #pragma warning restore CA1416
        }

        private void EtCaptcha_TextChanged(object sender, TextChangedEventArgs e)
        {
            viewModel.CaptchaText = etCaptcha.Text;
        }

        private void EtCaptcha_EditorAction(object sender, TextView.EditorActionEventArgs e)
        {
            // CompleteHack - Sometimes the event gets fired double-time.
            // - Disable the except c behavior for 2 seconds after it's fired.
            if (LastImeTrigger.AddSeconds(2) > DateTime.Now)
            {
                return;
            }

            #pragma warning disable CA1416 // OSVersion = 24+
            // Done, Next and Unspecified all count as a submit from the captcha field.
            if (e.ActionId == ImeAction.Done || e.ActionId == ImeAction.Next || e.ActionId == ImeAction.Unspecified)
            {
                // The timestamp changes only when a submit is accepted, so ignored duplicates
                // don't extend the 2-second window.
                LastImeTrigger = DateTime.Now;
                e.Handled = true;

                var inputMan = (InputMethodManager)context.GetSystemService(Context.InputMethodService);
                // Toggles the soft keyboard's visibility before the sign-in is triggered.
                inputMan.ToggleSoftInput(0, 0);

                // CallOnClick routes through BtnSignIn_Click, so the CanExecute check applies to
                // keyboard submits as well as to taps.
                btnSignIn.CallOnClick();
                btnSignIn.RequestFocus();
            }
            #pragma warning restore CA1416
        }

        private void BtnSignIn_Click(object sender, EventArgs e)
        {
            // The command runs only when CanExecute(null) allows it; otherwise the click does
            // nothing.
            if (viewModel.SignInCommand.CanExecute(null))
            {
                viewModel.SignInCommand.Execute(null);
            }
        }

        private void RemoveLoginFromStack()
        {
            State.RemoveFromStack(viewModel);
        }

        private void TvSignUp_Click(object sender, EventArgs e)
        {
            var uri = Android.Net.Uri.Parse("https://accounts.example/user/sign-up");
            // Opens the sign-up page with an ACTION_VIEW intent, so whichever app handles the link
            // shows it.
            Intent intent = new Intent(Intent.ActionView, uri);
            activity.StartActivity(intent);
        }

        #endregion Private Methods

        #region View Model Event callbacks

        private protected override void DoViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(LoginViewModel.HasErrorMessage):
                    // Visibility follows HasErrorMessage alone; the text is set separately when
                    // ErrorMessage changes, so a visible, current message needs both
                    // notifications.
                    tvErrorMessage.Visibility = viewModel.HasErrorMessage ? Android.Views.ViewStates.Visible : Android.Views.ViewStates.Gone;
                    break;
                case nameof(LoginViewModel.ErrorMessage):
                    tvErrorMessage.Text = viewModel.ErrorMessage;
                    break;
                case nameof(LoginViewModel.CaptchaBitmap):
                    // The captcha image is replaced each time the view model raises a change for
                    // CaptchaBitmap.
                    tsivCaptchaBitmap.SetImageBitmap(viewModel.CaptchaBitmap);
                    break;
                case nameof(LoginViewModel.RequireLogin):
                    // Every RequireLogin notification sets the title, whatever the property's new
                    // value.
                    activity.Title = "Please sign in";
                    break;
                // Other properties, including Username, Password and CaptchaText, are ignored, so
                // the fields are never overwritten from the view model.
                default:
                    break;
            }
        }

        #endregion View Model Event callbacks
    }
}
