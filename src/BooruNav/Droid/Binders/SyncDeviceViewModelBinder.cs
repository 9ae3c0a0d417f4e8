/*
 * Binds the DeviceRegistrationRequest of a SettingsSyncDeviceViewModel to a registration form: an
 * editable name field and read-only labels for the key, the manufacturer and model, and the OS and
 * version. DoViewModel_PropertyChanged pushes view model changes into the views. Typing in the
 * name field writes straight back to the request's Name, and pressing Done, Next or Enter runs
 * RegisterDeviceCommand when it can execute. The ActionSave property takes the Save menu item from
 * outside. DoUnbind detaches every handler before it disposes the views and that item.
 */
using System.ComponentModel;
using Android.Content;
using Android.Media;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using AndroidX.Core.Content;
using BooruNav.Helpers;
using BooruNav.ViewModels;
using Google.Android.Material.Button;
using Google.Android.Material.TextField;
using DalbeNia.Emvvm;
using DalbeNia.Emvvm.Binding;
using DalbeNia.Helpers;

namespace BooruNav.Droid.Binders
{
  class SyncDeviceViewModelBinder : SimpleViewModelBinder<SettingsSyncDeviceViewModel>
  {
    /// <summary>
    /// The cases are named after DeviceRegistrationRequest properties, where the values are read
    /// from.
    /// </summary>
    static private readonly string[] listeningDeviceRegistrationRequestProperties = {
      nameof(SettingsSyncDeviceViewModel.DeviceRegistrationRequest.Name),
      nameof(SettingsSyncDeviceViewModel.DeviceRegistrationRequest.Key),
      nameof(SettingsSyncDeviceViewModel.DeviceRegistrationRequest.ManufacturerAndModel),
      nameof(SettingsSyncDeviceViewModel.DeviceRegistrationRequest.OperatingSystemAndVersion),
    };

    #region Views

    private IMenuItem actionSave;

    private EditText etName;
    private TextView tvKey;
    private TextView tvManufacturerAndModel;
    private TextView tvOperatingSystemAndVersion;

    #endregion

    #region Bound Properties

    /// <summary>
    /// Set from outside once the menu exists. The icon is mutated so later changes to it stay on
    /// this item instead of spreading to other users of the same drawable. A CanSave change is then
    /// raised at once through the usual handler, so the item reflects the current state.
    /// </summary>
    public IMenuItem ActionSave
    {
      set
      {
        actionSave = value;
        actionSave.Icon.Mutate();
        ViewModel_PropertyChanged(this, new PropertyChangedEventArgs(nameof(viewModel.CanSave)));
      }
      get { return actionSave; }
    }

    #endregion

    #region Individual Property Setters

    private void OverrideTheme()
    {
      // Applies the theme to the status container and to the name field.
      ThemeHelper.ApplyThemeTo(
        activity,
        new int[] { Resource.Id.rlRegisterDeviceRequest_Status },
        editTexts: new EditText[] { etName });
    }

    #endregion

    #region Binding

    private protected override void DoBind()
    {
      // All four views must be looked up before the replay below, because each case writes into
      // one of them.
      etName = activity.FindViewById<EditText>(Resource.Id.etRegisterDeviceRequest_Name);
      tvKey = activity.FindViewById<TextView>(Resource.Id.tvRegisterDeviceRequest_Key);
      tvManufacturerAndModel = activity.FindViewById<TextView>(Resource.Id.tvRegisterDeviceRequest_ManufacturerAndModel);
      tvOperatingSystemAndVersion = activity.FindViewById<TextView>(Resource.Id.tvRegisterDeviceRequest_OperatingSystemAndVersion);

      viewModel.PropertyChanged += ViewModel_PropertyChanged;

      // Replays the four request properties so the form opens with the request's current values.
      foreach (string s in listeningDeviceRegistrationRequestProperties)
        ViewModel_PropertyChanged(viewModel, new PropertyChangedEventArgs(s));

      // Attached after the replay, so filling etName from the request does not echo back into
      // Name.
      etName.EditorAction += EtName_EditorAction;
      etName.TextChanged += EtName_TextChanged;

      OverrideTheme();
    }

    private protected override void DoUnbind()
    {
      base.DoUnbind();

      // Handlers come off before the views they belong to are disposed below.
      etName.EditorAction -= EtName_EditorAction;
      etName.TextChanged -= EtName_TextChanged;

      viewModel.PropertyChanged -= ViewModel_PropertyChanged;

      GCHelper.DisposeAndSetNull(ref etName);
      GCHelper.DisposeAndSetNull(ref tvKey);
      GCHelper.DisposeAndSetNull(ref tvManufacturerAndModel);
      GCHelper.DisposeAndSetNull(ref tvOperatingSystemAndVersion);

      GCHelper.DisposeAndSetNull(ref actionSave);
    }

    private protected override void DoEnforceUpdate()
    {
      base.DoEnforceUpdate();
      InvokeUpdate(DoViewModel_PropertyChanged, listeningDeviceRegistrationRequestProperties);
    }
    #endregion

    #region Event Listeners

    private void EtName_EditorAction(object sender, TextView.EditorActionEventArgs e)
    {
      // ImeNull is the action id reported for a plain Enter key, so a hardware Enter submits the
      // same way as the keyboard's Done and Next.
      if (e.ActionId == Android.Views.InputMethods.ImeAction.Done ||
          e.ActionId == Android.Views.InputMethods.ImeAction.Next ||
          e.ActionId == Android.Views.InputMethods.ImeAction.ImeNull)
      {
        // The request itself is the command parameter, and CanExecute gates the call, so the
        // command runs only when it accepts that request.
        if (viewModel.RegisterDeviceCommand.CanExecute(viewModel.DeviceRegistrationRequest))
          viewModel.RegisterDeviceCommand.Execute(viewModel.DeviceRegistrationRequest);
      }
    }

    private void EtName_TextChanged(object sender, TextChangedEventArgs e)
    {
      // Runs on every keystroke, so the request always holds the field's current text.
      viewModel.DeviceRegistrationRequest.Name = etName.Text;
    }

    #endregion

    #region View Model Property Changed Listeners

    private protected override void DoViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      switch (e.PropertyName)
      {
        // Writing etName.Text raises TextChanged, which stores the same text back into Name.
        case nameof(SettingsSyncDeviceViewModel.DeviceRegistrationRequest.Name): etName.Text = viewModel.DeviceRegistrationRequest.Name; break;
        case nameof(SettingsSyncDeviceViewModel.DeviceRegistrationRequest.Key): tvKey.Text = viewModel.DeviceRegistrationRequest.Key; break;
        case nameof(SettingsSyncDeviceViewModel.DeviceRegistrationRequest.ManufacturerAndModel): tvManufacturerAndModel.Text = viewModel.DeviceRegistrationRequest.ManufacturerAndModel; break;
        case nameof(SettingsSyncDeviceViewModel.DeviceRegistrationRequest.OperatingSystemAndVersion):
          // The label color follows the operating system kind and is set together with the text.
          tvOperatingSystemAndVersion.SetTextColor(viewModel.DeviceRegistrationRequest.OperatingSystemKindColor);
          tvOperatingSystemAndVersion.Text = viewModel.DeviceRegistrationRequest.OperatingSystemAndVersion;
          break;
      }
    }
    #endregion
  }
}
