/*
 * Binds a SettingsSyncViewModel to the sync settings screen. The screen shows details of the
 * selected device (name, model, OS, last sync time, sync status and a match hint) and three
 * switches that choose what gets synced. The switches work both ways: tapping a row flips its
 * switch, the switch's CheckedChange writes the value into SyncSettings, and a settings change
 * raised by the view model sets the switch again. Replacing SyncSettings as a whole replays every
 * listened name. The unlink button asks for confirmation, then starts a logout and leaves the
 * screen.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Android.Content;
using Android.Media;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.Core.Content;
using AndroidX.Core.Graphics.Drawable;
using BooruNav.Helpers;
using BooruNav.ViewModels;
using Google.Android.Material.Button;
using Google.Android.Material.Dialog;
using Google.Android.Material.TextField;
using DalbeNia.Emvvm;
using DalbeNia.Emvvm.Binding;
using DalbeNia.Helpers;

namespace BooruNav.Droid.Binders
{
  class SyncSettingsViewModelBinder : SimpleViewModelBinder<SettingsSyncViewModel>
  {
    /// <summary>
    /// nameof keeps only the last identifier, so these are bare names such as "Name" or
    /// "SyncAppSettings", matched against whatever PropertyChanged reports. HasHint and MatchKind
    /// are not listed, so the hint is filled only when the view model raises those names.
    /// </summary>
    static private readonly string[] listeningDeviceRegistrationRequestProperties = {
      nameof(SettingsSyncViewModel.SelectedItem.Name),
      nameof(SettingsSyncDeviceViewModel.DeviceRegistrationRequest.Key),
      nameof(SettingsSyncViewModel.SelectedItem.ManufacturerAndModel),
      nameof(SettingsSyncViewModel.SelectedItem.OperatingSystemAndVersion),
      nameof(SettingsSyncViewModel.SelectedItem.LastTimeSync),
      nameof(SettingsSyncViewModel.SelectedItem.HasSyncStatus),
      nameof(SettingsSyncViewModel.SelectedItem.SyncStatus),
      nameof(SettingsSyncViewModel.SyncSettings.SyncDeviceSettings),
      nameof(SettingsSyncViewModel.SyncSettings.SyncAppSettings),
      nameof(SettingsSyncViewModel.SyncSettings.SyncFavoritePosts),
    };

    #region Views

    private IMenuItem actionSave;

    internal TextView tvSelect;
    internal TextView tvName;
    internal TextView tvManufacturerAndModel;
    internal TextView tvOperatingSystemAndVersion;
    internal LinearLayout llHint;
    internal ImageView ivHint;
    internal TextView tvMatchKind;
    internal TextView tvHint;
    internal TextView tvLastTimeSync;
    internal TextView tvSyncStatus;
    internal Button btnUnlinkDevice;
    internal RelativeLayout rlSyncDeviceSettings;
    internal Switch swSyncDeviceSettings;
    internal RelativeLayout rlSyncAppSettings;
    internal Switch swSyncAppSettings;
    internal RelativeLayout rlSyncFavoritePosts;
    internal Switch swSyncFavoritePosts;

    #endregion

    #region Bound Properties

    /// <summary>
    /// Only stores the item; this binder uses it again only to dispose it in DoUnbind.
    /// </summary>
    public IMenuItem ActionSave
    {
      set
      {
        actionSave = value;
      }
      get { return actionSave; }
    }

    #endregion

    #region Individual Property Setters

    private void OverrideTheme()
    {
      // Themes the hint and status containers and all three switches.
      ThemeHelper.ApplyThemeTo(
        activity,
        new int[] { Resource.Id.rlSyncSettings_Hint, Resource.Id.rlSyncSettings_Status },
        switches: new Switch[] { swSyncAppSettings, swSyncDeviceSettings, swSyncFavoritePosts });
    }

    #endregion

    #region Binding

    private protected override void DoBind()
    {
      // Every lookup must finish before the replay below, because the cases write into these
      // views.
      btnUnlinkDevice = activity.FindViewById<Button>(Resource.Id.btnUnlinkDevice);
      ivHint = activity.FindViewById<ImageView>(Resource.Id.ivSyncSettings_Hint);
      llHint = activity.FindViewById<LinearLayout>(Resource.Id.llSyncSettings_Hint);
      rlSyncAppSettings = activity.FindViewById<RelativeLayout>(Resource.Id.rlSyncAppSettings);
      rlSyncDeviceSettings = activity.FindViewById<RelativeLayout>(Resource.Id.rlSyncDeviceSettings);
      rlSyncFavoritePosts = activity.FindViewById<RelativeLayout>(Resource.Id.rlSyncFavoritePosts);
      swSyncAppSettings = activity.FindViewById<Switch>(Resource.Id.swSyncAppSettings);
      swSyncDeviceSettings = activity.FindViewById<Switch>(Resource.Id.swSyncDeviceSettings);
      swSyncFavoritePosts = activity.FindViewById<Switch>(Resource.Id.swSyncFavoritePosts);
      tvHint = activity.FindViewById<TextView>(Resource.Id.tvSyncSettings_Hint);
      tvLastTimeSync = activity.FindViewById<TextView>(Resource.Id.tvSyncSettings_LastTimeSync);
      tvManufacturerAndModel = activity.FindViewById<TextView>(Resource.Id.tvSyncSettings_ManufacturerAndModel);
      tvMatchKind = activity.FindViewById<TextView>(Resource.Id.tvSyncSettings_MatchKind);
      tvName = activity.FindViewById<TextView>(Resource.Id.tvSyncSettings_Name);
      tvOperatingSystemAndVersion = activity.FindViewById<TextView>(Resource.Id.tvSyncSettings_OperatingSystemAndVersion);
      tvSelect = activity.FindViewById<TextView>(Resource.Id.tvSyncSettings_Select);
      tvSyncStatus = activity.FindViewById<TextView>(Resource.Id.tvSyncSettings_SyncStatus);

      viewModel.PropertyChanged += ViewModel_PropertyChanged;

      // Replays each listed name with the view model as sender, so the views start from the
      // current state. The switches are set here before their CheckedChange handlers exist, so
      // this replay does not write back into SyncSettings.
      foreach (string s in listeningDeviceRegistrationRequestProperties)
        ViewModel_PropertyChanged(viewModel, new PropertyChangedEventArgs(s));

      // Set default
      tvSelect.Visibility = ViewStates.Gone;
      // Runs after the replay, so the hint row and the select label always start hidden; the hint
      // appears only when a later HasHint change arrives.
      llHint.Visibility = ViewStates.Gone;

      btnUnlinkDevice.Click += BtnUnlinkDevice_Click;

      // Tapping anywhere on a row flips its switch, and the switch handler then stores the new
      // value.
      rlSyncDeviceSettings.Click += RlSyncDeviceSettings_Click;
      rlSyncAppSettings.Click += RlSyncAppSettings_Click;
      rlSyncFavoritePosts.Click += RlSyncFavoritePosts_Click;
      swSyncDeviceSettings.CheckedChange += SwSyncDeviceSettings_CheckedChange;
      swSyncAppSettings.CheckedChange += SwSyncAppSettings_CheckedChange;
      swSyncFavoritePosts.CheckedChange += SwSyncFavoritePosts_CheckedChange;

      OverrideTheme();
    }

    private protected override void DoUnbind()
    {
      base.DoUnbind();

      // Handlers come off before the views are disposed below.
      btnUnlinkDevice.Click -= BtnUnlinkDevice_Click;

      rlSyncDeviceSettings.Click -= RlSyncDeviceSettings_Click;
      rlSyncAppSettings.Click -= RlSyncAppSettings_Click;
      rlSyncFavoritePosts.Click -= RlSyncFavoritePosts_Click;
      swSyncDeviceSettings.CheckedChange -= SwSyncDeviceSettings_CheckedChange;
      swSyncAppSettings.CheckedChange -= SwSyncAppSettings_CheckedChange;
      swSyncFavoritePosts.CheckedChange -= SwSyncFavoritePosts_CheckedChange;

      // Detached before disposing, so a late change cannot reach views that have been released.
      viewModel.PropertyChanged -= ViewModel_PropertyChanged;

      GCHelper.DisposeAndSetNull(ref btnUnlinkDevice);
      GCHelper.DisposeAndSetNull(ref ivHint);
      GCHelper.DisposeAndSetNull(ref llHint);
      GCHelper.DisposeAndSetNull(ref rlSyncAppSettings);
      GCHelper.DisposeAndSetNull(ref rlSyncDeviceSettings);
      GCHelper.DisposeAndSetNull(ref rlSyncFavoritePosts);
      GCHelper.DisposeAndSetNull(ref swSyncAppSettings);
      GCHelper.DisposeAndSetNull(ref swSyncDeviceSettings);
      GCHelper.DisposeAndSetNull(ref swSyncFavoritePosts);
      GCHelper.DisposeAndSetNull(ref tvHint);
      GCHelper.DisposeAndSetNull(ref tvLastTimeSync);
      GCHelper.DisposeAndSetNull(ref tvManufacturerAndModel);
      GCHelper.DisposeAndSetNull(ref tvMatchKind);
      GCHelper.DisposeAndSetNull(ref tvName);
      GCHelper.DisposeAndSetNull(ref tvOperatingSystemAndVersion);
      GCHelper.DisposeAndSetNull(ref tvSelect);
      GCHelper.DisposeAndSetNull(ref tvSyncStatus);

      GCHelper.DisposeAndSetNull(ref actionSave);
    }

    private protected override void DoEnforceUpdate()
    {
      base.DoEnforceUpdate();
      InvokeUpdate(DoViewModel_PropertyChanged, listeningDeviceRegistrationRequestProperties);
    }
    #endregion

    #region Event Listeners

    private void BtnUnlinkDevice_Click(object sender, EventArgs e)
    {
      // Builds a confirmation dialog; only OK carries on to unlinking, and Cancel closes it with
      // no action.
      new AlertDialog.Builder(activity)
        .SetIcon(Android.Resource.Drawable.IcDialogAlert)
        .SetTitle("Do you want to unlink the device?")
        .SetMessage("If you unlink the device, you'll need to set up Sync again to use it's features.\n" +
                    "Additionally, for security reasons, this will log out your device from your account.\n" +
                    "\n" +
                    "NOTE: This won't delete the device information nor any settings from your account.")
        .SetPositiveButton("OK", OnConfirmedUnlinkDevice)
        .SetNegativeButton("Cancel", OnCanceledUnlinkDevice)
        .Create()
        .Show();
    }

    private void OnConfirmedUnlinkDevice(object sender, DialogClickEventArgs e)
    {
      // The logout task is started but not awaited, so the back navigation runs at once and the
      // screen can close while logging out is still in progress.
      State.AuthManager.TryLoggingOut().ConfigureAwait(false);
      activity.OnBackPressed();
    }

    private void OnCanceledUnlinkDevice(object sender, DialogClickEventArgs e)
    {
    }

    private void RlSyncDeviceSettings_Click(object sender, EventArgs e)
    {
      // Flipping Checked raises CheckedChange, which copies the new state into SyncSettings.
      swSyncDeviceSettings.Checked = !swSyncDeviceSettings.Checked;
    }

    private void RlSyncAppSettings_Click(object sender, EventArgs e)
    {
      swSyncAppSettings.Checked = !swSyncAppSettings.Checked;
    }

    private void RlSyncFavoritePosts_Click(object sender, EventArgs e)
    {
      swSyncFavoritePosts.Checked = !swSyncFavoritePosts.Checked;
    }

    private void SwSyncDeviceSettings_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
    {
      // Reads the switch itself, which already holds the new state while CheckedChange runs.
      viewModel.SyncSettings.SyncDeviceSettings = swSyncDeviceSettings.Checked;
    }

    private void SwSyncAppSettings_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
    {
      viewModel.SyncSettings.SyncAppSettings = swSyncAppSettings.Checked;
    }

    private void SwSyncFavoritePosts_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
    {
      viewModel.SyncSettings.SyncFavoritePosts = swSyncFavoritePosts.Checked;
    }

    #endregion

    #region View Model Property Changed Listeners

    private protected override void DoViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      switch (e.PropertyName)
      {
        // A new SyncSettings object runs DoEnforceUpdate, which replays every listed name and so
        // resyncs the switches. "SyncSettings" itself is not in that list, so this does not
        // recurse.
        case nameof(SettingsSyncViewModel.SyncSettings): DoEnforceUpdate(); break;

        // Every case below reads through SelectedItem, so SelectedItem must be set whenever these
        // names are raised.
        case nameof(SettingsSyncViewModel.SelectedItem.Name): tvName.Text = viewModel.SelectedItem.Name; break;
        case nameof(SettingsSyncViewModel.SelectedItem.ManufacturerAndModel): tvManufacturerAndModel.Text = viewModel.SelectedItem.ManufacturerAndModel; break;
        case nameof(SettingsSyncViewModel.SelectedItem.OperatingSystemAndVersion):
          tvOperatingSystemAndVersion.SetTextColor(viewModel.SelectedItem.OperatingSystemKindColor);
          tvOperatingSystemAndVersion.Text = viewModel.SelectedItem.OperatingSystemAndVersion;
          break;
        case nameof(SettingsSyncViewModel.SelectedItem.HasHint):
          // Uses Gone rather than Invisible, so the hidden row takes no space in the layout.
          llHint.Visibility = viewModel.SelectedItem.HasHint ? ViewStates.Visible : ViewStates.Gone;
          break;
        case nameof(SettingsSyncViewModel.SelectedItem.MatchKind):
          // Mutate gives the hint icon its own drawable state, so tinting it does not recolor
          // other places that share the same drawable. ToArgb turns HintColor into the int that
          // DrawableCompat expects, and the same color is then used for both texts.
          var icon = ivHint.Drawable.Mutate();
          DrawableCompat.SetTint(icon, viewModel.SelectedItem.HintColor.ToArgb());
          ivHint.SetImageDrawable(icon);
          tvMatchKind.SetTextColor(viewModel.SelectedItem.HintColor);
          tvMatchKind.Text = viewModel.SelectedItem.MatchString;
          tvHint.SetTextColor(viewModel.SelectedItem.HintColor);
          tvHint.Text = viewModel.SelectedItem.HintString;
          break;
        // Shows the formatted LastTimeSyncString, not the raw value.
        case nameof(SettingsSyncViewModel.SelectedItem.LastTimeSync): tvLastTimeSync.Text = viewModel.SelectedItem.LastTimeSyncString; break;
        case nameof(SettingsSyncViewModel.SelectedItem.HasSyncStatus):
          // Only visibility comes from HasSyncStatus; the text is set by the SyncStatus case.
          tvSyncStatus.Visibility = viewModel.SelectedItem.HasSyncStatus ? ViewStates.Visible : ViewStates.Gone;
          break;
        case nameof(SettingsSyncViewModel.SelectedItem.SyncStatus): tvSyncStatus.Text = viewModel.SelectedItem.SyncStatusString; break;
        // These cases are matched by the bare property name, so a property of the same name on
        // DeviceInformation would update the switches too.
        case nameof(SettingsSyncViewModel.SyncSettings.SyncDeviceSettings): swSyncDeviceSettings.Checked = viewModel.SyncSettings.SyncDeviceSettings; break;
        case nameof(SettingsSyncViewModel.SyncSettings.SyncAppSettings): swSyncAppSettings.Checked = viewModel.SyncSettings.SyncAppSettings; break;
        case nameof(SettingsSyncViewModel.SyncSettings.SyncFavoritePosts): swSyncFavoritePosts.Checked = viewModel.SyncSettings.SyncFavoritePosts; break;
      }
    }
    #endregion
  }
}
