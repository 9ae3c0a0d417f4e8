/*
 * Lists the devices of a SettingsSyncSetupViewModel in a vertical RecyclerView. Binding finds the
 * list and attaches a linear layout manager and a SyncDeviceItemAdapter that is bound to the same
 * activity, context, view model and binder. It then subscribes to PropertyChanged and replays the
 * listened names. Unbinding detaches the handler and disposes the list, the adapter and the layout
 * manager. Items has no case in the property switch and the IsLoading case takes no action, so
 * replays leave the views as they are.
 */
using System.ComponentModel;
using Android.Content;
using Android.Media;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.RecyclerView.Widget;
using BooruNav.Droid.Adapters;
using BooruNav.Models.ApiService;
using BooruNav.ViewModels;
using Google.Android.Material.Button;
using Google.Android.Material.Dialog;
using Google.Android.Material.TextField;
using DalbeNia.Emvvm;
using DalbeNia.Emvvm.Binding;
using DalbeNia.Helpers;

namespace BooruNav.Droid.Binders
{
  class SyncSetupViewModelBinder : SimpleViewModelBinder<SettingsSyncSetupViewModel>
  {
    /// <summary>
    /// Names replayed through the change handler on bind and on every forced update.
    /// </summary>
    static private readonly string[] listeningViewModelProperties = {
      nameof(SettingsSyncSetupViewModel.Items),
    };

    internal RecyclerView rvSyncDeviceItems;
    internal SyncDeviceItemAdapter syncDeviceAdapter;
    LinearLayoutManager linearLayoutManager;

    internal SyncSetupViewModelBinder()
    {
    }

    #region Binding

    private protected override void DoBind()
    {
      base.DoBind();

      rvSyncDeviceItems = activity.FindViewById<RecyclerView>(Resource.Id.rvSyncSetup_Items);

      // Create our layout manager
      linearLayoutManager = new LinearLayoutManager(activity, LinearLayoutManager.Vertical, false);
      linearLayoutManager.AutoMeasureEnabled = false;
      rvSyncDeviceItems.SetLayoutManager(linearLayoutManager);

      // To improve performance
      rvSyncDeviceItems.HasFixedSize = true;

      // Create and initialize our adapter
      syncDeviceAdapter = new SyncDeviceItemAdapter();
      syncDeviceAdapter.HasStableIds = false;
      // The adapter gets the same view model and this binder, so both work from one source.
      syncDeviceAdapter.BindTo(activity, context, viewModel, this);
      rvSyncDeviceItems.SetAdapter(syncDeviceAdapter);

      viewModel.PropertyChanged += ViewModel_PropertyChanged;

      // Sends one synthetic change for each listed name right after subscribing.
      foreach (string s in listeningViewModelProperties)
        ViewModel_PropertyChanged(this, new PropertyChangedEventArgs(s));
    }

    private protected override void DoUnbind()
    {
      base.DoUnbind();

      // Detached before the disposals below, so a late change cannot reach views that have been
      // released.
      viewModel.PropertyChanged -= ViewModel_PropertyChanged;

      // Each call disposes the object and then sets the field to null through the ref.
      GCHelper.DisposeAndSetNull(ref rvSyncDeviceItems);
      GCHelper.DisposeAndSetNull(ref syncDeviceAdapter);
      GCHelper.DisposeAndSetNull(ref linearLayoutManager);
    }

    private protected override void DoEnforceUpdate()
    {
      base.DoEnforceUpdate();
      InvokeUpdate(DoViewModel_PropertyChanged, listeningViewModelProperties);
    }
    #endregion

    #region Event Listeners

    private void DownloadsListView_ItemClick(object sender, Android.Widget.AdapterView.ItemClickEventArgs e)
    {
      // Maps the clicked position back to the adapter's source item.
      var x = syncDeviceAdapter.GetSourceItem(e.Position);
    }

    #endregion

    #region View Model Property Changed Listeners

    private protected override void DoViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      switch (e.PropertyName)
      {
        case nameof(SettingsSyncSetupViewModel.IsLoading):
          break;
      }
    }
    #endregion
  }
}
