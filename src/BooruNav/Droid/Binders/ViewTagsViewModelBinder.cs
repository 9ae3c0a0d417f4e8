/*
 * Binds the tag list screen to its view model. DoBind finds the views, attaches the list adapter
 * to ViewingTags, subscribes to property changes and replays ThereAreTagsSet; DoUnbind detaches
 * and disposes in turn. The one watched property switches between an empty message and the list
 * with its remove-all button.
 */
using System;
using System.ComponentModel;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using BooruNav.Droid.Adapters;
using BooruNav.Helpers;
using BooruNav.ViewModels;
using DalbeNia.Emvvm.Binding;
using DalbeNia.Helpers;
using Xamarin.Essentials;

namespace BooruNav.Droid.Binders
{
	[Preserve(AllMembers = true)]
	internal class ViewTagsViewModelBinder : SimpleViewModelBinder<ViewTagsViewModel>
	{
		/// <summary>
		/// ThereAreTagsSet is the single property replayed on bind and enforced update.
		/// </summary>
		private static readonly string[] listeningViewModelProperties = new string[] { nameof(ViewTagsViewModel.ThereAreTagsSet) };



		private Button btnRemoveAll;
		private TextView tvNoTags;
		private ListView listView;
		private ViewTagsListAdapter viewTagsListAdapter;

		
		
		private void OverrideTheme()
		{
			ThemeHelper.ApplyThemeTo(
				activity,
				 new int[] { 2131231108 },
				 null, null, null, null, null, null, null,
				 new Button[] { btnRemoveAll },
				 false );
		}
	    #region SimpleViewModelBinder implementation

	    private protected override void DoBind()
	    {
			base.DoBind();

					tvNoTags = activity.FindViewById<TextView>(Resource.Id.tv_no_tags);
					listView = activity.FindViewById<ListView>(2131231187);
					btnRemoveAll = activity.FindViewById<Button>(Resource.Id.btn_remove_all_tags);

					// The adapter is reused if one is still held; DoUnbind nulls it, so a rebind
					// after unbinding creates a fresh one.
					viewTagsListAdapter = viewTagsListAdapter ?? new ViewTagsListAdapter();
					viewTagsListAdapter.Bind(activity, context, listView, viewModel.ViewingTags, viewModel);
					listView.Adapter = viewTagsListAdapter;

					// Subscribed before the replay so the views start matching the view model
					// state.
					viewModel.PropertyChanged += ViewModel_PropertyChanged;

					foreach (var viewModelProp in listeningViewModelProperties)
					{
						ViewModel_PropertyChanged(viewModel, new PropertyChangedEventArgs(viewModelProp));
					}

			PlatformUtils.UI.SetListViewHeightBasedOnItems(this.listView);
			btnRemoveAll.Click += BtnRemoveAll_Click;
			OverrideTheme();
		}
		private void BtnRemoveAll_Click(object sender, EventArgs e)
		{
			if (this.viewModel.RemoveAllTagsCommand.CanExecute(null))
			{
				this.viewModel.RemoveAllTagsCommand.Execute(null);
			}
		}

		private protected override void DoUnbind()
	    {
			base.DoUnbind();
			// The click handler and subscription are removed before disposing the views they
			// touch.
			btnRemoveAll.Click -= BtnRemoveAll_Click;
			viewModel.PropertyChanged -= ViewModel_PropertyChanged;
			GCHelper.DisposeAndSetNull(ref tvNoTags);
			GCHelper.DisposeAndSetNull(ref listView);
			GCHelper.DisposeAndSetNull(ref btnRemoveAll);	
			GCHelper.DisposeAndSetNull(ref viewTagsListAdapter);
		}

	    private protected override void DoEnforceUpdate()
	    {
			InvokeUpdate(ViewModel_PropertyChanged, listeningViewModelProperties);
	    }

	    private protected override void DoViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
	    {
	        switch (e.PropertyName)
	        {
	            case nameof(viewModel.ThereAreTagsSet):
	                  // No tags shows only the message; any tags show the list and the button
	                  // instead.
	                  tvNoTags.Visibility = viewModel.ThereAreTagsSet ? ViewStates.Gone : ViewStates.Visible;
					listView.Visibility = !viewModel.ThereAreTagsSet ? ViewStates.Gone : ViewStates.Visible;
					btnRemoveAll.Visibility = !viewModel.ThereAreTagsSet ? ViewStates.Gone : ViewStates.Visible;
	               
	                break;
	        }
	    }

		#endregion

	}
}
