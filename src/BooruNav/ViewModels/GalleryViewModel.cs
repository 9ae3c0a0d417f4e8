using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Models.Settings;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Enums;
using DalbeNia.Helpers;

using Newtonsoft.Json;

using BooruNav.Models;
using BooruNav.Models.ApiService;
using BooruNav.Services;
using BooruNav.Interfaces;

namespace BooruNav.ViewModels
{
	internal class GalleryViewModel : ObservableViewModel
	{

		private NavigationContext _navigationContext;
		private bool _isGrouping = false;
		private bool _useFavoritesFormat = false;

		internal NavigationContext NavigationContext
		{
			get
			{
				return _navigationContext;
			}
		}

		private NavigationEngine _navigationEngine
		{
			get
			{
				return _navigationContext.Engine;
			}
		}

		private BooruProfile? _booruProfile
		{
			get
			{
				return _navigationContext.BooruProfile;
			}
		}

		internal ObservableCollection<ImageDataItem> Items
		{
			get
			{
				return _navigationContext.ContextItems;
			}
		}

		#region Favorites Display
		internal bool IsFavorites
		{
			get
			{
				return _useFavoritesFormat;
			}
		}
		#endregion

		#region Grouping
		internal bool IsGrouping
		{
			get
			{
				return _isGrouping;
			}
		}

		private List<ImageDataItemGroup> GroupedItemsSource = new List<ImageDataItemGroup>();

		internal ObservableCollection<object> UngroupedItems = new ObservableCollection<object>();

		/// <summary>
		/// Index 0 is always a header because the first entry of UngroupedItems is one. Each
		/// group's header sits at FromPosition - 1, directly before its first item. Indices after
		/// the last group fall back to checking the entry's type.
		/// </summary>
		internal bool CheckIfIsHeader(int index)
		{
			if (index == 0)
				return true;

			foreach(ImageDataItemGroup group in GroupedItemsSource)
			{
				//is group header
				if (index == group.FromPosition - 1)
					return true;

				//is inside group
				if (index >= group.FromPosition && index < group.ToPosition)
					return false;

				//current index is before the current group
				if (index < group.FromPosition)
					return false;
			}
			//check at the end to make sure the last group is checked
			return UngroupedItems[index] is ImageDataItemGroup;
		}

		/// <summary>
		/// Converts a range of item indices into UngroupedItems indices by adding one for each
		/// group header at or before the index. Groups are walked in order against the running
		/// value. With groups starting at 1 and 6, index 3 becomes 4, and 4 is less than 6, so the
		/// result is 4.
		/// </summary>
		internal (int originalFirst, int originalLast) GetUngroupedRange(int originalFirst,
			int originalLast)
		{
			//the item is outside of every group or before a group
			foreach(ImageDataItemGroup group in GroupedItemsSource)
			{
				if (originalFirst < group.FromPosition)
					break;
				originalFirst++;
			}

			//the item is inside a group
			foreach (ImageDataItemGroup group in GroupedItemsSource)
			{
				if (originalLast < group.FromPosition)
					break;
				originalLast++;
			}

			return (originalFirst, originalLast);
		}

		/// <summary>
		/// Order sorts the groups, and lower orders are placed first. Groups are matched only by
		/// Order, so items that share an Order but would get a different Text join the group whose
		/// label was set first. Favorites use 1 Today, 2 Yesterday and 3+days for weekday names;
		/// four days back gives 7. Otherwise anything within 7 days is 0, "Recently". Older items
		/// use 11 to 14 for week and month buckets, and 15 or 16 plus the year difference beyond
		/// that.
		/// </summary>
		private (int Order, string Text) GetGroupKeyFor(ImageDataItem idi)
		{

			var itemDate = idi.Date.ToLocalTime();
			// Both sides are dates without time, so diff is a whole number of days. Less than one
			// day means the same calendar date.
			var diff = DateTime.Now.Date - itemDate.Date;
			if (_useFavoritesFormat)
			{
				if (diff < TimeSpan.FromDays(1)) //today
				{
					if (itemDate.Day == DateTime.Now.Day)
					{
						return (1, "Today");
					} //yesterday
					else
					{
						return (2, "Yesterday");
					}
				}
				else if (diff < TimeSpan.FromDays(2)) //yesterday
				{
					if (itemDate.AddDays(1).Day == DateTime.Now.Day)
					{
						return (2, "Yesterday");
					}
					else //specific day
					{
						return (3 + diff.Days, itemDate.ToString("dddd",
							System.Globalization.CultureInfo.InvariantCulture));
					}
				}
				else if (diff < TimeSpan.FromDays(7)) //specific weekday until a week
				{
					return (3 + diff.Days, itemDate.ToString("dddd",
						System.Globalization.CultureInfo.InvariantCulture));
				}
			}
			else
			{
				if (diff < TimeSpan.FromDays(7)) //this week
				{
					return (0, "Recently");
				} //lastweek
			}
			//all of this is for recently's and standard's arrangement from now on
			if (diff < TimeSpan.FromDays(14))
			{
				// DayOfWeek counts from Sunday as 0, so subtracting it measures from the start of
				// this week. On a Wednesday (3), an item 8 days old gives 5, which is under 7, so
				// it is "Last week". An item 12 days old gives 9, which is "This month".
				if (diff - TimeSpan.FromDays((int)DateTime.Now.DayOfWeek) < TimeSpan.FromDays(7))
				{
					return (11, "Last week");
				}
				else if (itemDate.Month == DateTime.Now.Month) //this month
				{
					return (12, "This month");
				}
				else //lastmonth
				{
					return (13, itemDate.ToString("MMMM yyyy",
						System.Globalization.CultureInfo.InvariantCulture));
				}
			}
			else if (diff < TimeSpan.FromDays(31)) //this month
			{
				if (itemDate.Month == DateTime.Now.Month)
				{
					return (12, "This month");
				} //lastmonth
				else
				{
					return (13, itemDate.ToString("MMMM yyyy",
						System.Globalization.CultureInfo.InvariantCulture));
				}
			}
			else if (diff < TimeSpan.FromDays(62)) //a month ago
			{
				if (itemDate.AddMonths(1).Month == DateTime.Now.Month)
				{
					return (13, itemDate.ToString("MMMM yyyy",
						System.Globalization.CultureInfo.InvariantCulture));
				}
				else
				{
					return (14, itemDate.ToString("MMMM yyyy",
						System.Globalization.CultureInfo.InvariantCulture));
				}
			}
			else if (diff < TimeSpan.FromDays(366)) //this year
			{
				if (itemDate.Year == DateTime.Now.Year)
				{
					return (14, itemDate.ToString("MMMM yyyy",
						System.Globalization.CultureInfo.InvariantCulture));
				}
				else
				{
					return (15 + (DateTime.Now.Year - itemDate.Year), itemDate.ToString("MMMM yyyy",
						System.Globalization.CultureInfo.InvariantCulture));
				}
			}
			else if (diff < TimeSpan.FromDays(7320))
			{
				if (itemDate.AddYears(1).Year == DateTime.Now.Year)
				{
					return (15 + (DateTime.Now.Year - itemDate.Year), itemDate.ToString("MMMM yyyy",
						System.Globalization.CultureInfo.InvariantCulture));
				}
				else
				{
					return (16 + (DateTime.Now.Year - itemDate.Year), itemDate.ToString("MMMM yyyy",
						System.Globalization.CultureInfo.InvariantCulture));
				}
			}
			else
			{
				return (0, "Recently");
			}
		}

		#endregion
		#region UserInfo
		/// <summary>The UserInfo last updated by the service.</summary>
		internal UserInfoResponse? UserInfo
		{
			get
			{
				return State.ApiService!.UserInfo;
			}
		}

		#endregion

		public GalleryViewModel() : base()
		{
			Kind = string.Empty;

			//don't ever set _isGrouping to false here
			//this view model is constructed when the app is navigating to a new gallery page but no parameters are giveb yet
			//setting _isGrouping to false will mean losing the completely loaded values in this viewmodel
			//especially groups
		}

		#region Disposal and Finalization
		/// <summary>Method invoked during dispose and finalizing logic. Inherited classes must invoke <see langword = "base" />.Dispose(<see langword="false" />) when overriding
		/// when the object dispose is initiated manually and <see langword="base" />.Dispose(<see langword="false" />) when overriding <see cref="Object.Finalize" />.</summary>
		/// <param name="disposing">Whether the object is being normally disposed or it's being finalized by the GC.</param>
		private protected override void Dispose(bool disposing)
		{
			if (this.disposed)
				return;

			//done here to avoid object already disposed exceptions in the converter (Android.Views.View.Invalidate something)
			GCHelper.ClearAndSetNull(ref selectedItems);
			currentSelectionOperations = null;
			GCHelper.ClearAndSetNull(ref GroupedItemsSource);
			GCHelper.ClearAndSetNull(ref UngroupedItems);

			GCHelper.DisposeAndSetNull(ref updateScrollViewer);

			if (disposing) GCHelper.DisposeAndSetNull(ref _navigationContext);

			base.Dispose(disposing);
		}

		~GalleryViewModel()
		{
			Dispose(disposing: false);
		}
		#endregion

		#region OnNavigatedTo
		//called when the view for this view model is being shown (like onresume in android) but not deactivated or activating yet
		public override void OnNavigatedTo()
		{
			// Handlers are unsubscribed while deactivated, so they are replayed here to pick up
			// changes to mode and status made meanwhile.
			ApplicationEngine_PropertyChanged(State.ApplicationEngine!, new PropertyChangedEventArgs(nameof(State.ApplicationEngine.ApplicationMode)));
			NavigationEngine_PropertyChanged(_navigationEngine!, new PropertyChangedEventArgs(nameof(Services.NavigationEngine.Status)));

			base.OnNavigatedTo();

			//this can happen when returning to this viewmodel from the login page, saving the current settings
			if(State.SettingsViewModel != null)
				if(!ReferenceEquals(State.SettingsViewModel.SettingsSet, State.SettingsSet))
				{
					State.SettingsViewModel.SettingsSet = State.SettingsSet;
				}

			// Falls back to a fixed title when no profile is set.
			Title = _booruProfile?.Name ?? "Booru Nav";


			//fix paginator not updating on orientation change
			OnPropertyChanged(nameof(HasStatusMessage));
			OnPropertyChanged(nameof(StatusMessage));
			OnPropertyChanged(nameof(ShowPaginator));
			OnPropertyChanged(nameof(PaginatorOffset));
		}
		#endregion


		/// <summary>Inherited from <see cref="ObservableViewModel" />. This method is not supported in this version.</summary>
		/// <remarks>This method will always throw a <see cref="NotSupportedException"/>.</remarks>
		/// <param name="activationSuccessful">The function to run when the page has been successfully activated.</param>
		/// <param name="activationFailed">(<strong>Optional</strong>) The function to run when the page did not activate properly due to some system conflict.</param>
		/// <returns>This method always throws.</returns>
		/// <exception cref="NotSupportedException">Thrown when this method is called - currently this method is not supported.</exception>
		public override bool Activate<T>(Func<T, bool> activationSuccessful, Action? activationFailed = null)
		{
			throw new NotSupportedException("This view model does not accept parameterless navigation.");
		}

		/// <summary>Activates this view model.</summary>
		/// <typeparam name="T">A page type that this callback function is valid for.</typeparam>
		/// <param name="navigationContext">The context in which the new view model will be navigated to.</param>
		/// <param name="isGrouping">Whenever or not date grouping will be applied to the new results in the view model.</param>
		/// <param name="useFavoritesFormat">Whenever or not fav-specific date grouping will be applied to the new results in the view model.</param>
		/// <param name="onSuccess">The function to run when this view model has been successfully activated in that page.</param>
		/// <param name="onFailure">(<strong>Optional</strong>) The function to run when the activation fails.</param>
		/// <returns><see langword="false"/> when this view model is not ready to accept serialization parameters, <see langword="true" /> otherwise.</returns>
		/// <exception cref="InvalidOperationException">Thrown when the view model ready state cannot be determined.</exception>
		internal virtual bool Activate<T>(NavigationContext navigationContext, bool isGrouping, bool useFavoritesFormat,
			Func<T, bool> onSuccess, Action? onFailure = null)
			where T : ObservableViewModel
		{
			// _navigationContext must be set before _navigationEngine is read. The command's
			// constructor reads the engine too, so it must be created after this.
			_isGrouping = isGrouping;
			_useFavoritesFormat = useFavoritesFormat;
			_navigationContext = navigationContext;
			_navigationEngine.NotifyAsReferenced();

			//InitializeCommands
			updateScrollViewer = new UpdateScrollViewerCommand(this);

			// Every subscription here has a matching unsubscription in Deactivate. Keep the two
			// lists in step.
			State.IAPManager!.PropertyChanged += IAPManager_PropertyChanged;
			State.ApplicationEngine!.PropertyChanged += ApplicationEngine_PropertyChanged;
			State.ApiService!.PropertyChanged += ApiService_PropertyChanged;
			_navigationEngine.PropertyChanged += NavigationEngine_PropertyChanged;
			DownloadManager.DownloadsSummary.PropertyChanged += DownloadsSummary_PropertyChanged;

			Items.CollectionChanged += Items_CollectionChanged;
			// Replays a Reset for items that are already loaded. When grouping, this clears both
			// group lists, then refreshes the visible range and the paginator. The groups are then
			// rebuilt from the loaded items.
			if(Items.Count > 0 && !IsLazyInitialization)
			{
				Items_CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
				if (_isGrouping)
					Items_CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, Items.ToList()));
			}

			return base.Activate(onSuccess, onFailure);
		}
		#region OnDeactivated
		//called when this viewmodel was unloaded for whatever page it was in, but it's still loaded in memory
		public override void Deactivate()
		{
			//this viewmodel will probably left in the back stack
			//in the dispose method, further navigation to back open new viewmodels in new pages
			//this is why this is deactivated here and disposed in the dispose method
			_navigationEngine.NotifyAsDereferenced();

			State.ApiService!.PropertyChanged -= ApiService_PropertyChanged;
			Items.CollectionChanged -= Items_CollectionChanged;
			State.IAPManager!.PropertyChanged -= IAPManager_PropertyChanged;
			State.ApplicationEngine!.PropertyChanged -= ApplicationEngine_PropertyChanged;
			_navigationEngine.PropertyChanged -= NavigationEngine_PropertyChanged;
			DownloadManager.DownloadsSummary.PropertyChanged -= DownloadsSummary_PropertyChanged;

			base.Deactivate();
		}
		#endregion

		#region View States

		private bool actionStandardModeIsVisible;
		public bool ActionStandardModeIsVisible
		{
			get
			{
				return actionStandardModeIsVisible;
			}
			set
			{
				SetProperty(ref actionStandardModeIsVisible, value);
			}
		}

		private bool actionBatchDownloadModeIsVisible;
		public bool ActionBatchDownloadModeIsVisible
		{
			get
			{
				return actionBatchDownloadModeIsVisible;
			}
			set
			{
				SetProperty(ref actionBatchDownloadModeIsVisible, value);
			}
		}

		private bool actionSlideshowModeIsVisible;

		private bool actionSetTagsIsVisible;
		public bool ActionSetTagsIsVisible
		{
			get
			{
				return actionSetTagsIsVisible;
			}
			set
			{
				SetProperty(ref actionSetTagsIsVisible, value);
			}
		}

		private bool actionSettingsIsVisible;
		public bool ActionSettingsIsVisible
		{
			get
			{
				return actionSettingsIsVisible;
			}
			set
			{
				SetProperty(ref actionSettingsIsVisible, value);
			}
		}

		private bool actionDownloadAllHighlightedIsVisible;
		public bool ActionDownloadAllHighlightedIsVisible
		{
			get
			{
				return actionDownloadAllHighlightedIsVisible;
			}
			set
			{
				SetProperty(ref actionDownloadAllHighlightedIsVisible, value);
			}
		}

		private bool actionCheckActiveDownloadsIsVisible;
		public bool ActionCheckActiveDownloadsIsVisible
		{
			get
			{
				return actionCheckActiveDownloadsIsVisible;
			}
			set
			{
				SetProperty(ref actionCheckActiveDownloadsIsVisible, value);
			}
		}

		private bool actionSlideshowSelectedIsVisible;
		public bool ActionSlideshowSelectedIsVisible
		{
			get
			{
				return actionSlideshowSelectedIsVisible;
			}
			set
			{
				SetProperty(ref actionSlideshowSelectedIsVisible, value);
			}
		}

		private bool actionSlideshowRandomIsVisible;
		public bool ActionSlideshowRandomIsVisible
		{
			get
			{
				return actionSlideshowRandomIsVisible;
			}
			set
			{
				SetProperty(ref actionSlideshowRandomIsVisible, value);
			}
		}

		private bool actionCancelIsVisible;
		public bool ActionCancelIsVisible
		{
			get
			{
				return actionCancelIsVisible;
			}
			set
			{
				SetProperty(ref actionCancelIsVisible, value);
			}
		}

		private bool actionRetryIsVisible;

		private bool backgroundWorkingIsVisible;
		public bool BackgroundWorkingIsVisible
		{
			get
			{
				return backgroundWorkingIsVisible;
			}
			set
			{
				SetProperty(ref backgroundWorkingIsVisible, value);
			}
		}

		#endregion
		#region UI-Related

		#region Selection

		private List<ImageDataItem> selectedItems = new List<ImageDataItem>();
		private Dictionary<ImageDataItem, NotifyCollectionChangedAction>? currentSelectionOperations = new Dictionary<ImageDataItem, NotifyCollectionChangedAction>();

		//don't call this from the ui thread, an UI thread command will deadlock when it waits for a background thread to finish
		/// <summary>All items of <see cref="Items"/> which are selected.</summary>
		public IEnumerable<ImageDataItem> SelectedItems
		{
			get
			{
				// Queued toggles are applied first, then a copy is returned. Callers can enumerate
				// it while the selection keeps changing.
				ToggleSelection(); //allow clearing everything and setting an item right away
				lock(selectedItems)
				{
					return selectedItems.Select(x => x).ToList();
				}
			}
		}
		//since using the slider to scroll through items can cause these to be called a lot
		//we need to cache the last value (item where the user touched the screen) so we don't have to enter lock on every touch point event
		private ImageDataItem? selectionCache;


		/// <summary>Queue an item for toggling, the toggling will happen before the next read of <see cref="SelectedItems"/></summary>
		/// <param name="item">The item to queue for toggling.</param>
		public void QueueToggleSelectionFor(ImageDataItem item)
		{
			if (selectionCache == item)
				return;
			lock (currentSelectionOperations!)
			{
				lock (selectedItems)
				{
					//don't do the action if an operation for this item is already queued
					if (currentSelectionOperations.ContainsKey(item))
						return;

					//if the item is currently unselected then add it
					if (!selectedItems.Contains(item))
					{
						// FrontShadow false shows an item as selected, and true shows it as
						// unselected. The look changes at once, while membership changes only at
						// the next flush.
						currentSelectionOperations.Add(item, NotifyCollectionChangedAction.Add);
						item.FrontShadow = false;
					}
					//if the item is currently selected then remove it
					else
					{
						currentSelectionOperations.Add(item, NotifyCollectionChangedAction.Remove);
						item.FrontShadow = true;
					}
				}
			}
		}

		/// <summary>Complete all queued selection operations, before reading the results, do not call from the UI thread.</summary>
		public void ToggleSelection()
		{
			selectionCache = null;
			lock (currentSelectionOperations!)
			{
				lock (selectedItems)
				{
					foreach (var item in currentSelectionOperations)
					{
						switch (item.Value)
						{
							case NotifyCollectionChangedAction.Add:
								selectedItems.Add(item.Key);
								break;
							case NotifyCollectionChangedAction.Remove:
								// Removing an item that is no longer selected, for example after
								// ClearSelection, does nothing.
								selectedItems.Remove(item.Key);
								break;
						}
					}
					currentSelectionOperations.Clear();
				}
			}
		}

		/// <summary>
		/// Queued operations are kept. Pending adds still apply at the next flush.
		/// </summary>
		public void ClearSelection()
		{
			selectionCache = null;
			lock (selectedItems)
			{
				foreach (var item in selectedItems)
				{
					item.FrontShadow = true;
				}
				selectedItems.Clear();
			}
		}

		#endregion

		//this method is partially baked in the application engine
		public void UpdateToCurrentMode()
		{
			switch (State.ApplicationEngine?.ApplicationMode)
			{
				case ApplicationMode.StandardMode:
					foreach (ImageDataItem item in Items)
					{
						item.FrontShadow = false;
					}
					break;
				case ApplicationMode.BatchDownloadMode:
					ClearSelection();
					foreach (ImageDataItem item in Items)
					{
						item.FrontShadow = true;
					}
					break;
			}
		}

		internal void ChangeToMode(ApplicationMode applicationMode)
		{
			if (State.ApplicationEngine != null)
			{
				// Through the activity, so it runs at once on the UI thread: a long press reads the
				// mode right after switching.
				Services.Marshaller.MarshalTask(() =>
				{
					State.ApplicationEngine.ApplicationMode = applicationMode;
					UpdateToCurrentMode();
				}, Xamarin.Essentials.Platform.CurrentActivity);
			}
		}

		/// <summary>
		/// When DownloadManager is not initialized, the selection is kept as it is.
		/// </summary>
		public void DownloadAllHighlighted()
		{
			if (!DownloadManager.IsInitialized)
				return;

			foreach (var item in SelectedItems)
			{
				DownloadManager.AddNewDownload(_booruProfile!, item);
			}
			ClearSelection();
		}


		//temporary until size properties are implemented for image data
		private double imageGridWidth;
		public double ImageGridWidth
		{
			get
			{
				return imageGridWidth;
			}
			set
			{
				SetProperty(ref imageGridWidth, value);
			}
		}

		private double imageGridHeight;
		public double ImageGridHeight
		{
			get
			{
				return imageGridHeight;
			}
			set
			{
				SetProperty(ref imageGridHeight, value);
			}
		}

		//for scrollviewers
		[JsonProperty("vo")]
		private double imageGridVerticalOffset;
		public double ImageGridVerticalOffset
		{
			get
			{
				return imageGridVerticalOffset;
			}
			set
			{
				SetProperty(ref imageGridVerticalOffset, value);
			}
		}
		//for scrollviewers
		private double imageGridViewportHeight;
		public double ImageGridViewportHeight
		{
			get
			{
				return imageGridViewportHeight;
			}
			set
			{
				SetProperty(ref imageGridViewportHeight, value);
			}
		}
		//for scrollviewers
		private double imageGridViewportWidth;
		public double ImageGridViewportWidth
		{
			get
			{
				return imageGridViewportWidth;
			}
			set
			{
				SetProperty(ref imageGridViewportWidth, value);
			}
		}

		#endregion

		public string DownloadsShortestSummaryText => DownloadManager.DownloadsSummary.ShortestSummaryText;
		public string DownloadsShortSummaryText => DownloadManager.DownloadsSummary.ShortSummaryText;
		public string DownloadsSummaryText => DownloadManager.DownloadsSummary.SummaryText;
		public bool ActionSecondaryCheckActiveDownloadsIsVisible => DownloadManager.DownloadsSummary.DownloadTextIsVisible;

		public bool IsAdFree => State.IAPManager!.IsAdFree;

		internal static int MinKnownPaginatorStatusTextWidth;

		internal bool ShowPaginator //no invokes for this
		{
			get
			{
				return State.SettingsSet?.DeviceSettings?.ShowPaginator == true;
			}
		}
		internal int PaginatorOffset
		{
			get
			{
				return State.SettingsSet?.DeviceSettings?.PaginatorOffset ?? 0;
			}
		}

		//do not call from ui thread
		//an UI thread command invoked from a Dispose or Value change notification, where a background thread is lock()-ing, will deadlock the UI thread
		//(like StatusMessage changing, it will hang the app if the user quits the search forcefully by exiting - the thread will hang trying to acquire the lock while StatusMessage is updating which invokes the command and acquires the UI thread)
		private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Only Add and Reset change the groups. Other collection actions leave
			// GroupedItemsSource and UngroupedItems as they are.
			if (_isGrouping)
				switch (e.Action)
				{
					case NotifyCollectionChangedAction.Add:
						foreach(ImageDataItem idi in e.NewItems!)
						{
							var groupKey = GetGroupKeyFor(idi);
							ImageDataItemGroup? group = null;
							lock (GroupedItemsSource)
							{
								group = GroupedItemsSource.FirstOrDefault(x => x.Order == groupKey.Order);
								if(group == null) //create group
								{
									// A new group is inserted before the first group with a
									// greater Order, which keeps GroupedItemsSource sorted
									// ascending by Order. The lock order here is
									// GroupedItemsSource first, then UngroupedItems, the same as
									// in the Reset branch.
									group = new ImageDataItemGroup(GroupedItemsSource, UngroupedItems)
									{
										Order = groupKey.Order,
										DateLabel = groupKey.Text
									};
									idi.GroupId = group.Order;
									//find insertion spot and position
									bool inserted = false;
									for (int i = 0; i < GroupedItemsSource.Count; i++)
									{
										// The loop keeps running after the insert. The inserted
										// flag stops a second insertion as the shifted groups are
										// visited.
										if (!inserted && GroupedItemsSource[i].Order > group.Order)
										{
											// The new group takes the first-item position of the
											// group it displaces. Its header goes one slot before
											// that, into the displaced group's header slot.
											int insertIndex = GroupedItemsSource[i].FromPosition;
											group.SetPosition(insertIndex);
											lock (UngroupedItems)
											{
												UngroupedItems.Insert(insertIndex - 1, group);
											}
											GroupedItemsSource.Insert(i, group);
											inserted = true;
										}
									}
									//if a position wasn't satisfied,
									//it means the group key order was greater than any group key order in the colllection
									if (!inserted)
									{
										// When appended, the header lands at index Count, so the
										// first item follows at Count+1. With 5 entries, the
										// header goes to 5 and FromPosition is 6.
										group.SetPosition(UngroupedItems.Count + 1);
										lock (UngroupedItems)
										{
											UngroupedItems.Add(group);
										}
										GroupedItemsSource.Add(group);
									}

									group.Add(idi);
								}
								else
								{
									idi.GroupId = group.Order;
									group.Add(idi);
								}
							}
						}
						break;
					case NotifyCollectionChangedAction.Reset: //searching new tags/new endpoint
						lock (GroupedItemsSource)
						{
							lock (UngroupedItems)
							{
								UngroupedItems.Clear();
							}
							GroupedItemsSource.Clear();
						}
						break;
				}
			if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Reset)
			{
				//important that the command itself checks the bounds under lock
				if (UpdateScrollViewer.CanExecute(null))
					UpdateScrollViewer.Execute(null);
				NotifyPaginatorUpdate();
			}
		}

		/// <summary>
		/// Maps the scroll offset to a range of item indices in Items, with an exclusive end. It
		/// can widen the range by extra rows on either side. Ungrouped example: offset 1000,
		/// thumbnail height 200, viewport 900 and 3 per row give rows 5 to ceil(1900/200)=10, so
		/// items 15 to (10+1)*3=33. The end is then clamped to Items.Count and the start to
		/// Count-1. Both are at least 0, so an empty list yields 0 and 0.
		/// </summary>
		public void GetVisibleItemsRange(out int firstVisibleItem, out int lastVisibleItem,
			out int itemsPerRow, int additionalRowsBeforeVisible = 0, int additionalRowsAfterVisible = 0)
		{

			var thumbnailSizes = State.VisualAdjuster!.GetAdjustedDisplay((1, 1), VisualContentType.Thumbnail, AdditionalOperation.None);
			itemsPerRow = State.VisualAdjuster!.GetAdjustedDisplayColumns((1, 1), VisualContentType.Thumbnail);

			int firstVisibleRow = (int)Math.Floor(ImageGridVerticalOffset / thumbnailSizes.Height) - additionalRowsBeforeVisible;
			int lastVisibleRow = (int)Math.Ceiling((ImageGridVerticalOffset + ImageGridViewportHeight) / thumbnailSizes.Height)
				+ additionalRowsAfterVisible;

			if (_isGrouping)
			{
				//quite tricky for height smaller than an item
				//alignment which picks up different grouped item's last items might create weird results
				lock (GroupedItemsSource)
				{
					// Each group adds its header height in pixels and ceil(Count/itemsPerRow)
					// rows; 7 items at 3 per row take 3 rows. The visible row is recomputed with
					// the header pixels removed, until the row count passes the first visible row.
					int currentRowIndex = 0;
					int currentPositiveOffset = 0;
					foreach (var group in GroupedItemsSource)
					{
						if (currentRowIndex > firstVisibleRow)
							break;
						currentPositiveOffset += group.HeaderHeight;
						currentRowIndex = currentRowIndex + (group.Count / itemsPerRow) + (group.Count % itemsPerRow == 0 ? 0 : 1);
						firstVisibleRow = (int)Math.Floor((ImageGridVerticalOffset - currentPositiveOffset) / thumbnailSizes.Height);
					}
					firstVisibleRow =
						-additionalRowsBeforeVisible + Math.Max(0, (int)Math.Floor((ImageGridVerticalOffset - currentPositiveOffset) / thumbnailSizes.Height));
					//virtualizingwrappanel probably doesn't handle negative values
					firstVisibleRow = Math.Max(0, firstVisibleRow);
					firstVisibleItem = firstVisibleRow * itemsPerRow;

					//realign row according to group positions
					int groupStartIndex = 0;
					foreach (var group in GroupedItemsSource)
					{
						if (firstVisibleItem < groupStartIndex + group.Count)
							break;
						// delta is the number of empty cells in a group's last row. With 7 items
						// and 3 per row that is 7%3=1, so delta is 2. The row-based index counts
						// those blanks, so they are subtracted. When the count divides evenly,
						// delta equals itemsPerRow and nothing is subtracted.
						int delta = itemsPerRow - (group.Count % itemsPerRow);
						if (delta > 0 && delta != itemsPerRow)
						{
							firstVisibleItem -= (delta);
						}
						groupStartIndex += group.Count;
					}
					firstVisibleItem = Math.Max(0, firstVisibleItem);

					currentRowIndex = 0;
					currentPositiveOffset = 0;
					foreach (var group in GroupedItemsSource)
					{
						if (currentRowIndex > lastVisibleRow)
							break;
						currentPositiveOffset += group.HeaderHeight;
						currentRowIndex = currentRowIndex + (group.Count / itemsPerRow) + (group.Count % itemsPerRow == 0 ? 0 : 1);
						lastVisibleRow = (int)Math.Floor((ImageGridVerticalOffset
							+ ImageGridViewportHeight - currentPositiveOffset) / thumbnailSizes.Height);
					}
					// The extra 1 row covers a partially visible bottom row.
					lastVisibleRow =
						1 + additionalRowsAfterVisible + Math.Max(0, (int)Math.Floor((ImageGridVerticalOffset
							+ ImageGridViewportHeight - currentPositiveOffset) / thumbnailSizes.Height));
					lastVisibleItem = lastVisibleRow * itemsPerRow;

					//realign row according to group positions
					groupStartIndex = 0;
					foreach (var group in GroupedItemsSource)
					{
						if (lastVisibleItem >= groupStartIndex + group.Count)
						{
							groupStartIndex += group.Count;
							int delta = itemsPerRow - (group.Count % itemsPerRow);
							if (delta > 0 && delta != itemsPerRow)
							{
								lastVisibleItem -= (delta);
							}
							continue;
						}
						// Extends the end to the end of its row inside the group it falls in, but
						// never past that group's last item.
						int groupDelta = (lastVisibleItem - groupStartIndex) % itemsPerRow;
						if (groupDelta == 0)
							break;
						lastVisibleItem = Math.Min(groupStartIndex + group.Count, lastVisibleItem + (itemsPerRow - Math.Abs(groupDelta)));
						break;
					}
				}
			}
			else
			{
				firstVisibleItem = firstVisibleRow * itemsPerRow;
				lastVisibleItem = (lastVisibleRow + 1) * itemsPerRow;
			}
			if (firstVisibleItem >= (Items?.Count ?? 0))
				firstVisibleItem = (Items?.Count ?? 0) - 1;
			if (lastVisibleItem >= (Items?.Count ?? 0)) //could almost be == Items.Count but this condition needs to match GetVisibleItemsRange within the command
				lastVisibleItem = (Items?.Count ?? 0);
			if (firstVisibleItem < 0)
				firstVisibleItem = 0;
			if (lastVisibleItem < 0)
				lastVisibleItem = 0;
		}


		//update visibility of each item
		/// <summary>Command for updating the scrollbar decoration after any change that was to the items collection or some items in the collection.</summary>
		public ICommand UpdateScrollViewer => updateScrollViewer!;
		private UpdateScrollViewerCommand? updateScrollViewer;

		/// <summary>
		/// Caches the last computed visible range and column count. It registers HasInterestIn with
		/// the interest manager so that thumbnails in that cached range count as wanted, and the
		/// finalizer unregisters it.
		/// </summary>
		private class UpdateScrollViewerCommand : Command<GalleryViewModel>
		{
			private int cachedFirstVisibleItem;
			private int cachedLastVisibleItem;
			private int cachedItemsPerRow;

			public UpdateScrollViewerCommand(GalleryViewModel forViewModel)
				: base(forViewModel)
			{
				viewModel._navigationEngine!.InterestManager.AddInterestTest(HasInterestIn);
			}
			~UpdateScrollViewerCommand()
			{
				viewModel._navigationEngine!.InterestManager.RemoveInterestTest(HasInterestIn);
			}

			public IEnumerable<BasicImageData> HasInterestIn()
			{
				if(viewModel.Items is null)
					return Enumerable.Empty<BasicImageData>();
				return viewModel.Items.Skip(cachedFirstVisibleItem).Take(cachedLastVisibleItem - cachedFirstVisibleItem)
					.Select(x => x.Thumbnail);
			}

			protected override bool CanExecute()
			{
				// Two extra rows before and after the visible area are included, so their
				// thumbnails are already wanted before they scroll into view.
				viewModel.GetVisibleItemsRange(out int firstVisibleItem, out int lastVisibleItem, out int itemsPerRow, 2, 2);

				//not all sizes have been set yet
				if (firstVisibleItem == 0 && lastVisibleItem == 0)
					return false;

				//when the grid has disconnected from the binding path, we need to keep an item in view somehow
				//and this is the only way to do it with extra invokes in place of bindings so we can't copy the source here, needs to be updated as firstdisplayeditemindex or something
				//when we go to the new viewmodel
				if (firstVisibleItem == cachedFirstVisibleItem && lastVisibleItem == cachedLastVisibleItem
					&& cachedItemsPerRow == itemsPerRow)
				{
					bool nothingIsEnabled = false;
					for(int i = firstVisibleItem; i < lastVisibleItem; i++)
					{
						if (viewModel.Items[i].Thumbnail.BitmapEnabled == false)
							nothingIsEnabled = true;
					}
					//if the last thing that happened was that the outside thumbnails were deactivated, activate them again before
					//exiting, just for a bit neater settling at the end
					if (!nothingIsEnabled)
						return false;
				}
				else
				{
					cachedFirstVisibleItem = firstVisibleItem;
					cachedLastVisibleItem = lastVisibleItem;
					cachedItemsPerRow = itemsPerRow;
					// A range reaching the end sets the index to Count. That makes
					// PaginatorProgress clamp to 100; for example, 50*100/49 is 102 before
					// clamping. PaginatorStatus then shows the last page.
					if (lastVisibleItem == viewModel.Items.Count)
					{
						viewModel.FirstDisplayedItemIndex = viewModel.Items.Count;
					}
					else if (firstVisibleItem < viewModel.Items.Count)
					{
						viewModel.FirstDisplayedItemIndex = firstVisibleItem;
					}
				}

				return base.CanExecute();
			}

			protected override void Execute()
			{
				//we can't use gallerysizeprocessors here because of contention when invoked from scroll position change due to it locking all items
				//but not updating their positions until after moving through all of them which causes a cpu block
				//for interest engine this works as well, the internal operations are all concurrent collections

				//use a variable because the cache is mutated when invoking canexecute so we can't copy from the cache after that
				int cachedFirstVisibleItem = this.cachedFirstVisibleItem;
				int cachedLastVisibleItem = this.cachedLastVisibleItem;
				int cachedItemsPerRow = this.cachedItemsPerRow;
				// Every thumbnail is re-evaluated against the current interests, not just those in
				// range.
				viewModel._navigationEngine!.InterestManager.UpdateEnabledBasedOnInterests(
					viewModel.Items?.Select(x => x.Thumbnail));

				if (viewModel._isGrouping)
				{
					// Finds the group that contains the first visible item and flips isTurn once
					// per group before it. Each group's checkerboard parity then continues from
					// the groups before it.
					int currentGroupStartIndex = 0;
					int currentGroupKey = viewModel.Items.Count > 0 ? viewModel.Items[0].GroupId : 0;
					bool isTurn = true;
					lock (viewModel.GroupedItemsSource)
					{
						for (int i = 0; i < viewModel.GroupedItemsSource.Count; i++)
						{
							if (currentGroupStartIndex + viewModel.GroupedItemsSource[i].Count < cachedFirstVisibleItem)
							{
								isTurn = !isTurn;
								currentGroupStartIndex += viewModel.GroupedItemsSource[i].Count;
								currentGroupKey = viewModel.GroupedItemsSource[i][0].GroupId;
							}
							else
							{
								if (currentGroupStartIndex >= viewModel.Items.Count)
									break;
								currentGroupKey = viewModel.Items[currentGroupStartIndex].GroupId;
								break;
							}
						}
					}
					for (int i = cachedFirstVisibleItem; i < cachedLastVisibleItem; i++)
					{
						if (currentGroupKey != viewModel.Items[i].GroupId)
						{
							isTurn = !isTurn;
							currentGroupKey = viewModel.Items[i].GroupId;
							currentGroupStartIndex = i;
						}
						// x is the row and y is the column, counted from the group's start. An odd
						// x+y is dark, and isTurn inverts that, so the pattern flips between
						// groups. For example, item 4 of a group with 3 per row is at row 1,
						// column 1, which is light unless isTurn inverts it.
						int x = (i - currentGroupStartIndex) / cachedItemsPerRow;
						int y = (i - currentGroupStartIndex) % cachedItemsPerRow;
						//in each group, the first item is black if isDark is negated
						bool isDark = (x + y) % 2 == 1;
						if (isTurn)
							isDark = !isDark;

						//though this field and some others only need to be set on the first touch,
						//it takes more memory and vm load to store additional state when this method only performs coords
						//based transformations to adjust the colors which are linear
						if(viewModel.Items[i].BackHighlight != isDark)
							viewModel.Items[i].BackHighlight = isDark;

						bool marginLeft = y != 0;
						// Grouped rows always get a top margin. In the ungrouped grid, only rows
						// after the first one do.
						bool marginTop = true;

						bool marginRight = y != cachedItemsPerRow - 1;
						bool marginBottom = true;
						if (viewModel.Items[i].MarginFlags.Item1 != marginLeft
							|| viewModel.Items[i].MarginFlags.Item2 != marginTop
							|| viewModel.Items[i].MarginFlags.Item3 != marginRight
							|| viewModel.Items[i].MarginFlags.Item4 != marginBottom)
							viewModel.Items[i].MarginFlags = (marginLeft, marginTop, marginRight, marginBottom);
					}
				}
				else
				{
					for (int i = cachedFirstVisibleItem; i < cachedLastVisibleItem; i++)
					{
						int x = i / cachedItemsPerRow;
						int y = i % cachedItemsPerRow;
						bool isDark = (x + y) % 2 == 1;

						//though this field and some others only need to be set on the first touch, it takes more memory
						//and vm load to store additional state when this method only performs coords
						//based transformations to adjust the colors
						if(viewModel.Items[i].BackHighlight != isDark)
							viewModel.Items[i].BackHighlight = isDark;

						bool marginLeft = y != 0;
						bool marginTop = x != 0;

						bool marginRight = y != cachedItemsPerRow - 1;
						bool marginBottom = true;
						if (viewModel.Items[i].MarginFlags.Item1 != marginLeft
							|| viewModel.Items[i].MarginFlags.Item2 != marginTop
							|| viewModel.Items[i].MarginFlags.Item3 != marginRight
							|| viewModel.Items[i].MarginFlags.Item4 != marginBottom)
							viewModel.Items[i].MarginFlags = (marginLeft, marginTop, marginRight, marginBottom);
					}
				}

				// StatusMessage depends on whether the last item is of interest, so it is
				// refreshed after interests change.
				viewModel.NotifyInterestsHaveBeenUpdated();
			}
		}

		#region In-App Billing Events
		private void IAPManager_PropertyChanged(object? sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case nameof(IAPManager.IsAdFree):
					OnPropertyChanged(nameof(IsAdFree));
					break;
			}
		}
		#endregion

		#region Settings service and other internal services
		private void ApplicationEngine_PropertyChanged(object? sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case nameof(State.ApplicationEngine.ApplicationMode):
					var mode = State.ApplicationEngine!.ApplicationMode;
					// Each mode's own button is hidden and the other mode's button is shown.
					// Batch-only actions show only in batch download mode.
					ActionStandardModeIsVisible = mode != ApplicationMode.StandardMode;
					ActionBatchDownloadModeIsVisible = mode != ApplicationMode.BatchDownloadMode;
					ActionSetTagsIsVisible = mode == ApplicationMode.StandardMode;
					ActionSettingsIsVisible = mode == ApplicationMode.StandardMode;
					ActionDownloadAllHighlightedIsVisible = mode == ApplicationMode.BatchDownloadMode;
					ActionCheckActiveDownloadsIsVisible = mode == ApplicationMode.BatchDownloadMode;
					ActionCancelIsVisible = mode != ApplicationMode.StandardMode;
					break;
			}
		}
		#endregion

		#region Navigation Engine Events
		private void NavigationEngine_PropertyChanged(object? sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case nameof(Services.NavigationEngine.BooruProfile):
					Title = _navigationEngine!.BooruProfile?.Name ?? "No booru profile available";
					break;
				case nameof(Services.NavigationEngine.Status):
					// The busy indicator shows only for a running engine with no items. The flag
					// guard keeps the one-shot handler from being subscribed twice.
					if (_navigationEngine!.Status == EngineStatusCode.Running && _navigationEngine.Items.Count == 0)
					{
						//show background looking contents since this is the first page of a new dataset
						if (!BackgroundWorkingIsVisible)
						{
							BackgroundWorkingIsVisible = true;
							//hide background looking contents as soon as the first item is loaded
							_navigationEngine.Items.CollectionChanged += Items_NotEmptyAnymore;
						}
					}
					break;
				case nameof(Services.NavigationEngine.StatusMessage):
					OnPropertyChanged(nameof(HasStatusMessage));
					OnPropertyChanged(nameof(StatusMessage));
					break;
				case nameof(Services.NavigationEngine.FinishedSearch):
					NotifyPaginatorUpdate();
					break;
			}
		}
		#endregion

		#region API Service events
		private void ApiService_PropertyChanged(object? sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case nameof(ApiService.UserInfo):
					// The notification is raised through Marshaller, not on the thread that raised
					// the service event.
					Marshaller.MarshalTask(() =>
					{
						OnPropertyChanged(nameof(UserInfo));
					});
					break;
			}
		}

		#endregion

		#region Scrollviewer status and invokes involving
		/// <summary>Invoke all status properties to be updated and notified to the UI.</summary>
		private void NotifyPaginatorUpdate()
		{
			OnPropertyChanged(nameof(PaginatorProgress));
			OnPropertyChanged(nameof(PaginatorRemaining));
			OnPropertyChanged(nameof(PaginatorStatus));
		}
		private int FirstDisplayedItemIndex
		{
			get
			{
				return __firstDisplayedItemIndex;
			}
			set
			{
				if (SetProperty(ref __firstDisplayedItemIndex, value))
					NotifyPaginatorUpdate();
			}
		}
		private int __firstDisplayedItemIndex;

		public int PaginatorProgress
		{
			get
			{
				int itemsCount = Items.Count;
				// Integer division. Index 24 of 50 items gives 24*100/49=48. With 0 or 1 items,
				// progress is 100.
				if (itemsCount > 1)
					return Math.Clamp(FirstDisplayedItemIndex * 100 / (itemsCount - 1), 0, 100);
				return 100;
			}
		}

		public int PaginatorRemaining
		{
			get
			{
				// Always the complement of PaginatorProgress, 0 to 100.
				return Math.Clamp((100 - PaginatorProgress), 0, 100);
			}
		}

		/// <summary>Displayed most recent page number equals <see cref="Items" />.Last().PageNumber;
		/// Displayed first visible page number equals Items[(<see cref="FirstDisplayedItemIndex"/>]).PageNumber</summary>
		public string PaginatorStatus
		{
			get
			{
				// Page numbers are shown 1-based. With no items, this renders "Page 1/0", followed
				// by "+" while the search is unfinished. An index outside Items falls back to the
				// last page.
				int itemPageNumber = 0;
				int lastItemPageNumber = -1;
				if (Items.Count > 0)
				{
					//don't acquire lock when possible to avoid deadlocks with the ui as invoke target
					lock (Items)
					{
						if (Items.Count > 0)
						{
							lastItemPageNumber = Items[Items.Count - 1].PageNumber;
							if (FirstDisplayedItemIndex >= 0 && FirstDisplayedItemIndex < Items.Count)
							{
								itemPageNumber = Items[FirstDisplayedItemIndex].PageNumber;
							}
							else
							{
								itemPageNumber = lastItemPageNumber;
							}
						}
					}
				}
				return $"Page {itemPageNumber + 1}/{lastItemPageNumber + 1}{(_navigationEngine!.FinishedSearch ? "" : "+")}";
			}
		}
		#endregion

		#region Status Message Updates
		public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);
		public string StatusMessage
		{
			get
			{
				// While items exist, the engine message is shown only when the last item's
				// thumbnail is of interest. When Items is empty, it is always shown.
				if (Items.Count != 0)
				{
					var lastItem = Items?.LastOrDefault();
					if (lastItem == null || !_navigationEngine!.InterestManager.ThereIsInterestIn(lastItem.Thumbnail))
						return string.Empty;
				}
				return _navigationEngine!.StatusMessage; //will never be null here, the navigationengine property is a string initialized to string.Empty
			}
		}

		public void NotifyInterestsHaveBeenUpdated()
		{
			OnPropertyChanged(nameof(HasStatusMessage));
			OnPropertyChanged(nameof(StatusMessage));
		}
		#endregion

		#region Download Progress
		private void DownloadsSummary_PropertyChanged(object? sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case nameof(DownloadManager.DownloadsSummary.ShortestSummaryText):
					OnPropertyChanged(nameof(DownloadsShortestSummaryText));
					break;
				case nameof(DownloadManager.DownloadsSummary.ShortSummaryText):
					OnPropertyChanged(nameof(DownloadsShortSummaryText));
					break;
				case nameof(DownloadManager.DownloadsSummary.SummaryText):
					OnPropertyChanged(nameof(DownloadsSummaryText));
					break;
				case nameof(DownloadManager.DownloadsSummary.DownloadTextIsVisible):
					OnPropertyChanged(nameof(ActionSecondaryCheckActiveDownloadsIsVisible));
					break;
			}
		}
		#endregion

		#region Local Search Events and Methods

		/// <summary>
		/// Unsubscribes on the first change of any kind, so the indicator hides once.
		/// </summary>
		private void Items_NotEmptyAnymore(object? sender, NotifyCollectionChangedEventArgs e)
		{
			_navigationEngine!.Items.CollectionChanged -= Items_NotEmptyAnymore;
			BackgroundWorkingIsVisible = false;
		}
		#endregion
	}
}
