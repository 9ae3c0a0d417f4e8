/*
 * Keeps a BooruProfileViewModel and an activity's profile views in sync in both directions. Edits
 * in the text fields are written into view model properties, and PropertyChanged notifications for
 * the names in listeningBooruProfileViewModelProperties update the views. DoBind looks up the
 * views, subscribes to PropertyChanged, replays every listened name once so the views start from
 * the view model's values, then attaches the widget listeners and applies the theme. DoUnbind
 * detaches the same listeners and disposes every view field and the save menu item. The save item
 * comes separately through ActionSave; until it is set, save-state updates are skipped.
 */
using System;
using System.Linq;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using BooruNav.Helpers;
using BooruNav.ViewModels;
using Bumptech.Glide;
using DalbeNia.Emvvm.Binding;
using DalbeNia.Helpers;
using System.ComponentModel;
using Xamarin.Essentials;

namespace BooruNav.Droid.Binders
{
    /// <summary>
    /// Contains logic for binding a <see cref="BooruProfileViewModel"/> to a screen.
    /// </summary>
    internal class BooruProfileViewModelBinder : SimpleViewModelBinder<BooruProfileViewModel>
    {
        /// <summary>
        /// Null until ActionSave is assigned; the SaveButtonIsEnabled case checks for null and does
        /// nothing while it is unset.
        /// </summary>
        private IMenuItem actionSave;

        private ImageView ivSiteFavico;
        private EditText etSiteName;
        private TextView tvProtocol;
        private EditText etUseURL;
        private Button btnCompatibilityCheck;
        private TextView tvStatus;

        private LinearLayout llError;
        private TextView tvErrorLabel;
        private TextView tvErrorMessage;

        private LinearLayout llAuthentication;
        private EditText etUsername;
        private EditText etPassword;

        /// <summary>
        /// Sets the current action menu save item and updates its icon.
        /// </summary>
        public IMenuItem ActionSave
        {
            get => actionSave;
            set
            {
                actionSave = value;
                // Mutate gives this icon its own drawable state, so the alpha changes made later
                // do not spread to other drawables loaded from the same resource.
                actionSave.Icon.Mutate();
                // Replays SaveButtonIsEnabled so a newly assigned item at once gets the current
                // enabled state and alpha; value must not be null because its Icon is read above.
                ViewModel_PropertyChanged(this, new PropertyChangedEventArgs(nameof(viewModel.SaveButtonIsEnabled)));
            }
        }

        private void OverrideTheme()
        {
            // Called last in DoBind, after all view fields have been looked up, because it reads
            // them.
            ThemeHelper.ApplyThemeTo(
                   activity: activity,
                   editTexts: new EditText[]
                   {
                        etPassword, etSiteName, etUsername, etUseURL
                   },
                   buttons: new Button[] { btnCompatibilityCheck }
               );
        }

        private protected override void DoBind()
        {
            #region "Acquire Android resources"
            // The views must be found before the forced update below, since every case of the
            // property handler dereferences these fields.
            ivSiteFavico = activity.FindViewById<ImageView>(Resource.Id.booruprofile_ivsitefavico);
            etSiteName = activity.FindViewById<EditText>(Resource.Id.booruprofile_etsitename);
            tvProtocol = activity.FindViewById<TextView>(Resource.Id.booruprofile_protocol);
            etUseURL = activity.FindViewById<EditText>(Resource.Id.booruprofile_etURL);
            btnCompatibilityCheck = activity.FindViewById<Button>(Resource.Id.booruprofile_btn_compatibility_check);
            tvStatus = activity.FindViewById<TextView>(Resource.Id.booruprofile_tvstatus);

            llError = activity.FindViewById<LinearLayout>(Resource.Id.llError);
            tvErrorLabel = activity.FindViewById<TextView>(Resource.Id.tvErrorLabel);
            tvErrorMessage = activity.FindViewById<TextView>(Resource.Id.tvErrorMessage);

            llAuthentication = activity.FindViewById<LinearLayout>(Resource.Id.llAuthentication);
            etUsername = activity.FindViewById<EditText>(Resource.Id.etUsername);
            etPassword = activity.FindViewById<EditText>(Resource.Id.etPassword);
            #endregion

            #region "Bind Events"
            viewModel.PropertyChanged += ViewModel_PropertyChanged;
            #endregion

            #region "Force Updates"
            // Pushes each listened name through the handler, so the views start from the view
            // model. For example, Name copies the profile name into etSiteName. The text listeners
            // are attached only later, so these writes do not echo back into the view model.
            foreach (string item in listeningBooruProfileViewModelProperties)
            {
                ViewModel_PropertyChanged(viewModel, new PropertyChangedEventArgs(item));
            }
            #endregion

            #region "Inits"
            // ImeFlags is cast to ImeAction so the no-extract flag can be combined into
            // ImeOptions: Next on the site name moves focus to the URL, and Done on the URL runs
            // the check.
            etSiteName.ImeOptions = ImeAction.Next | (ImeAction)ImeFlags.NoExtractUi;
            etUseURL.ImeOptions = ImeAction.Done | (ImeAction)ImeFlags.NoExtractUi;
            // In edit mode the URL cannot be changed and is dimmed to half opacity. This is
            // decided once at bind time and is not refreshed if IsEditMode changes later.
            if (viewModel.IsEditMode)
            {
                etUseURL.Enabled = false;
                etUseURL.Alpha = 0.5f;
            }
            else
            {
                etUseURL.Enabled = true;
                etUseURL.Alpha = 1.0f;
            }
            #endregion

            #region "Setup static listener"
            etSiteName.EditorAction += EtSiteName_EditorAction;
            etSiteName.TextChanged += EtSiteName_TextChanged;
            etUseURL.EditorAction += EtUseURL_EditorAction;
            etUseURL.TextChanged += EtUseURL_TextChanged;
            btnCompatibilityCheck.Click += BtnCompatibilityCheck_Click;
            etUsername.TextChanged += EtUsername_TextChanged;
            etPassword.TextChanged += EtPassword_TextChanged;
            #endregion

            OverrideTheme();
        }


        private protected override void DoUnbind()
        {
            base.DoUnbind();
            #region "Unbind from static events"
            // Mirrors the subscriptions in DoBind one for one, so any listener added there must
            // also be removed here.
            etSiteName.EditorAction -= EtSiteName_EditorAction;
            etSiteName.TextChanged -= EtSiteName_TextChanged;
            etUseURL.EditorAction -= EtUseURL_EditorAction;
            etUseURL.TextChanged -= EtUseURL_TextChanged;
            btnCompatibilityCheck.Click -= BtnCompatibilityCheck_Click;
            etUsername.TextChanged -= EtUsername_TextChanged;
            etPassword.TextChanged -= EtPassword_TextChanged;
            #endregion

            #region "Unbind events"
            viewModel.PropertyChanged -= ViewModel_PropertyChanged;
            #endregion

            #region "Deallocate Android resources"
            // Each field is disposed and set to null, so after unbinding nothing may touch these
            // views until DoBind looks them up again.
            GCHelper.DisposeAndSetNull(ref ivSiteFavico);
            GCHelper.DisposeAndSetNull(ref etSiteName);
            GCHelper.DisposeAndSetNull(ref tvProtocol);
            GCHelper.DisposeAndSetNull(ref etUseURL);
            GCHelper.DisposeAndSetNull(ref btnCompatibilityCheck);
            GCHelper.DisposeAndSetNull(ref tvStatus);

            GCHelper.DisposeAndSetNull(ref llError);
            GCHelper.DisposeAndSetNull(ref tvErrorLabel);
            GCHelper.DisposeAndSetNull(ref tvErrorMessage);

            GCHelper.DisposeAndSetNull(ref llAuthentication);
            GCHelper.DisposeAndSetNull(ref etUsername);
            GCHelper.DisposeAndSetNull(ref etPassword);

            // The menu item is released as well, so ActionSave has to be assigned again after a
            // new bind.
            GCHelper.DisposeAndSetNull(ref actionSave);
            #endregion
        }

        private void EtSiteName_EditorAction(object sender, TextView.EditorActionEventArgs e)
        {
            if (e.ActionId == ImeAction.Next)
            {
                etUseURL.RequestFocus();
            }
        }

        private void EtSiteName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Runs on every keystroke. When the view model raises Name back, the equality check in
            // the handler stops the text from being rewritten.
            viewModel.Name = etSiteName.Text;
        }

        private void EtUseURL_EditorAction(object sender, TextView.EditorActionEventArgs e)
        {
            if (e.ActionId == ImeAction.Done)
            {
                // Marks the action as consumed, toggles the soft keyboard (hiding it while it is
                // shown), then runs the check through the same click path so CanExecute still
                // applies.
                e.Handled = true;
                InputMethodManager inputMethodManager = (InputMethodManager)context.GetSystemService(Android.Content.Context.InputMethodService);
                inputMethodManager.ToggleSoftInput(0, 0);

                btnCompatibilityCheck.CallOnClick();
                btnCompatibilityCheck.RequestFocus();
            }
        }

        private void EtUseURL_TextChanged(object sender, TextChangedEventArgs e)
        {
            viewModel.FQDN = etUseURL.Text;
        }

        private void BtnCompatibilityCheck_Click(object sender, EventArgs e)
        {
            // The command is run only when CanExecute allows it; otherwise the click does nothing.
            if (viewModel.CheckCompatibilityCommand.CanExecute(null))
            {
                viewModel.CheckCompatibilityCommand.Execute(null);
            }
        }

        private void EtUsername_TextChanged(object sender, TextChangedEventArgs e)
        {
            viewModel.Username = etUsername.Text;
        }

        private void EtPassword_TextChanged(object sender, TextChangedEventArgs e)
        {
            viewModel.Password = etPassword.Text;
        }

        private protected override void DoEnforceUpdate()
        {
            base.DoEnforceUpdate();
            // Passes the handler together with the same name list used by the forced update in
            // DoBind.
            InvokeUpdate(DoViewModel_PropertyChanged, listeningBooruProfileViewModelProperties);
        }

        /// <summary>
        /// nameof keeps only the last identifier, so the first entry is just "FavIcoUri", which
        /// matches the first case of the switch below.
        /// </summary>
        private readonly static string[] listeningBooruProfileViewModelProperties = new string[]
        {
            nameof(viewModel.BooruProfile.FavIcoUri), nameof(viewModel.Name), nameof(viewModel.Protocol), nameof(viewModel.FQDN), nameof(viewModel.StatusText),
            nameof(viewModel.StatusBrush), nameof(viewModel.SaveButtonIsEnabled), nameof(viewModel.HasErrorMessage), nameof(viewModel.ErrorMessage),
            nameof(viewModel.AllowsAuthentication), nameof(viewModel.Username), nameof(viewModel.Password),
        };

        private protected override void DoViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Names not matched by any case go to default and are ignored.
            switch (e.PropertyName)
            {
                case nameof(viewModel.BooruProfile.FavIcoUri):
                    ImageView sitefavico = ivSiteFavico;
                    // With an icon, any tint is cleared and the profile's background colour is
                    // applied. The file is loaded only if it exists, so a missing file leaves the
                    // previous image in place. Without an icon, Glide clears the view.
                    if (viewModel.HasFavIco)
                    {
                        sitefavico.ClearColorFilter();
                        sitefavico.SetBackgroundColor(viewModel.BooruProfile.FavIcoBackgroundColor);

                        Java.IO.File file = new Java.IO.File(viewModel.BooruProfile.FavIcoUri.AbsolutePath);
                        if (file.Exists())
                            Glide.With(sitefavico)
                                .Load(file)
                                .Into(sitefavico);
                    }
                    else
                    {
                        Glide.With(sitefavico).Clear(sitefavico);
                    }
                    break;
                case nameof(viewModel.Name):
                    // Comparing first avoids writing identical text back into the field, which
                    // would fire TextChanged again and could move the cursor while the user types.
                    if (etSiteName.Text != viewModel.Name)
                        etSiteName.Text = viewModel.Name;
                    break;
                case nameof(viewModel.Protocol):
                    // The protocol is shown as a read-only label, so it is not compared before
                    // being set.
                    tvProtocol.Text = viewModel.Protocol;
                    break;
                case nameof(viewModel.FQDN):
                    if (etUseURL.Text != viewModel.FQDN)
                        etUseURL.Text = viewModel.FQDN;
                    break;
                case nameof(viewModel.StatusBrush):
                    tvStatus.SetTextColor(viewModel.StatusBrush);
                    break;
                case nameof(viewModel.StatusText):
                    tvStatus.Text = viewModel.StatusText;
                    break;
                case nameof(viewModel.SaveButtonIsEnabled):
                    if (ActionSave != null)
                    {
                        ActionSave.SetEnabled(viewModel.SaveButtonIsEnabled);
                        // Full opacity when enabled, and 127 (about half) when disabled, so the
                        // disabled state is visible.
                        ActionSave.Icon.Alpha = viewModel.SaveButtonIsEnabled ? 255 : 127;

                    }
                    break;
                case nameof(viewModel.AllowsAuthentication):
                    // Gone also removes the credential fields from the layout, not only from view.
                    llAuthentication.Visibility = viewModel.AllowsAuthentication ? ViewStates.Visible : ViewStates.Gone;
                    break;
                case nameof(viewModel.Username):
                    // The field is updated only when authentication is allowed. If Username is
                    // null, Equals(null) returns false and the field is set to empty text; the
                    // matching TextChanged then stores an empty string back into Username.
                    if (viewModel.AllowsAuthentication && !(etUsername.Text ?? string.Empty).Equals(viewModel.Username))
                    {
                        etUsername.Text = viewModel.Username ?? string.Empty;
                    }
                    break;
                case nameof(viewModel.Password):
                    // The same rule as Username applies to the password field, including the case
                    // where the value is null.
                    if (viewModel.AllowsAuthentication && !(etPassword.Text ?? string.Empty).Equals(viewModel.Password))
                    {
                        etPassword.Text = viewModel.Password ?? string.Empty;
                    }
                    break;
                case nameof(viewModel.HasErrorMessage):
                    // Only the error container is toggled here; the message text is set separately
                    // under ErrorMessage.
                    llError.Visibility = viewModel.HasErrorMessage ? ViewStates.Visible : ViewStates.Gone;
                    break;
                case nameof(viewModel.ErrorMessage):
                    tvErrorMessage.Text = viewModel.ErrorMessage;
                    break;
                default:
                    break;
            }
        }
    }
}
