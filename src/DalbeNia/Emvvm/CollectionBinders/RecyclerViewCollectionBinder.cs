/*
 * Keeps an Android RecyclerView adapter refreshed while an observable item collection is bound,
 * redrawing the whole data set on every collection change. BindTo stores the activity, view model,
 * binder, adapter and items, refreshes once for the existing items, then subscribes to the
 * collection. Change events go through CheckIsBoundAndMarshall, which runs the refresh directly on
 * the main thread or queues it through Marshaller with the bound Activity. Unbind unsubscribes,
 * refreshes once more, then clears every reference.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Android.App;
using Android.Content;
using Android.OS;
using AndroidX.RecyclerView.Widget;
using BooruNav.Services;

using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Interfaces;

using Thread = Java.Lang.Thread;

namespace DalbeNia.Emvvm.CollectionBinders
{
	// ReSharper disable once InconsistentNaming
	internal class RecyclerViewCollectionBinder<ViewModelType, ViewModelBinderType, ItemType, BindingType>
		: IDisposable
		where ViewModelType : ObservableViewModel
		where ViewModelBinderType : class, IViewModelBinder<ViewModelType>
		where ItemType : ObservableObject
		where BindingType : class, IUIBindingV2<ItemType>
	{
		internal Activity Activity { get; set; }
		internal Context Context { get; set; }
		internal ViewModelType ViewModel { get; set; }
		internal ViewModelBinderType ViewModelBinder { get; set; }
		internal RecyclerView.Adapter Adapter { get; set; }
		internal ObservableCollection<ItemType> Items { get; set; }
		internal List<BindingType> Bindings { get; } = new();

		public bool IsBound { get; private set; }
		public bool IsDisposing { get; private set; }

		/// <summary>
		/// Unbind returns early when nothing is bound, so finalizing an already disposed binder
		/// does nothing more.
		/// </summary>
		~RecyclerViewCollectionBinder()
		{
			Dispose();
		}

		public void Dispose()
		{
			// Set before Unbind so the Reset event that Unbind raises is ignored and the adapter
			// is not refreshed during disposal.
			IsDisposing = true;
			Unbind();
		}

		public void BindTo(Activity activity, Context context, ViewModelType viewModel, ViewModelBinderType viewModelBinder, RecyclerView.Adapter adapter, ObservableCollection<ItemType> items)
		{
			// Rebinding first detaches the previous collection's handler, so the binder never
			// listens to two collections.
			if(IsBound)
			{
				Unbind();
			}

			lock(this)
			{
				Activity = activity;
				Context = context;
				ViewModel = viewModel;
				ViewModelBinder = viewModelBinder;
				Adapter = adapter;
				Items = items;

				IsBound = true;

				if(Items != null)
				{
					// Refreshes the adapter for items already in the collection before later
					// changes are subscribed to.
					Items_CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, items));
					Items.CollectionChanged += MarshallItems_CollectionChanged;
				}
			}
		}

		public void Unbind()
		{
			if(!IsBound)
			{
				return;
			}

			lock(this)
			{
				// CAREFUL! This method will set many variables to null. Examine the
				// changes in a context assuming those values may be null in when
				// properties are accessed.

				if(Items != null)
				{
					Items.CollectionChanged -= MarshallItems_CollectionChanged;
					// Raised while IsBound is still true, so the adapter is refreshed for the
					// removal unless disposing.
					Items_CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
				}
				
				Activity = null;
				Context = null;
				ViewModel = default(ViewModelType);
				ViewModelBinder = default(ViewModelBinderType);
				Adapter = null;
				Items = null;

				IsBound = false;
			}
		}

		private void MarshallItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			CheckIsBoundAndMarshall(() =>
			{
				Items_CollectionChanged(sender, e);
			});
		}

		private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Skips the refresh after Unbind or during Dispose, when Adapter may be null.
			if (!IsBound || IsDisposing)
			{
				return;
			}

			try
			{
				Adapter.NotifyDataSetChanged();
			}
			catch (Exception)
			{
			}
		}

		internal void CheckIsBoundAndMarshall(Action action)
		{
			if (!IsBound)
			{
				return;
			}

			// If we're already on the main thread, just run it.
			if (Looper.MainLooper.Thread == Thread.CurrentThread())
			{
				action.Invoke();
				return;
			}

			// Snapshot of the current binding: if a later BindTo swaps Items before the queued
			// action runs, Items differs from initiallyBoundItems and the action is dropped.
			ViewModelType initiallyBoundViewModel = ViewModel;
			ViewModelBinderType initiallyBoundViewModelBinder = ViewModelBinder;
			ObservableCollection<ItemType> initiallyBoundItems = Items;
			Marshaller.MarshalTask(() =>
			{
				if (!IsBound 
				    || ViewModel != initiallyBoundViewModel 
				    || ViewModelBinder != initiallyBoundViewModelBinder 
				    || Items != initiallyBoundItems)
				{
					return;
				}

				action.Invoke();
			}, Activity);
		}
	}
}
