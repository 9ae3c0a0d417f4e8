/*
 * Shows the items of a DownloadsViewModel in a vertical RecyclerView. Binding finds the list and
 * gives it a linear layout manager and a DownloadInfoAdapter that is bound to the same activity,
 * context and view model. It then subscribes to PropertyChanged and replays each listened name
 * once. Unbinding detaches the handler and disposes the list, the adapter and the layout manager.
 * The property switch has no cases, so replays and forced updates leave the views as they are.
 */
using System.ComponentModel;
using Android.AccessibilityServices;
using Android.Content;
using Android.Media;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.RecyclerView.Widget;
using BooruNav.Droid.Adapters;
using BooruNav.Helpers;
using BooruNav.ViewModels;
using Google.Android.Material.Button;
using Google.Android.Material.CheckBox;
using DalbeNia.Emvvm;
using DalbeNia.Emvvm.Binding;
using DalbeNia.Helpers;

namespace BooruNav.Droid.Binders
{
  class DownloadsViewModelBinder : SimpleViewModelBinder<DownloadsViewModel>
  {
    /// <summary>
    /// Names replayed through the change handler on bind and on every forced update.
    /// </summary>
    static private readonly string[] listeningDownloadsViewModelProperties = {
      nameof(DownloadsViewModel.Items)
    };

    internal RecyclerView rvDownloads;
    internal DownloadInfoAdapter downloadInfoAdapter;
    LinearLayoutManager linearLayoutManager;

    internal DownloadsViewModelBinder()
    {
    }

    #region Binding

    private protected override void DoBind()
    {
      base.DoBind();

      rvDownloads = activity.FindViewById<RecyclerView>(Resource.Id.rvDownloads);

      // Create our layout manager
      linearLayoutManager = new LinearLayoutManager(activity, LinearLayoutManager.Vertical, false);
      linearLayoutManager.AutoMeasureEnabled = false;
      rvDownloads.SetLayoutManager(linearLayoutManager);

      // To improve performance
      rvDownloads.HasFixedSize = true;

      // Create and initialize our adapter
      downloadInfoAdapter = new DownloadInfoAdapter();
      downloadInfoAdapter.HasStableIds = false;
      // The binder also passes itself, so the adapter works from the same view model that this
      // binder observes.
      downloadInfoAdapter.BindTo(activity, context, viewModel, this);
      rvDownloads.SetAdapter(downloadInfoAdapter);

      viewModel.PropertyChanged += ViewModel_PropertyChanged;

      // Sends one synthetic change for each listed name right after subscribing, so the screen
      // starts from the view model's current state instead of waiting for a real change.
      foreach (string s in listeningDownloadsViewModelProperties)
        ViewModel_PropertyChanged(this, new PropertyChangedEventArgs(s));
    }

    private protected override void DoUnbind()
    {
      base.DoUnbind();

      // Detached before the disposals below, so a late change cannot reach views that have been
      // released.
      viewModel.PropertyChanged -= ViewModel_PropertyChanged;

      // Each call disposes the object and then sets the field to null through the ref.
      GCHelper.DisposeAndSetNull(ref rvDownloads);
      GCHelper.DisposeAndSetNull(ref downloadInfoAdapter);
      GCHelper.DisposeAndSetNull(ref linearLayoutManager);
    }

    private protected override void DoEnforceUpdate()
    {
      base.DoEnforceUpdate();
      // Runs DoViewModel_PropertyChanged once for each listed name.
      InvokeUpdate(DoViewModel_PropertyChanged, listeningDownloadsViewModelProperties);
    }
    #endregion

    #region Event Listeners

    private void DownloadsListView_ItemClick(object sender, Android.Widget.AdapterView.ItemClickEventArgs e)
    {
      // Maps the clicked position back to the DownloadInfo it came from; its ImageDataItem is
      // captured for the activator below.
      var di = downloadInfoAdapter.GetSourceItem(e.Position);
      var idi = di.ImageDataItem;

      // Activates a new PostViewModel on the navigation stack. The activator clones the current
      // navigation context with the clicked image item. Once activation succeeds, the callback
      // starts PostActivity with the view model reference in the "__vmr" extra and returns true.
      // No rollback handler is given.
      DalbeNia.Emvvm.State.TryActivateAndAddToStack<PostViewModel>(
        onActivateNewViewModel: (newViewModel) =>
        {
          var intent = new Intent(context, typeof(PostActivity));
          intent.PutExtra("__vmr", DalbeNia.Emvvm.State.MakeExtra(newViewModel));
          activity.StartActivity(intent);
          return true;
        },
        onRollback: null,
        viewModelActivator: (newViewModel, onSuccess, onFailure) =>
        {
          return newViewModel.Activate<PostViewModel>(
            this.viewModel.NavigationContext.Clone(null, idi, null),
            onSuccess, onFailure);
        });
    }

    #endregion

    #region View Model Property Changed Listeners

    private protected override void DoViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      switch (e.PropertyName)
      {
      }
    }
    #endregion
  }
}
