/*
 * Backs a single-post viewer by holding the item list taken from a NavigationContext, the selected
 * index, and bindable state for a flip view, a zoom scroll viewer, a paginator and a short
 * operation message. A selection change goes through SelectedIndex, which refreshes the cached
 * SelectedItem, the favorite and download button states and the paginator properties, then runs
 * UpdateFlipView so the navigation engine's InterestManager can enable or disable bitmaps.
 * ZoomCommand turns a tap position and the flip viewer's layout size into zoom bounds, margins and
 * offsets, and UpdateZoomFactors and UpdateZoomLayoutSizes reuse its estimates. The download,
 * favorite, share and clipboard commands act on the selected item and report through
 * SetOperationMessage, whose generation number lets a newer message replace an older one. The
 * internal Activate overload must run first, because the commands and the engine-backed properties
 * read the navigation context it stores.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Helpers;
using DalbeNia.BooruClient.Models.Settings;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Models;
using DalbeNia.Helpers;
using DalbeNia.Models;
using DalbeNia.Services;
using Newtonsoft.Json;
using BooruNav.Enums;
using BooruNav.Models;
using BooruNav.Models.ApiService;
using BooruNav.Models.Settings;
using BooruNav.Services;
using static BooruNav.Services.DeviceResourcesManager;
using Xamarin.Essentials;

namespace BooruNav.ViewModels
{
	public class PostViewModel : ObservableViewModel
	{
		private NavigationContext _navigationContext;
		/// <summary>
		/// Cached Items[selectedIndex], refreshed by UpdateCachedSelectedItem. Null means either
		/// not yet computed or an index outside Items, and in both cases the SelectedItem getter
		/// recomputes it on the next read.
		/// </summary>
		private ImageDataItem cachedSelectedItem = null;
		/// <summary>
		/// The four margins placed around the zoomed image. ZoomCommand always stores them as
		/// (horizontalMargin, verticalMargin, horizontalMargin, verticalMargin), so each central
		/// value equals the outer value on the same axis.
		/// </summary>
		private (double horizontal, double vertical, double centralVertical, double centralHorizontal) zoomMargins = (0, 0, 0, 0);
		private bool displayMenuOverlays = false;
		private bool isFavorited = false;
		private double zoomTextLayoutWidth = 0;
		private double zoomTextLayoutHeight = 0;
		private double zoomLayoutWidth = 0;
		private double zoomLayoutHeight = 0;
		private double zoomHorizontalOffset = 0;
		private double zoomVerticalOffset = 0;
		private ImageDataItem zoomImageDataItem = null;
		private ObservableCollection<ImageDataItem> items = null;
		private UpdateFlipViewCommand updateFlipView;
		private ZoomCommand zoom;
		private DownloadCommand download;
		private FavoriteCommand favorite;
		private ShareLinkCommand shareLink;
		private CopyLinkToClipboardCommand copyLinkToClipboard;
		private OperationMessageColorOption _operationMessageColor;
		internal PlaybackState _playbackState;

		/// <summary>
		/// Drives the dotted message animation in nine steps of 250 ms each. Each Start call
		/// returns a new generation number, and SetOperationMessage compares against that number so
		/// that an older message never clears a newer one.
		/// </summary>
		private AnimationState _actionMessageAnimationState = new AnimationState { StepDuration = TimeSpan.FromMilliseconds(250), StepsCount = 9 };
		private DateTime lastTimeZoomStateChanged = DateTime.Now;

		/// <summary>
		/// Public field, reset to the current time only when SelectedIndex actually changes value.
		/// </summary>
		public DateTime lastTimeSelectedItemChanged = DateTime.Now;
		private bool downloadButtonIsEnabled = true;
		/// <summary>
		/// Read once at construction. After that, the SelectedIndex setter can only switch it on,
		/// and it does so only while favorites can be synced.
		/// </summary>
		private bool favoriteButtonIsEnabled = State.ApiService.CanSyncFavorites;
		private bool actionBarIsVisible = true;
		/// <summary>
		/// Placeholder bounds that ZoomCommand replaces with per-image estimates. The ZoomFactor
		/// setter clamps to the current values.
		/// </summary>
		private double minimumZoomFactor = 0.1;
		private double maximumZoomFactor = 5;
		private double zoomFactor = 2;
		/// <summary>
		/// -1 means nothing is selected yet. The SelectedIndex setter ignores negative values, so
		/// only UpdateCachedSelectedItem(ImageDataItem) writes -1 into this field, and only
		/// briefly.
		/// </summary>
		private int selectedIndex = -1;
		private string _operationMessage = string.Empty;
		/// <summary>
		/// -1 while no message is shown; otherwise it holds the animation generation that owns the
		/// current message.
		/// </summary>
		private int _operationMessageGen = -1;
		private OperationMessageIconOption _operationMessageIcon = OperationMessageIconOption.Download;

		public PostViewModel()
		{
			Kind = "p";
		}

		/// <summary>
		/// The engine and profile accessors below read through _navigationContext, so they throw
		/// NullReferenceException before Activate stores the context or after Dispose clears it.
		/// </summary>
		internal NavigationContext NavigationContext { get => _navigationContext; }
		private NavigationEngine _navigationEngine { get => _navigationContext.Engine; }
		private BooruProfile _booruProfile { get => _navigationContext.BooruProfile; }

		/// <summary>
		/// Cancels the running animation and writes the backing field directly. Because of that, no
		/// OperationMessage or HasOperationMessage notification is raised here; only the colour,
		/// the icon and the generation (-1) are announced.
		/// </summary>
		private void ClearOperationMessage()
		{
			_actionMessageAnimationState.Cancel();
			_operationMessage = string.Empty;
			SetOperationDisplay(OperationMessageIconOption.None, OperationMessageColorOption.White, -1);
		}

		/// <summary>
		/// Starts a new generation. Without animation, it shows the text unchanged and waits for
		/// this generation's last step. With animation, it appends one to three dots that cycle
		/// with the step. Callers in the commands do not await this method, which is why the
		/// generation checks at the end matter.
		/// </summary>
		private async Task SetOperationMessage(string message, OperationMessageIconOption icon, OperationMessageColorOption color, bool animate = true)
		{
			int gen = _actionMessageAnimationState.Start();
			if (!animate)
			{
				OperationMessage = message;
				SetOperationDisplay(icon, color, gen);
				// Waits only for the final step of this generation, so the plain message stays up
				// for the animation's full duration before it is cleared below.
				await (_actionMessageAnimationState?.LastStepAsync(gen));
			}
			else
			{
				// The first frame always has one dot; the loop below then rewrites the dots at
				// each step.
				OperationMessage = message + ".";
				SetOperationDisplay(icon, color, gen);
				while (await (_actionMessageAnimationState?.NextStepAsync(gen)))
				{
                    // The dot count is CurrentStep % 3 + 1. Steps 0, 1 and 2 give one, two and
                    // three dots, and step 4 gives two again. The capacity message.Length + 3 fits
                    // the longest frame.
                    Marshaller.MarshalTask(()=> OperationMessage = new StringBuilder(message, message.Length + 3).Append('.', ( _actionMessageAnimationState?.CurrentStep ?? 0 ) % 3 + 1 ).ToString());
                }
			}
			//REMARK: The last step invokes an event that may delete the entire view model!
			if (_actionMessageAnimationState?.Generation == gen)
			{
				// The generation is checked once before marshalling and again inside the action,
				// because another SetOperationMessage call can start a newer message before the
				// marshalled code runs. The null-conditional checks cover Dispose having set the
				// animation state to null.
				Marshaller.MarshalTask(()=>
				{
					if (_actionMessageAnimationState?.Generation == gen)
					{
						OperationMessage = string.Empty;
					}
				});
			}
		}

		/// <summary>
		/// The colour, icon and generation properties have plain private setters that raise no
		/// notifications, so this method assigns all three and then raises the three notifications
		/// together.
		/// </summary>
		private void SetOperationDisplay(OperationMessageIconOption icon, OperationMessageColorOption color, int gen)
		{
			OperationMessageColor = color;
			OperationMessageIcon = icon;
			OperationMessageGen = gen;
			OnPropertyChanged("OperationMessageColor");
			OnPropertyChanged("OperationMessageIcon");
			OnPropertyChanged("OperationMessageGen");
		}

		public override void OnNavigatedTo()
		{
			//REMARK: "Apply" bindings for restored object
			State.IAPManager.PropertyChanged += IAPManager_PropertyChanged;

			// The handlers are attached in OnNavigatedTo and detached in OnNavigatedFrom, so the
			// shared managers only call into this instance while it is the shown page.
			DownloadManager.DownloadsSummary.PropertyChanged += DownloadsSummary_PropertyChanged;
			base.OnNavigatedTo();
			// Replays one synthetic change for each summary text, after base.OnNavigatedTo, so
			// that bindings read values that may have changed while the handler was detached.
			DownloadsSummary_PropertyChanged(this, new PropertyChangedEventArgs(nameof(DownloadManager.DownloadsSummary.SummaryText)));
			DownloadsSummary_PropertyChanged(this, new PropertyChangedEventArgs(nameof(DownloadManager.DownloadsSummary.ShortSummaryText)));
			DownloadsSummary_PropertyChanged(this, new PropertyChangedEventArgs(nameof(DownloadManager.DownloadsSummary.ShortestSummaryText)));
			DownloadsSummary_PropertyChanged(this, new PropertyChangedEventArgs(nameof(DownloadManager.DownloadsSummary.DownloadTextIsVisible)));
		}

		public override void OnNavigatedFrom()
		{
			// Mirrors the subscriptions made in OnNavigatedTo; the two must stay paired.
			State.IAPManager.PropertyChanged -= IAPManager_PropertyChanged;
			DownloadManager.DownloadsSummary.PropertyChanged -= DownloadsSummary_PropertyChanged;
			base.OnNavigatedFrom();
		}

		private protected override void Dispose(bool disposing)
		{
			// The commands are disposed before the navigation context because the Dispose methods
			// of UpdateFlipViewCommand and ZoomCommand read viewModel._navigationEngine to
			// unregister their interest tests. The context itself is disposed only on the
			// disposing path, never from the finalizer.
			if (disposed)
			{
				return;
			}
			items = null;

			cachedSelectedItem = null;
            _actionMessageAnimationState = null;
			GCHelper.DisposeAndSetNull(ref updateFlipView);
			GCHelper.DisposeAndSetNull(ref zoom);
			GCHelper.DisposeAndSetNull(ref download);
			GCHelper.DisposeAndSetNull(ref favorite);
			GCHelper.DisposeAndSetNull(ref shareLink);
			GCHelper.DisposeAndSetNull(ref copyLinkToClipboard);
			if (disposing) GCHelper.DisposeAndSetNull(ref _navigationContext);

            base.Dispose(disposing);
		}

		~PostViewModel()
		{
			// The finalizer path skips disposing the navigation context, as noted above.
			Dispose(false);
		}

		private void UpdateCachedSelectedItem()
		{
			// Recomputes the item from selectedIndex and Items, and raises SelectedItem only when
			// the reference changes. An index of -1, an index past the end, or null Items all give
			// null.
			ImageDataItem previousSelectedItem = cachedSelectedItem;
			if (selectedIndex >= 0 && Items != null && selectedIndex < Items.Count)
			{
				cachedSelectedItem = Items[selectedIndex];
			}
			else
			{
				cachedSelectedItem = null;
			}
			if (!ReferenceEquals(previousSelectedItem, cachedSelectedItem))
			{
				OnPropertyChanged(nameof(SelectedItem));
			}
		}

		private void UpdateCachedSelectedItem(ImageDataItem itemToSelect)
		{
			// If an index is already set, for example restored through the "si" JSON property, the
			// field is reset to -1 and the same value is then assigned through the setter. That
			// makes SetProperty see a change, so the full selection refresh runs.
			if (selectedIndex >= 0)
			{
				int swapIndex = selectedIndex;
				selectedIndex = -1;
				SelectedIndex = swapIndex;
				return;
			}

			// Selects the item's position in Items. IndexOf returns -1 for a missing item, and
			// Math.Max turns that into 0, so the first post is shown instead. Items must not be
			// null when this line runs.
			SelectedIndex = Math.Max(Items.IndexOf(itemToSelect), 0);
		}

		#region ImplementedProperties

		public ImageDataItem SelectedItem
		{
			get
			{
				// While the index is invalid, the cache stays null and every read repeats this
				// lookup.
				if (cachedSelectedItem == null)
				{
					UpdateCachedSelectedItem();
				}
				return cachedSelectedItem;
			}
		}

		public (double horizontal, double vertical, double centralVertical, double centralHorizontal) ZoomMargins
		{
			get => zoomMargins;
			set => SetProperty(ref zoomMargins, value);
		}

		/// <summary>
		/// The flip viewer's size as reported by the view. These are plain auto properties with no
		/// notification, and ZoomCommand reads them as the screen size.
		/// </summary>
		public double FlipViewerLayoutHeight { get; set; }

		public double FlipViewerLayoutWidth { get; set; }

		public bool DisplayMenuOverlays
		{
			get => displayMenuOverlays;
			set => SetProperty(ref displayMenuOverlays, value);
		}

		public bool DownloadButtonIsEnabled
		{
			get => downloadButtonIsEnabled;
			set => SetProperty(ref downloadButtonIsEnabled, value);
		}

		public bool FavoriteButtonIsEnabled
		{
			get => favoriteButtonIsEnabled;
			set => SetProperty(ref favoriteButtonIsEnabled, value);
		}

		public bool IsFavorited
		{
			get => isFavorited;
			set => SetProperty(ref isFavorited, value);
		}

		public bool ActionBarIsVisible
		{
			get => actionBarIsVisible;
			set => SetProperty(ref actionBarIsVisible, value);
		}

		/// <summary>
		/// Width of the container element for the zoom image text items
		/// </summary>
		public double ZoomTextLayoutWidth
		{
			// This setter and the three layout setters below always notify, even when the value is
			// unchanged.
			get => zoomTextLayoutWidth;
			set
			{
				zoomTextLayoutWidth = value;
				OnPropertyChanged("ZoomTextLayoutWidth");
			}
		}

		/// <summary>
		/// Height of the container element for the zoom image text items
		/// </summary>
		public double ZoomTextLayoutHeight
		{
			get => zoomTextLayoutHeight;
			set
			{
				zoomTextLayoutHeight = value;
				OnPropertyChanged("ZoomTextLayoutHeight");
			}
		}

		/// <summary>
		/// Width of the zoom image layout
		/// </summary>
		public double ZoomLayoutWidth
		{
			get => zoomLayoutWidth;
			set
			{
				// Also notifies ZoomLayoutWidthWithMargins. The ZoomMargins setter does not, so
				// margins must be assigned before this width, as ZoomCommand.Execute does.
				zoomLayoutWidth = value;
				OnPropertyChanged("ZoomLayoutWidth");
				OnPropertyChanged("ZoomLayoutWidthWithMargins");
			}
		}

		/// <summary>
		/// Height of the zoom image layout
		/// </summary>
		public double ZoomLayoutHeight
		{
			get => zoomLayoutHeight;
			set
			{
				zoomLayoutHeight = value;
				OnPropertyChanged("ZoomLayoutHeight");
				OnPropertyChanged("ZoomLayoutHeightWithMargins");
			}
		}

		public double ZoomLayoutWidthWithMargins
		{
			// The layout width plus both horizontal margins. For example, a width of 1000 with
			// margins of 50 and 50 gives 1100.
			get => zoomLayoutWidth + ZoomMargins.horizontal + ZoomMargins.centralHorizontal;
		}

		public double ZoomLayoutHeightWithMargins
		{
			get => zoomLayoutHeight + ZoomMargins.vertical + ZoomMargins.centralVertical;
		}

		/// <summary>
		/// Coordinates and zoom factor for the zoomed in image
		/// </summary>
		public (double x, double y, double zoom) ZoomView
		{
			get => (ZoomHorizontalOffset, ZoomVerticalOffset, ZoomFactor);
			set
			{
				// Writes the three fields directly, so the zoom factor is not clamped here. It
				// raises a single ZoomView notification, and only when at least one component
				// differs; it raises no separate ZoomFactor or offset notifications.
				bool notify = zoomHorizontalOffset != value.x
					|| zoomVerticalOffset != value.y
					|| zoomFactor != value.zoom;
				zoomHorizontalOffset = value.x;
				zoomVerticalOffset = value.y;
				zoomFactor = value.zoom;
				if (notify)
				{
					OnPropertyChanged("ZoomView");
				}
			}
		}

		/// <summary>
		/// Update the zoom factor estimates, usually when the application is resized.
		/// </summary>
		public void UpdateZoomFactors(ImageDataItem imageDataItem, bool scaleOldMargins = true, bool scaleOldPosition = true)
		{
			// Reads the ZoomCommand's parameter, meaning its tap position and action bar height.
			// The out variable zoomMargins shadows the field, so the scaling below applies to the
			// newly estimated margins.
			zoom.EstimateZoomFactors(imageDataItem, out double minZoomFactor, out double defaultZoomFactor, out double maxZoomFactor, out (double horizontal, double vertical, double centralVertical, double centralHorizontal) zoomMargins);
			// The ratio between the current factor and the new default. For example, a current
			// factor of 2 with a new default of 1.6 gives 1.25, and the margins and offsets are
			// then multiplied by 1.25.
			double relativeZoomChange = ZoomFactor / defaultZoomFactor;

			MinimumZoomFactor = minZoomFactor;
			MaximumZoomFactor = maxZoomFactor;
			if (scaleOldMargins)
			{
				zoomMargins.vertical *= relativeZoomChange;
				zoomMargins.centralHorizontal *= relativeZoomChange;
				zoomMargins.horizontal *= relativeZoomChange;
				zoomMargins.centralVertical *= relativeZoomChange;
			}
			ZoomMargins = zoomMargins;

			// Clamps the current factor into the new bounds. If the clamped value equals the
			// current factor, the layout sizes are left as they are.
			UpdateZoomLayoutSizes(zoomFactor);
			if (scaleOldPosition)
			{
				ZoomView = (ZoomHorizontalOffset * relativeZoomChange, ZoomVerticalOffset * relativeZoomChange, zoomFactor);
			}
		}

		public void UpdateZoomLayoutSizes(double setZoomFactor)
		{
			// If MinimumZoomFactor is greater than MaximumZoomFactor, the minimum wins. Example:
			// with bounds 0.2 and 1.6, a request for 3 becomes 1.6.
			setZoomFactor = Math.Max(MinimumZoomFactor, Math.Min(MaximumZoomFactor, setZoomFactor));

			if (ZoomFactor == setZoomFactor)
			{
				return;
			}

			// With no zoomed item, the estimate returns zero for all four sizes.
			zoom.EstimateZoomLayoutsDimensions(setZoomFactor, MinimumZoomFactor, ZoomImageDataItem, out double zoomLayoutWidth, out double zoomLayoutHeight, out double zoomTextLayoutWidth, out double zoomTextLayoutHeight);
			ZoomLayoutWidth = zoomLayoutWidth;
			ZoomLayoutHeight = zoomLayoutHeight;
			ZoomTextLayoutWidth = zoomTextLayoutWidth;
			ZoomTextLayoutHeight = zoomTextLayoutHeight;
			// Assigned last, and through the clamping setter, which also raises the ZoomView
			// notification.
			ZoomFactor = setZoomFactor;
		}

		public double MinimumZoomFactor
		{
			get => minimumZoomFactor;
			set
			{
				// Changing either bound does not re-clamp the current ZoomFactor; only the next
				// ZoomFactor assignment uses the new bound.
				minimumZoomFactor = value;
				OnPropertyChanged("MinimumZoomFactor");
			}
		}

		public double MaximumZoomFactor
		{
			get => maximumZoomFactor;
			set
			{
				maximumZoomFactor = value;
				OnPropertyChanged("MaximumZoomFactor");
			}
		}

		/// <summary>
		/// The current zoom factor, as determined in the Zoom command
		/// </summary>
		public double ZoomFactor
		{
			get => zoomFactor;
			set
			{
				// Example: with bounds 0.5 and 4, a value of 6 is stored as 4 and a value of 0.1
				// as 0.5. Both notifications are raised even when the stored value does not
				// change.
				if (value < minimumZoomFactor)
				{
					zoomFactor = minimumZoomFactor;
				}
				else if (value > maximumZoomFactor)
				{
					zoomFactor = maximumZoomFactor;
				}
				else
				{
					zoomFactor = value;
				}
				OnPropertyChanged("ZoomFactor");
				OnPropertyChanged("ZoomView");
			}
		}

		/// <summary>
		/// Horizontal position of the zoomed in image, as determined in the Zoom command
		/// </summary>
		public double ZoomHorizontalOffset
		{
			// No clamping is done here; FitZoomViewToLimits keeps the offsets within the
			// scrollable range.
			get => zoomHorizontalOffset;
			set
			{
				zoomHorizontalOffset = value;
				OnPropertyChanged("ZoomHorizontalOffset");
				OnPropertyChanged("ZoomView");
			}
		}

		/// <summary>
		/// Vertical position of the zoomed in image, as determined in the Zoom command
		/// </summary>
		public double ZoomVerticalOffset
		{
			get => zoomVerticalOffset;
			set
			{
				zoomVerticalOffset = value;
				OnPropertyChanged("ZoomVerticalOffset");
				OnPropertyChanged("ZoomView");
			}
		}

		/// <summary>
		/// Image the ZoomScrollViewer is zooming on, as determined in the Zoom command
		/// </summary>
		public ImageDataItem ZoomImageDataItem
		{
			get => zoomImageDataItem;
			private set
			{
				// A non-null item means zoom mode. The flip viewer and the zoom viewer switch
				// visibility together. ShowPaginator is re-announced because ZoomCommand changes
				// ActionBarIsVisible just before calling this setter.
				if (SetProperty(ref zoomImageDataItem, value))
				{
					OnPropertyChanged("FlipViewerIsVisible");
					OnPropertyChanged("ZoomScrollViewerIsVisible");
					OnPropertyChanged("ShowPaginator");
				}
			}
		}

		public bool ZoomScrollViewerIsVisible
		{
			get => zoomImageDataItem != null;
		}

		internal bool FlipViewerIsSynchronized { get; set; }

		public bool FlipViewerIsVisible
		{
			get => zoomImageDataItem == null;
		}

		/// <summary>
		/// The index of the currently selected item.
		/// This is used to communicate the selected index between the FlipView and the ListView.
		/// </summary>
		[JsonProperty("si")]
		public int SelectedIndex
		{
			get => selectedIndex;
			set
			{
				// Negative values are dropped without any refresh.
				if (value < 0)
				{
					return;
				}

				// If the value is unchanged, the cache and the timestamp stay as they are, but the
				// refresh below still runs whenever an item is selected.
				if (SetProperty(ref selectedIndex, value))
				{
					UpdateCachedSelectedItem();
					lastTimeSelectedItemChanged = DateTime.Now;
				}
				if (SelectedItem != null)
				{
					if (State.ApiService.CanSyncFavorites)
					{ //Updates favorite button
						FavoriteButtonIsEnabled = true;
						IsFavorited = State.ApiService.HadAlreadyBeenFavorited(SelectedItem);
					}

					// Disables the button for posts that are already queued or downloaded, and
					// enables it again for any other post.
					DownloadButtonIsEnabled = !DownloadManager.HadAlreadyBeenQueuedOrDownloaded(SelectedItem);

					// Also clears any operation message, so moving to another post removes a
					// pending message from the previous one.
					NotifyPaginatorUpdate();

					// CanExecute returns false when the visible range is unchanged and every
					// bitmap in it is already enabled, so repeated selections of the same index
					// cost little.
					if (UpdateFlipView.CanExecute(null))
					{
						UpdateFlipView.Execute(null);
					}
				}
			}
		}

		public ObservableCollection<ImageDataItem> Items
		{
			get => items;
			// Setting Items does not refresh cachedSelectedItem. Activate calls
			// UpdateCachedSelectedItem right after assigning it.
			set => SetProperty(ref items, value);
		}

		#endregion

		#region OverridenMethods
		public override bool Activate<T>(Func<T, bool> activationSuccessful, Action activationFailed = null)
		{
			// Callers must use the internal overload that takes a NavigationContext.
			throw new NotSupportedException("This view model does not accept parameterless navigation.");
		}

		internal bool Activate<T>(NavigationContext navigationContext, Func<T, bool> onSuccess, Action onFailure = null) where T : ObservableViewModel
		{
			// The order of these steps matters. The context must be stored first, because
			// _navigationEngine reads it. The commands must exist before Items and the selection
			// are set, because the SelectedIndex setter runs UpdateFlipView. The command
			// constructors register interest tests with the engine's InterestManager.
			_navigationContext = navigationContext;
			// Paired with NotifyAsDereferenced in Deactivate.
			_navigationEngine.NotifyAsReferenced();
			updateFlipView = new UpdateFlipViewCommand(this);
			zoom = new ZoomCommand(this);
			download = new DownloadCommand(this);
			favorite = new FavoriteCommand(this);
			shareLink = new ShareLinkCommand(this);
			copyLinkToClipboard = new CopyLinkToClipboardCommand(this);
			DisplayMenuOverlays = true;
            Items = _navigationContext.ContextItems;
			UpdateCachedSelectedItem(_navigationContext.SelectedItem);
			// A second attempt after the selection refresh. It does nothing unless the visible
			// range changed or some bitmap in that range is still disabled.
			if (UpdateFlipView.CanExecute(null))
			{
				UpdateFlipView.Execute(null);
			}
			return base.Activate(onSuccess, onFailure);
		}

		public override void Deactivate()
		{
			// Releases the reference taken by Activate.
			_navigationEngine.NotifyAsDereferenced();
			base.Deactivate();
		}
		#endregion OverridenMethods

		#region NewMethods
		public void FitZoomViewToLimits(double maximumHorizontalOffset, double maximumVerticalOffset)
		{
			// Clamps the offsets into the range from 0 to the maximum, writing the fields directly
			// without notification. Example: with a maximum of 900, an offset of 1200 becomes 900
			// and -30 becomes 0. A negative maximum gives 0.
			zoomHorizontalOffset = Math.Max(0, Math.Min(zoomHorizontalOffset, maximumHorizontalOffset));
			zoomVerticalOffset = Math.Max(0, Math.Min(zoomVerticalOffset, maximumVerticalOffset));
		}

		/// <summary>
		/// Determines which items are visible, with the possibility to give initial and end steps of tolerance
		/// </summary>
		public void GetVisibleItemsRange(out int firstVisibleItem, out int lastVisibleItem, int additionalItemsBeforeVisible = 0, int additionalItemsAfterVisible = 0)
		{
			// Produces the half-open range [first, last) around selectedIndex, widened by the
			// extra counts and clamped to the range 0 to Items.Count. Example: index 5, two extra
			// before, three after and 7 items gives first 3 and last 7 (9 clamped). With no items
			// the result is 0 and 0, which UpdateFlipView treats as nothing to show.
			firstVisibleItem = selectedIndex - additionalItemsBeforeVisible;
			lastVisibleItem = selectedIndex + 1 + additionalItemsAfterVisible;
			if (firstVisibleItem >= Items.Count)
			{
				firstVisibleItem = Items.Count;
			}

			if (lastVisibleItem >= Items.Count)
			{
				lastVisibleItem = Items.Count;
			}

			if (firstVisibleItem < 0)
			{
				firstVisibleItem = 0;
			}
			if (lastVisibleItem < 0)
			{
				lastVisibleItem = 0;
			}
		}
		#endregion NewMethods

		#region GenericProperties

		public bool IsAdFree
		{
			// Relayed by IAPManager_PropertyChanged, which matches the manager's property name
			// against this property's name "IsAdFree".
			get => State.IAPManager.IsAdFree;
		}

		public ICommand UpdateFlipView
		{
			get => updateFlipView;
		}

		public ICommand Zoom
		{
			get => zoom;
		}

		public ICommand Download
		{
			get => download;
		}

		public ICommand Favorite
		{
			get => favorite;
		}

		public ICommand ShareLink
		{
			get => shareLink;
		}

		public ICommand CopyLinkToClipboard
		{
			get => copyLinkToClipboard;
		}

		#endregion GenericProperties

		#region Methods

		private void IAPManager_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case nameof(IsAdFree):
					OnPropertyChanged(nameof(IsAdFree));
					break;
			}
		}

		private void DownloadsSummary_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Maps each summary property to the same-named pass-through property below. Any other
			// property name is ignored.
			switch (e.PropertyName)
			{
				case nameof(DownloadManager.DownloadsSummary.SummaryText):
					OnPropertyChanged(nameof(SummaryText));
					break;
				case nameof(DownloadManager.DownloadsSummary.ShortSummaryText):
					OnPropertyChanged(nameof(ShortSummaryText));
					break;
				case nameof(DownloadManager.DownloadsSummary.ShortestSummaryText):
					OnPropertyChanged(nameof(ShortestSummaryText));
					break;
				case nameof(DownloadManager.DownloadsSummary.DownloadTextIsVisible):
					OnPropertyChanged(nameof(DownloadTextIsVisible));
					break;
			}
		}

		public string SummaryText { get => DownloadManager.DownloadsSummary.SummaryText; }

		public string ShortSummaryText { get => DownloadManager.DownloadsSummary.ShortSummaryText; }

		public string ShortestSummaryText { get => DownloadManager.DownloadsSummary.ShortestSummaryText; }

		public bool DownloadTextIsVisible { get => DownloadManager.DownloadsSummary.DownloadTextIsVisible; }

		private void NotifyPaginatorUpdate()
		{
			// The message is cleared first so that the paginator area does not keep the previous
			// post's text.
			ClearOperationMessage();
			OnPropertyChanged(nameof(PaginatorProgress));
			OnPropertyChanged(nameof(PaginatorRemaining));
			OnPropertyChanged(nameof(PaginatorStatus));
			OnPropertyChanged(nameof(ContentType));
			OnPropertyChanged(nameof(ContentTypeText));
		}

		internal SimplifiedContentType ContentType
		{
			get
			{
				// The checks run in a fixed order: an item that is both OS-compatible video and
				// GIF reports Video. A null item, or one without a full image, reports Unknown.
				if (SelectedItem?.FullImage?.IsOSCompatibleVideo == true)
				{
					return SimplifiedContentType.Video;
				}
				if (SelectedItem?.FullImage?.IsGif == true)
				{
					return SimplifiedContentType.Gif;
				}
				if (SelectedItem?.FullImage?.IsOSCompatibleMedia == true)
				{
					return SimplifiedContentType.Image;
				}
				return SimplifiedContentType.Unknown;
			}
		}

		internal string ContentTypeText
		{
			get
			{
				// Each part depends on its own setting. The resolution is left out when the width
				// is 0, and the date is left out when its year is before 2000. When both parts are
				// present they are joined with the separator, for example "1920x1080" followed by
				// the separator and the date.
				string output = string.Empty;
				if (State.SettingsSet?.DeviceSettings?.ShowPaginatorResolution == true)
				{
					if (SelectedItem?.FullImage?.Width > 0)
					{
						output += $"{SelectedItem?.FullImage?.Width}x{SelectedItem?.FullImage?.Height}";
					}
				}
				if (State.SettingsSet?.DeviceSettings?.ShowPaginatorDate == true)
				{
					if (SelectedItem?.Date.Year >= 2000)
					{
						output = output + (output.Length > 0 ? "  ^" : string.Empty) + SelectedItem?.Date.ToString("yyyy-MM-dd");
					}
				}
				return output;
			}
		}

		internal string OperationMessage
		{
			get => _operationMessage;
			private set
			{
				// True only when the message switches between empty and non-empty. "" to "Saving."
				// gives true, and "Saving." to "Saving.." gives false, so HasOperationMessage is
				// announced only at those switches.
				bool externalCondition = _operationMessage != string.Empty ^ value != string.Empty;
				if (SetProperty(ref _operationMessage, value) && externalCondition)
				{
					OnPropertyChanged("HasOperationMessage");
				}
			}
		}
		internal bool HasOperationMessage
		{
			get => OperationMessage != string.Empty;
		}
		internal int OperationMessageGen
		{
			// The three properties here have plain private setters. SetOperationDisplay raises
			// their notifications.
			get => _operationMessageGen;
			private set => _operationMessageGen = value;
		}
		internal OperationMessageColorOption OperationMessageColor
		{
			get => _operationMessageColor;
			private set => _operationMessageColor = value;
		}
		internal OperationMessageIconOption OperationMessageIcon
		{
			get => _operationMessageIcon;
			private set => _operationMessageIcon = value;
		}

		internal PlaybackState PlaybackState
		{
			get => _playbackState;
			set => SetProperty(ref _playbackState, value);
		}

		/// <summary>
		/// Position in the image stack, in percentage
		/// </summary>
		public int PaginatorProgress
		{
			get
			{
				// Uses integer division. Index 3 of 7 items gives 300 / 6 = 50. One item or none
				// gives 100. PaginatorRemaining is then 100 minus this value, clamped to the range
				// 0 to 100.
				int imagesCount = Items.Count;
				if (imagesCount > 1)
				{
					return SelectedIndex * 100 / (imagesCount - 1);
				}
				else
				{
					return 100;
				}
			}
		}

		public int PaginatorRemaining
		{
			get => Math.Clamp(100 - PaginatorProgress, 0, 100);
		}

		public string PaginatorStatus
		{
			get
			{
				int currentPage = 0 , lastLoadedPage = -1;

				// The first check avoids locking an empty list; the count is checked again under
				// the lock before indexing.
				if (Items.Count > 0)
				{
					lock ( Items ) {
						if ( Items.Count > 0)
						{
							lastLoadedPage = Items[Items.Count - 1].PageNumber;
							if ( SelectedIndex >= 0 && SelectedIndex < Items.Count ) {
								currentPage = Items[SelectedIndex].PageNumber;
							}
							else
							{
								// When the selected index is outside the list, the page of the
								// last loaded item is shown instead.
								currentPage = lastLoadedPage;
							}
						}
					}
				}

				string output = string.Empty;
				// While the engine can still load and the search is not finished, the total is
				// shown in multiples of ten with "+". With 47 items, index 12 gives "Post 13/40+",
				// and index 43 gives "Post 44/50+" because 40 is not greater than 43.
				if (_navigationEngine.CanRun && !_navigationEngine.FinishedSearch)
				{
					if (Items.Count / 10 * 10 > SelectedIndex)
					{
						output = $"Post {SelectedIndex + 1}/{Items.Count / 10 * 10}+";
					}
					else
					{
						output = $"Post {SelectedIndex + 1}/{(Items.Count / 10 + 1) * 10}+";
					}
				}
				else
				{
					output = $"Post {SelectedIndex + 1}/{Items.Count}";
				}
				if (_navigationEngine.CanRun)
				{
					// Page numbers are shown one-based: a PageNumber of 2 is displayed as "(Page
					// 3)".
					output += $" (Page {currentPage + 1})";
				}

				return output;
			}
		}

		internal bool ShowPaginator
		{
			// All three conditions must hold. ZoomCommand hides the action bar while an image is
			// zoomed, so the paginator is hidden during zoom.
			get => State.SettingsSet?.DeviceSettings?.ShowPaginator == true && DisplayMenuOverlays && ActionBarIsVisible;
		}

		internal int PaginatorOffset
		{
			// Falls back to 0 when the settings are missing.
			get => State.SettingsSet?.DeviceSettings?.PaginatorOffset ?? default;
		}

		#endregion

		#region CustomTypes

		internal enum OperationMessageColorOption
		{
			White,
			Warning,
			Error,
			Confirmed
		}

		internal enum OperationMessageIconOption
		{
			None,
			Download,
			Favorite
		}

		private class UpdateFlipViewCommand : Command<PostViewModel>
		{
			/// <summary>
			/// The range cached by CanExecute. HasInterestIn and Execute read it, so CanExecute has
			/// to run before Execute, as the SelectedIndex setter and Activate do.
			/// </summary>
			private int cachedFirstVisibleItem;
			private int cachedLastVisibleItem;
			private int cachedItemsPerRow;

			public UpdateFlipViewCommand(PostViewModel forViewModel) : base(forViewModel)
			{
				// The interest test is registered here and removed in Dispose, so it stays active
				// for as long as the command exists.
				viewModel._navigationEngine.InterestManager.AddInterestTest(HasInterestIn);
			}

			private protected override void Dispose(bool disposing)
            {
                if (disposed)
                {
                    return;
                }
                viewModel._navigationEngine.InterestManager.RemoveInterestTest(HasInterestIn);
                base.Dispose(disposing);
            }

			~UpdateFlipViewCommand()
			{
				Dispose(false);
			}

			public IEnumerable<BasicImageData> HasInterestIn()
			{
				if (viewModel.Items == null)
				{
					return Enumerable.Empty<BasicImageData>();
				}
				// The results are lazy LINQ sequences, so they are evaluated when the
				// InterestManager enumerates them and read the view model's state at that moment.
				int first = cachedFirstVisibleItem, range = cachedLastVisibleItem - cachedFirstVisibleItem;
				// Medium images cover SelectedIndex minus AllowPreloadingPreviousImagesAmount up
				// to SelectedIndex plus AllowPreloadingNextImagesAmount. With index 10, two
				// previous and three next, this is Skip(8).Take(6), giving indices 8 to 13. Skip
				// with a negative count skips nothing, so index 1 with two previous gives indices
				// 0 to 5.
				int beforeStart = viewModel.SelectedIndex - AllowPreloadingPreviousImagesAmount;
				int afterLength = AllowPreloadingPreviousImagesAmount + 1 + AllowPreloadingNextImagesAmount;

				IEnumerable<BasicImageData> output;
				if (State.IAPManager?.IsAdFree == true && State.SettingsSet?.LocalSettings?.SuperHeavyDataConsumptionMode == true)
				{
					// In this mode, an animated thumbnail is kept only when it belongs to the
					// selected item and that item's medium image is not animated. Non-animated
					// thumbnails are always kept.
					output = viewModel.Items.Skip(first).Take(range).Where(idi => (!idi.Thumbnail.IsAnimated || idi == viewModel.SelectedItem) && (!idi.Thumbnail.IsAnimated || !idi.MediumImage.IsAnimated)).Select(idi => idi.Thumbnail);
				}
				else
				{
					// An animated thumbnail is kept only for the selected item.
					output = viewModel.Items.Skip(first).Take(range).Where(idi => !idi.Thumbnail.IsAnimated || idi == viewModel.SelectedItem).Select(idi => idi.Thumbnail);
				}
				IEnumerable<BasicImageData> output2 = viewModel.Items.Skip(beforeStart).Take(afterLength).Where(idi => !idi.MediumImage.IsAnimated || idi == viewModel.SelectedItem).Select(idi => idi.MediumImage);
				return output.Concat(output2);
			}

			protected override bool CanExecute()
			{
				// Widens the range by the thumbnail preload amounts. A result of 0 and 0 means
				// there are no items to show.
				viewModel.GetVisibleItemsRange(out int firstVisibleItem, out int lastVisibleItem, AllowPreloadingPreviousThumbnailsAmount, AllowPreloadingNextThumbnailsAmount);

				if ( firstVisibleItem == 0 && lastVisibleItem == 0 ) {
					return false;
				}

				if (firstVisibleItem == cachedFirstVisibleItem && lastVisibleItem == cachedLastVisibleItem)
				{
					bool needsImages = false;
					// When the range is unchanged, the command runs only if at least one thumbnail
					// or medium image in the range still has its bitmap disabled.
					for (int i = firstVisibleItem; i < lastVisibleItem; i++)
					{
						if (!viewModel.Items[i].Thumbnail.BitmapEnabled)
						{
							needsImages = true;
						}
						if (!viewModel.Items[i].MediumImage.BitmapEnabled)
						{
							needsImages = true;
						}
					}

					if (!needsImages)
					{
						return false;
					}
				}
				else
				{
					// A new range is cached even if base.CanExecute then returns false.
					cachedFirstVisibleItem = firstVisibleItem;
					cachedLastVisibleItem = lastVisibleItem;
				}

				return base.CanExecute();
			}

			protected override void Execute()
			{
				int first = cachedFirstVisibleItem, last = cachedLastVisibleItem, column = cachedItemsPerRow;
				// Passes every thumbnail and medium image in Items to the interest manager, so
				// images outside the current range are also handled.
				viewModel._navigationEngine.InterestManager.UpdateEnabledBasedOnInterests(viewModel.Items.Select(idi => idi.Thumbnail).Concat(viewModel.Items.Select(idi => idi.MediumImage)));
			}
		}

		private class ZoomCommand : Command<PostViewModel, ZoomParameters>
		{
			/// <summary>
			/// The index of the zoomed item, read by HasInterestIn. It is updated together with
			/// ZoomImageDataItem.
			/// </summary>
			private int zoomImageIndex = -1;

			public ZoomCommand(PostViewModel forViewModel) : base(forViewModel)
			{
				viewModel._navigationEngine.InterestManager.AddInterestTest(HasInterestIn);
			}

			private protected override void Dispose(bool disposing)
			{
				if (disposed)
				{
					return;
				}
				viewModel._navigationEngine.InterestManager.RemoveInterestTest(HasInterestIn);
				base.Dispose(disposing);
			}

			~ZoomCommand()
			{
				Dispose(false);
			}

			public IEnumerable<BasicImageData> HasInterestIn()
			{
				// Only the zoomed item's zoom image is of interest, and only while zoom mode is
				// active.
				if (viewModel.Items == null || viewModel.ZoomImageDataItem == null)
				{
					return Enumerable.Empty<BasicImageData>();
				}
				return viewModel.Items.Skip(zoomImageIndex).Take(1).Select(idi => idi.ZoomImage);
			}

			protected override bool CanExecute()
			{
				// Negative indices pass this check, so Execute can handle -1 as the signal to
				// leave zoom.
				if (parameter.SelectedIndex >= viewModel.Items.Count)
				{
					return false;
				}

				return base.CanExecute();
			}

			/// <summary>
			/// For zoom factor and layout calculating, we must first determine in which display a zoom level
			/// is adequate. This means estimating calculated image dimensions earlier than binding declares it.
			/// </summary>
			/// <remarks>The estimation is done for vertical, horizontal and custom strategy.</remarks>
			public void EstimateZoomFactors(ImageDataItem zoomImageDataItem, out double minZoomFactor, out double defaultZoomFactor, out double maxZoomFactor, out (double horizontal, double vertical, double centralVertical, double centralHorizontal) zoomMargins)
			{
				// The scales are taken against the layout width and against the layout height with
				// the action bar height added. Example: an image of 2000x1000 in a 1000x1500
				// layout with no action bar gives 0.5 and 1.5, so the minimum bound is 0.5.
				double imageWidth = zoomImageDataItem.ZoomImage.Width;
				double imageHeight = zoomImageDataItem.ZoomImage.Height;
				double screenWidth = viewModel.FlipViewerLayoutWidth;
				double screenHeight = viewModel.FlipViewerLayoutHeight;
				double screenHeightDecrScaleButton = viewModel.FlipViewerLayoutHeight + parameter.ActionBarHeight;
				double horizontalScale = screenWidth / imageWidth;
				double verticalScale = screenHeightDecrScaleButton / imageHeight;
				double minZoomFactorBound = Math.Min(horizontalScale, verticalScale);
				// Keeps the minimum bound at 0.001 or above, for example when the layout has not
				// been measured and its size is 0.
				if (minZoomFactorBound < 0.001)
				{
					minZoomFactorBound = 0.001f;
				}

				double normalzoomFactor = 1;
				var strategy = State.SettingsSet.DeviceSettings.ZoomStrategy;
				if (strategy == ZoomStrategy.Smart)
				{
					// Smart picks FillScreen when the smaller scale is under 30% of the larger
					// one, and Average otherwise. In the example, 0.5 / 1.5 is about 0.33, so
					// Average gives (0.5 + 1.5) / 2 = 1.0.
					if (Math.Min(horizontalScale, verticalScale) / Math.Max(horizontalScale, verticalScale) < 0.3)
					{
						strategy = ZoomStrategy.FillScreen;
					}
					else
					{
						strategy = ZoomStrategy.Average;
					}
				}
				// Any strategy not listed falls through to FillScreen.
				switch (strategy)
				{
					case ZoomStrategy.FitToScreen:
						normalzoomFactor = Math.Min(horizontalScale, verticalScale);
						break;
					case ZoomStrategy.Average:
						normalzoomFactor = (Math.Min(horizontalScale, verticalScale) + Math.Max(horizontalScale, verticalScale)) / 2;
						break;
					default:
					case ZoomStrategy.FillScreen:
						normalzoomFactor = Math.Max(horizontalScale, verticalScale);
						break;
				}

				defaultZoomFactor = State.SettingsSet.DeviceSettings.DefaultZoomFactor;
				if (State.SettingsSet.DeviceSettings.IncreaseZoomOnEdges)
				{
					// The factor grows as the tap moves away from the centre. A tap at relative
					// position (0.9, 0.5) gives max(0.4, 0) × 2 = 0.8, so the default factor is
					// multiplied by 1.8.
					defaultZoomFactor = defaultZoomFactor * (1f + (Math.Max(Math.Abs(0.5 - parameter.RelativeHorizontalPosition), Math.Abs(0.5 - parameter.RelativeVerticalPosition)) * 2));
				}

				normalzoomFactor *= defaultZoomFactor;
				// The maximum is eight times the minimum bound. In the example, 0.5 gives 4, so a
				// computed factor of 1.5 passes unchanged.
				double maxZoomFactorBound = minZoomFactorBound * 8;
				if (normalzoomFactor > maxZoomFactorBound)
				{
					normalzoomFactor = maxZoomFactorBound;
				}

				// The margins are zero unless CreateMarginsOnZoom is set. They are divided by the
				// zoom factor, so the same screen fraction gives smaller margins at higher zoom.
				double horizontalMargin = viewModel.FlipViewerLayoutWidth * (State.SettingsSet.DeviceSettings.CreateMarginsOnZoom ? State.SettingsSet.DeviceSettings.MarginsOnZoomFactor : 0) / normalzoomFactor;
				double verticalMargin = viewModel.FlipViewerLayoutHeight * (State.SettingsSet.DeviceSettings.CreateMarginsOnZoom ? State.SettingsSet.DeviceSettings.MarginsOnZoomFactor : 0) / normalzoomFactor;
				EstimateZoomLayoutsDimensions(normalzoomFactor, minZoomFactorBound, zoomImageDataItem, out double zoomLayoutWidth, out double zoomLayoutHeight, out double zoomTextLayoutWidth, out double zoomTextLayoutHeight);
				imageWidth = zoomLayoutWidth;
				imageHeight = zoomLayoutHeight;

				double margH = parameter.RelativeHorizontalPosition * imageWidth - screenWidth / 2f;
				double margV = parameter.RelativeVerticalPosition * imageHeight - screenHeightDecrScaleButton / 2f;
				margH += horizontalMargin;
				margV += verticalMargin;
				double vboundary = zoomLayoutHeight - screenHeightDecrScaleButton + (verticalMargin * 2);
				if (margV > vboundary)
				{
					margV = vboundary;
				}
				// The out defaultZoomFactor returns the capped normal factor, not the raw setting
				// read above.
				zoomMargins = (horizontalMargin, verticalMargin, horizontalMargin, verticalMargin);
				minZoomFactor = minZoomFactorBound;
				maxZoomFactor = maxZoomFactorBound;
				defaultZoomFactor = normalzoomFactor;
			}

			/// <summary>
			/// Estimates the calculated dimensions for the zoom image
			/// </summary>
			public void EstimateZoomLayoutsDimensions(double zoomFactor, double minimumZoomFactor, ImageDataItem zoomImageDataItem, out double zoomLayoutWidth, out double zoomLayoutHeight, out double zoomTextLayoutWidth, out double zoomTextLayoutHeight)
			{
				// The layout is the zoom image's size multiplied by the factor. The text layout is
				// the longer and the shorter screen side divided by 5, scaled by zoomFactor /
				// minimumZoomFactor. Example: a 1920x1080 screen with factor 1 and minimum 0.5
				// gives 768 by 432.
				if (zoomImageDataItem != null)
				{
					(double width, double height) zoomImageDiagonal = State.VisualAdjuster.GetAdjustedDisplay((zoomImageDataItem.ZoomImage.Width, zoomImageDataItem.ZoomImage.Height), Interfaces.VisualContentType.FillScreen, Interfaces.AdditionalOperation.ScaleProportionally);
					zoomLayoutWidth = zoomImageDataItem.ZoomImage.Width * zoomFactor;
					zoomLayoutHeight = zoomImageDataItem.ZoomImage.Height * zoomFactor;
					zoomTextLayoutWidth = (Math.Max(State.Screen.Width, State.Screen.Height) / 5d) * zoomFactor / minimumZoomFactor;
					zoomTextLayoutHeight = (Math.Min(State.Screen.Width, State.Screen.Height) / 5d) * zoomFactor / minimumZoomFactor;
				}
				else
				{
					zoomLayoutWidth = zoomLayoutHeight = zoomTextLayoutWidth = zoomTextLayoutHeight = 0;
				}
			}

			protected override void Execute()
			{
				// Any index outside Items, including -1, leaves zoom mode. The action bar is shown
				// again only for exactly -1.
				ImageDataItem selectedItem = parameter.SelectedIndex >= 0 && parameter.SelectedIndex < viewModel.Items.Count ? viewModel.Items[parameter.SelectedIndex] : null;
				if (selectedItem == null)
				{
					viewModel.ActionBarIsVisible = parameter.SelectedIndex == -1;
					// The old zoom image's bitmap is disabled only if no registered interest test
					// still wants it.
					if (viewModel.ZoomImageDataItem != null && !viewModel._navigationEngine.InterestManager.ThereIsInterestIn(viewModel.ZoomImageDataItem.ZoomImage))
					{
						viewModel.ZoomImageDataItem.ZoomImage.BitmapEnabled = false;
					}
					viewModel.ZoomImageDataItem = selectedItem;
					return;
				}

				//The meat: Allows navigation between images
				if (selectedItem != null && !ReferenceEquals(viewModel.ZoomImageDataItem, selectedItem))
				{
					//The following block is a re-hash of zoom factor calculation
					double imageWidth = selectedItem.ZoomImage.Width, imageHeight = selectedItem.ZoomImage.Height;
					// This repeats the calculation in EstimateZoomFactors, so a change to one must
					// be made to the other as well. Zooming again on the item that is already
					// zoomed does nothing.
					double screenWidth = viewModel.FlipViewerLayoutWidth;
					double screenHeight = viewModel.FlipViewerLayoutHeight;
					double screenHeightDecrScaleButton = viewModel.FlipViewerLayoutHeight + parameter.ActionBarHeight;
					double horizontalScale = screenWidth / imageWidth;
					double verticalScale = screenHeightDecrScaleButton / imageHeight;
					double minZoomFactorBound = Math.Min(horizontalScale, verticalScale);
					if (minZoomFactorBound < 0.001)
					{
						minZoomFactorBound = 0.001f;
					}

					double normalzoomFactor = 1;
					var strategy = State.SettingsSet.DeviceSettings.ZoomStrategy;
					if (strategy == ZoomStrategy.Smart)
					{
						if (Math.Min(horizontalScale, verticalScale) / Math.Max(horizontalScale, verticalScale) < 0.3)
						{
							strategy = ZoomStrategy.FillScreen;
						}
						else
						{
							strategy = ZoomStrategy.Average;
						}
					}
					switch (strategy)
					{
						case ZoomStrategy.FitToScreen:
							normalzoomFactor = Math.Min(horizontalScale, verticalScale);
							break;
						case ZoomStrategy.Average:
							normalzoomFactor = (Math.Min(horizontalScale, verticalScale) + Math.Max(horizontalScale, verticalScale)) / 2;
							break;
						default:
						case ZoomStrategy.FillScreen:
							normalzoomFactor = Math.Max(horizontalScale, verticalScale);
							break;
					}

					double defaultZoomFactor = State.SettingsSet.DeviceSettings.DefaultZoomFactor;
					if (State.SettingsSet.DeviceSettings.IncreaseZoomOnEdges)
					{
						defaultZoomFactor *= 1f + (Math.Max(Math.Abs(0.5 - parameter.RelativeHorizontalPosition), Math.Abs(0.5 - parameter.RelativeVerticalPosition)) * 2);
					}

					normalzoomFactor *= defaultZoomFactor;
					double maxZoomFactorBound = minZoomFactorBound * 8;
					if (normalzoomFactor > maxZoomFactorBound)
					{
						normalzoomFactor = maxZoomFactorBound;
					}

					double horizontalMargin = viewModel.FlipViewerLayoutWidth * (State.SettingsSet.DeviceSettings.CreateMarginsOnZoom ? State.SettingsSet.DeviceSettings.MarginsOnZoomFactor : 0) / normalzoomFactor;
					double verticalMargin = viewModel.FlipViewerLayoutHeight * (State.SettingsSet.DeviceSettings.CreateMarginsOnZoom ? State.SettingsSet.DeviceSettings.MarginsOnZoomFactor : 0) / normalzoomFactor;
					EstimateZoomLayoutsDimensions(normalzoomFactor, minZoomFactorBound, selectedItem, out double zoomLayoutWidth, out double zoomLayoutHeight, out double zoomTextLayoutWidth, out double zoomTextLayoutHeight);
					imageWidth = zoomLayoutWidth;
					imageHeight = zoomLayoutHeight;

					// The offsets centre the tapped point on the screen. With a tap at (0.5, 0.5),
					// a zoomed layout of 3000x1500 and a 1000x1500 screen, the horizontal offset
					// is 1500 - 500 = 1000 and the vertical offset is 750 - 750 = 0.
					double zoomViewHorizontalOffset = parameter.RelativeHorizontalPosition * imageWidth - screenWidth / 2f;
					double zoomViewVerticalOffset = parameter.RelativeVerticalPosition * imageHeight - screenHeightDecrScaleButton / 2f;
					zoomViewHorizontalOffset += horizontalMargin;
					zoomViewVerticalOffset += verticalMargin;
					// Caps the vertical offset at the zoomed height minus the screen height plus
					// both margins, so the view does not scroll past the bottom of the image.
					double vboundary = zoomLayoutHeight - screenHeightDecrScaleButton + (verticalMargin * 2);
					if (zoomViewVerticalOffset > vboundary)
					{
						zoomViewVerticalOffset = vboundary;
					}
					//End of re-hash

					viewModel.ZoomMargins = (horizontalMargin, verticalMargin, horizontalMargin, verticalMargin);
					// Margins are assigned before the layout sizes so that the WithMargins
					// notifications raised by these setters read the new margins.
					viewModel.ZoomLayoutWidth = zoomLayoutWidth;
					viewModel.ZoomLayoutHeight = zoomLayoutHeight;
					viewModel.ZoomTextLayoutWidth = zoomTextLayoutWidth;
					viewModel.ZoomTextLayoutHeight = zoomTextLayoutHeight;
					viewModel.MinimumZoomFactor = minZoomFactorBound;
					viewModel.MaximumZoomFactor = maxZoomFactorBound;
					viewModel.ZoomView = (zoomViewHorizontalOffset, zoomViewVerticalOffset, normalzoomFactor);
					// Updated before the old image is checked below, so this command's own
					// interest test already points at the new item.
					zoomImageIndex = parameter.SelectedIndex;
					viewModel.ActionBarIsVisible = parameter.SelectedIndex == -1;
					if (viewModel.ZoomImageDataItem != null && !viewModel._navigationEngine.InterestManager.ThereIsInterestIn(viewModel.ZoomImageDataItem.ZoomImage))
					{
						viewModel.ZoomImageDataItem.ZoomImage.BitmapEnabled = false;
					}
					viewModel.ZoomImageDataItem = selectedItem;
					// The new zoom image is enabled after the old one has been handled.
					viewModel.ZoomImageDataItem.ZoomImage.BitmapEnabled = true;
				}
			}
		}
		private class DownloadCommand : Command<PostViewModel>
		{
			private DownloadInfo downloadInfo;

			public DownloadCommand(PostViewModel forViewModel) : base(forViewModel)
			{
			}

			/// <summary>
			/// Requires a selected item and an initialized DownloadManager.
			/// </summary>
			protected override bool CanExecute()
			{
				ImageDataItem idi = viewModel.SelectedItem;
				if (idi == null || !DownloadManager.IsInitialized)
				{
					return false;
				}

				return base.CanExecute();
			}

			protected override void Execute()
			{
				ImageDataItem idi = viewModel.SelectedItem;

				// The checks run in order: storage available, already queued or downloaded, then
				// queueing. Warnings and errors are shown without animation, and the success
				// message is animated.
				if (!FileManager.CanSaveDownloads)
				{
					viewModel.SetOperationMessage("WARNING: No storage found to save downloads!", PostViewModel.OperationMessageIconOption.Download, PostViewModel.OperationMessageColorOption.Warning, false);
					return;
				}

				if (DownloadManager.HadAlreadyBeenQueuedOrDownloaded(idi))
				{
					viewModel.SetOperationMessage("Already downloaded!", PostViewModel.OperationMessageIconOption.Download, PostViewModel.OperationMessageColorOption.White, false);
					// The button is disabled both here and after a successful queue; a failed
					// queue leaves it enabled.
					viewModel.DownloadButtonIsEnabled = false;
					return;
				}

				if (DownloadManager.AddNewDownload(viewModel._booruProfile, idi))
				{
					viewModel.SetOperationMessage("Download queued", PostViewModel.OperationMessageIconOption.Download, PostViewModel.OperationMessageColorOption.White, true);
					viewModel.DownloadButtonIsEnabled = false;
					return;
				}
				viewModel.SetOperationMessage("ERROR: Couldn't queue download!", PostViewModel.OperationMessageIconOption.Download, PostViewModel.OperationMessageColorOption.Error, false);
			}
		}

		private class FavoriteCommand : Command<PostViewModel>
		{
			/// <summary>
			/// While this time lies in the future, a second tap on a favorited post removes it.
			/// </summary>
			private DateTime confirmDeadline = DateTime.Now;

			public FavoriteCommand(PostViewModel forViewModel) : base(forViewModel)
			{
			}

			protected override bool CanExecute()
			{
				// The command parameter is expected to be the ImageDataItem to favorite.
				ImageDataItem idi = (ImageDataItem)parameter;
				if (idi == null)
				{
					return false;
				}

				return base.CanExecute();
			}

			protected override void Execute()
			{
				if (viewModel.IsFavorited)
				{
					// Removal takes two taps. The first tap shows a warning and sets the deadline
					// to the end of the message animation; a second tap before then confirms. The
					// deadline is reset on confirmation, so the next removal needs a new warning.
					if (confirmDeadline > DateTime.Now)
					{
						confirmDeadline = DateTime.Now;
						viewModel.SetOperationMessage("Removing favorite", PostViewModel.OperationMessageIconOption.Favorite, PostViewModel.OperationMessageColorOption.Confirmed, true);
					}
					else
					{
						viewModel.SetOperationMessage("Please confirm remove favorite", PostViewModel.OperationMessageIconOption.Favorite, PostViewModel.OperationMessageColorOption.Warning, true);
						confirmDeadline = viewModel._actionMessageAnimationState.EndTime;
						return;
					}
				}
				else
				{
					viewModel.SetOperationMessage("Saving favorite", PostViewModel.OperationMessageIconOption.Favorite, PostViewModel.OperationMessageColorOption.White, true);
				}
				// The flag is flipped before the request completes. ExecuteAsync either confirms
				// it or restores it.
				viewModel.IsFavorited = !viewModel.IsFavorited;

				// Starts a task that is not awaited. ExecuteAsync calls
				// NotifyAsyncExecutionCompleted on both its success and failure paths.
				NotifyAsyncExecutionStarted(false);
				ExecuteAsync().ConfigureAwait(false);
			}

			private async Task ExecuteAsync()
			{
				try
				{
					ImageDataItem idi = (ImageDataItem)parameter;
					//Create an replica of the active instance
					ImageDataItem clonedIdi = ImageDataItemPropagator.DepropagateClone(idi, FileManager.GetDuplicateOfObjectUsingJSON(idi));
					clonedIdi.BooruProfile = idi.BooruProfile;

					// The choice between adding and deleting comes from the service's record for
					// the selected item, not from the flag that was already flipped.
					bool alreadyFavorited = State.ApiService.HadAlreadyBeenFavorited(viewModel.SelectedItem);
					RestResponse<SubmitFavoritesResponse> response;
					if (alreadyFavorited)
					{
						response = await State.ApiService.DeletePostFromFavoritesAsync(clonedIdi);
					}
					else
					{
						response = await State.ApiService.AddPostToFavoritesAsync(clonedIdi);
					}

					Marshaller.MarshalTask(
						delegate
						{
							// The result is applied only if the same post is still selected.
							// Otherwise it is dropped, and the SelectedIndex setter re-reads the
							// favorite state on navigation.
							if (!ReferenceEquals(viewModel.SelectedItem, idi))
							{
								return;
							}
							if (response.IsSuccessStatusCode)
							{
								viewModel.IsFavorited = !alreadyFavorited;
							}
							else
							{
								NotifyFailed(alreadyFavorited);
							}
						}
					);
				}
				catch (Exception)
				{
					// On any exception, the flag is restored from the service's current record for
					// whatever post is selected at that moment.
					Marshaller.MarshalTask(() => NotifyFailed(State.ApiService.HadAlreadyBeenFavorited(viewModel.SelectedItem)));
				}

				NotifyAsyncExecutionCompleted();
			}

			/// <summary>
			/// After a failed request, sets the post's favorite state back and says which request failed.
			/// </summary>
			private void NotifyFailed(bool favorited)
			{
				// favorited is the state before the request, so true means that removing the
				// favorite failed.
				viewModel.IsFavorited = favorited;
				if (viewModel.IsFavorited)
				{
					viewModel.SetOperationMessage("Failed to unfavorite!", PostViewModel.OperationMessageIconOption.Download, PostViewModel.OperationMessageColorOption.Error, false);
				}
				else
				{
					viewModel.SetOperationMessage("Failed to favorite!", PostViewModel.OperationMessageIconOption.Download, PostViewModel.OperationMessageColorOption.Error, false);
				}
			}
		}
		private class ShareLinkCommand : Command<PostViewModel>
		{
			public ShareLinkCommand(PostViewModel forViewModel) : base(forViewModel)
			{
			}

			protected override bool CanExecute()
			{
				return viewModel.SelectedItem != null;
			}

			protected override void Execute()
			{
				// Queues the share as a pending operation with a NeverComplete barrier. The lambda
				// reads SelectedItem when the operation runs, not when the command executes. The
				// text comes from GetSmartShareLink with "**" markers, and the full image's
				// absolute URI is attached.
				OperationsManager.AddQueuedPendingOperation(this, null, async (sender, parameter) => {Share.RequestAsync(new ShareTextRequest {Title = viewModel._booruProfile.Name, Text = await State.TagIdentifier.GetSmartShareLink(viewModel.SelectedItem, State.SettingsSet, "**", "**").ConfigureAwait(false), Uri = viewModel.SelectedItem.FullImage.Uri.AbsoluteUri}).ConfigureAwait(false); }, OperationsManager.OperatibleTask.Barriers.NeverComplete );
			}
		}
		private class CopyLinkToClipboardCommand : Command<PostViewModel>
		{
			public CopyLinkToClipboardCommand(PostViewModel forViewModel) : base(forViewModel)
			{
			}

			protected override bool CanExecute()
			{
				// Execute relies on this check, because it dereferences SelectedItem without
				// testing it again.
				return viewModel.SelectedItem != null;
			}

			protected override void Execute()
			{
				// Copies the full image's absolute URI and does not wait for the clipboard write
				// to finish.
				Clipboard.SetTextAsync(viewModel.SelectedItem.FullImage.Uri.AbsoluteUri).ConfigureAwait(false);
			}
		}
		/// <summary>
		/// A complex data structure that defines each parameter for the zoom operation
		/// </summary>
		public class ZoomParameters
		{
			/// <summary>
			/// The relative positions give the tap point as fractions of the image and are clamped
			/// to the range 0 to 1, so 1.4 becomes 1 and -0.2 becomes 0. A SelectedIndex of -1
			/// leaves zoom. ActionBarHeight is added to the layout height in the scale
			/// calculations.
			/// </summary>
			private double relativeHorizontalPosition;
			private double relativeVerticalPosition;
			public int SelectedIndex { get; set; }
			public double RelativeHorizontalPosition { get => relativeHorizontalPosition; set => relativeHorizontalPosition = Math.Max(Math.Min(value, 1), 0); }
			public double RelativeVerticalPosition { get => relativeVerticalPosition; set => relativeVerticalPosition = Math.Max(Math.Min(value, 1), 0); }
			public double ActionBarHeight { get; set; }
		}

		#endregion CustomTypes
	}
}
