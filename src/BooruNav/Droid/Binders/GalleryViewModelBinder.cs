/*
 * Binds a gallery view model to an Android screen of thumbnails, a collapsing toolbar, a paginator
 * bar and a status line. DoBind looks up the views, builds the grid layout manager and thumbnail
 * adapter, and subscribes to the view model's property changes and the grid's scroll and size
 * events. Property changes go through DoViewModel_PropertyChanged, which writes title, menu-item
 * visibility, status text and paginator widths into the views. Scroll events compute a vertical
 * offset that is sent to the view model and drives the toolbar tint and whether the toolbar may
 * collapse. DoUnbind removes those handlers and disposes every held view and menu item. Private
 * helpers open the sync, device-registration and login screens.
 */
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using AndroidX.CoordinatorLayout.Widget;
using AndroidX.RecyclerView.Widget;
using Google.Android.Material.AppBar;
using DalbeNia.Booru.Models;
using DalbeNia.Emvvm;
using DalbeNia.Emvvm.Binding;
using DalbeNia.Helpers;
using BooruNav.Droid.Adapters;
using BooruNav.Droid.PlatformUtils;
using BooruNav.Droid.Views;
using BooruNav.Helpers;
using BooruNav.Interfaces;
using BooruNav.Models.ApiService;
using BooruNav.Services;
using BooruNav.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace BooruNav.Droid.Binders
{
    /// <summary>
    /// Menu items are not found in DoBind; the menu code assigns them later through the internal
    /// properties, so every switch case that touches a menu item must allow it to still be null.
    /// </summary>
    internal class GalleryViewModelBinder : SimpleViewModelBinder<GalleryViewModel>
    {
        /// <summary>
        /// Menu item references stay null until assigned and are disposed and set back to null in
        /// DoUnbind.
        /// </summary>
        private IMenuItem actionStandardMode;
        private IMenuItem actionBatchDownloadMode;
        private IMenuItem actionSlideshowMode;
        private IMenuItem actionSetTags;
        private IMenuItem actionSettings;
        private IMenuItem actionDownloadAllHighlighted;
        private IMenuItem actionCheckActiveDownloads;
        private IMenuItem actionSlideshowSelected;
        private IMenuItem actionSlideshowRandom;
        private IMenuItem actionCancel;
        private IMenuItem actionCheckNews;
        private IMenuItem actionSecondaryCheckNews;

        /// <summary>
        /// View references resolved by id in DoBind and disposed in DoUnbind; they are null before
        /// binding and after unbinding.
        /// </summary>
        private AppBarLayout appBarLayout;
        private CollapsingToolbarLayout collapsingToolbarLayout;

        private AndroidX.AppCompat.Widget.Toolbar toolbar;
        private ThumbnailGridView recyclerView;
        private CoordinatorLayout rootLayout;

        private LinearLayout llPaginator;
        private LinearLayout llPaginatorRoot;
        private RelativeLayout rlPaginatorRoot;
        private View vPaginatorProgress;
        private View vPaginatorRemaining;
        private TextView tvPaginatorStatus;
        private TextView tvStatusMessage;

        /// <summary>
        /// Internal so the menu and activity code can reach the grid; the adapter gets the layout
        /// manager in BindTo, so both must come from the same DoBind call.
        /// </summary>
        internal ThumbnailGridAdapter<GalleryViewModel> thumbnailGridAdapter;
        internal GridLayoutManager gridLayoutManager;

        /// <summary>
        /// Offset that last triggered a toolbar tint update; a scroll event reporting the same
        /// offset skips the recolouring.
        /// </summary>
        private int lastKnownScrollPos;

        /// <summary>
        /// Only stores the item; its visibility is applied at the next ActionStandardModeIsVisible
        /// change or the next DoEnforceUpdate.
        /// </summary>
        internal IMenuItem ActionStandardMode
        {
            get => actionStandardMode;
            set
            {
                actionStandardMode = value;
            }
        }
        internal IMenuItem ActionBatchDownloadMode
        {
            get => actionBatchDownloadMode;
            set
            {
                actionBatchDownloadMode = value;
            }
        }
        internal IMenuItem ActionSlideshowMode
        {
            get => actionSlideshowMode;
            set
            {
                actionSlideshowMode = value;
            }
        }
        /// <summary>
        /// Mutate gives this item's icon its own drawable state, so later tinting does not spread
        /// to other users of the same resource. The synthetic change notification then sets the new
        /// item's visibility at once, through the same handler the view model's PropertyChanged
        /// event uses.
        /// </summary>
        internal IMenuItem ActionSetTags
        {
            get => actionSetTags;
            set
            {
                actionSetTags = value;
                actionSetTags?.Icon.Mutate();
                ViewModel_PropertyChanged(viewModel, new PropertyChangedEventArgs(nameof(GalleryViewModel.ActionSetTagsIsVisible)));
            }
        }
        internal IMenuItem ActionSettings
        {
            get => actionSettings;
            set
            {
                actionSettings = value;
                actionSettings?.Icon.Mutate();
                ViewModel_PropertyChanged(viewModel, new PropertyChangedEventArgs(nameof(GalleryViewModel.ActionSettingsIsVisible)));
            }
        }
        /// <summary>
        /// The item and its icon must both be non-null here, because neither is null-checked before
        /// Mutate.
        /// </summary>
        internal IMenuItem ActionDownloadAllHighlighted
        {
            get => actionDownloadAllHighlighted;
            set
            {
                actionDownloadAllHighlighted = value;
                actionDownloadAllHighlighted.Icon.Mutate();
                ViewModel_PropertyChanged(viewModel, new PropertyChangedEventArgs(nameof(GalleryViewModel.ActionDownloadAllHighlightedIsVisible)));
            }
        }
        /// <summary>
        /// Both the item and its icon are null-checked, so assigning null only clears the reference
        /// and replays the visibility, which the switch then ignores.
        /// </summary>
        internal IMenuItem ActionCheckActiveDownloads
        {
            get => actionCheckActiveDownloads;
            set
            {
                actionCheckActiveDownloads = value;
                actionCheckActiveDownloads?.Icon?.Mutate();
                ViewModel_PropertyChanged(viewModel, new PropertyChangedEventArgs(nameof(GalleryViewModel.ActionCheckActiveDownloadsIsVisible)));
            }
        }
        /// <summary>
        /// As with ActionDownloadAllHighlighted, a null item or an item without an icon is not
        /// accepted here.
        /// </summary>
        internal IMenuItem ActionCancel
        {
            get => actionCancel;
            set
            {
                actionCancel = value;
                actionCancel.Icon.Mutate();
                ViewModel_PropertyChanged(viewModel, new PropertyChangedEventArgs(nameof(GalleryViewModel.ActionCancelIsVisible)));
            }
        }

        /// <summary>
        /// Mirrors the collapsing toolbar's current scroll flags, so EnableToolbarScrolling and
        /// DisableToolbarScrolling rewrite layout parameters only on a real change; it starts true
        /// to match the scrolling flags the layout is expected to begin with.
        /// </summary>
        private bool isToolbarScrollingEnabled = true;
        private DateTime lastLogoutButtonTap = DateTime.Now;

        /// <summary>
        /// Property names replayed by DoEnforceUpdate. A name that has a case in
        /// DoViewModel_PropertyChanged but is missing here is not refreshed by a forced update.
        /// </summary>
        static readonly string[] listeningViewModelProperties = new string[]
        {
            nameof(GalleryViewModel.IsAdFree),
            nameof(GalleryViewModel.Title),
            nameof(GalleryViewModel.ActionBatchDownloadModeIsVisible),
            nameof(GalleryViewModel.ActionCancelIsVisible),
            nameof(GalleryViewModel.ActionCheckActiveDownloadsIsVisible),
            nameof(GalleryViewModel.ActionDownloadAllHighlightedIsVisible),
            nameof(GalleryViewModel.ActionSecondaryCheckActiveDownloadsIsVisible),
            nameof(GalleryViewModel.ActionSetTagsIsVisible),
            nameof(GalleryViewModel.ActionSettingsIsVisible),
            nameof(GalleryViewModel.ActionSlideshowRandomIsVisible),
            nameof(GalleryViewModel.ActionSlideshowSelectedIsVisible),
            nameof(GalleryViewModel.ActionStandardModeIsVisible),
            nameof(GalleryViewModel.BackgroundWorkingIsVisible),
            nameof(GalleryViewModel.DownloadsShortestSummaryText),
            nameof(GalleryViewModel.ShowPaginator),
            nameof(GalleryViewModel.PaginatorProgress),
            nameof(GalleryViewModel.PaginatorStatus),
            nameof(GalleryViewModel.StatusMessage),
            nameof(GalleryViewModel.PaginatorOffset),
            nameof(GalleryViewModel.UserInfo),
        };

        /// <summary>
        /// Applies the current theme only to the paginator progress view; every other target is
        /// null. It needs vPaginatorProgress to be resolved already.
        /// </summary>
        private void OverrideTheme()
        {
            ThemeHelper.ApplyThemeTo(activity, null, null, null, null, null, null, null, new View[] { vPaginatorProgress }, null, false);
        }

        /// <summary>
        /// Order matters: views are resolved first, then the grid is set up and the events are
        /// attached, and the theme is applied last. On API 23 (M) and later, scrolling is read from
        /// View.ScrollChange; earlier versions use the ViewTreeObserver's ScrollChanged event,
        /// which reports scrolls anywhere in the view tree. DoUnbind must pick the same branch.
        /// </summary>
        private protected override void DoBind()
        {
            rootLayout = activity.FindViewById<CoordinatorLayout>(Resource.Id.root);
            recyclerView = activity.FindViewById<ThumbnailGridView>(Resource.Id.recyclerView);
            appBarLayout = activity.FindViewById<AppBarLayout>(Resource.Id.appBarLayout);
            collapsingToolbarLayout = activity.FindViewById<CollapsingToolbarLayout>(Resource.Id.collapsingToolbarLayout);
            toolbar = activity.FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.MainMenuToolbar);
            llPaginator = activity.FindViewById<LinearLayout>(Resource.Id.llPaginator);
            llPaginatorRoot = activity.FindViewById<LinearLayout>(Resource.Id.llPaginatorRoot);
            rlPaginatorRoot = activity.FindViewById<RelativeLayout>(Resource.Id.rlPaginatorRoot);
            vPaginatorProgress = activity.FindViewById<View>(Resource.Id.vPaginatorProgress);
            vPaginatorRemaining = activity.FindViewById<View>(Resource.Id.vPaginatorRemaining);
            tvPaginatorStatus = activity.FindViewById<TextView>(Resource.Id.tvPaginatorStatus);
            tvStatusMessage = activity.FindViewById<TextView>(Resource.Id.tvStatusMessage);

            /**binding UI **/
            gridLayoutManager = new GridLayoutManager(activity, State.VisualAdjuster.GetAdjustedDisplayColumns((1, 1), VisualContentType.Thumbnail));
            // The column count comes from the visual adjuster. Auto-measure is off and the view is
            // marked fixed size, so changes in adapter content do not resize the grid; real size
            // changes are handled in ThumbnailGridView_SizeChanged.
            gridLayoutManager.AutoMeasureEnabled = false;
            recyclerView.SetLayoutManager(gridLayoutManager);
            recyclerView.HasFixedSize = true;
            thumbnailGridAdapter = new ThumbnailGridAdapter<GalleryViewModel>();
            // Stable ids must be switched on before SetAdapter; RecyclerView throws if this flag
            // changes once the adapter has observers.
            thumbnailGridAdapter.HasStableIds = true;
            thumbnailGridAdapter.BindTo(activity, context, viewModel, gridLayoutManager);
            recyclerView.SetAdapter(thumbnailGridAdapter);

            //events
            viewModel.PropertyChanged += ViewModel_PropertyChanged;

            //adjust top bar based on scrolling
            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
                recyclerView.ScrollChange += RecyclerView_ScrollChange;
            else
                recyclerView.ViewTreeObserver.ScrollChanged += RecyclerView_ScrollChange;

            //update changes in size of the list
            recyclerView.SizeChanged += ThumbnailGridView_SizeChanged;

            OverrideTheme();
        }

        /// <summary>
        /// Sends a UserInfo notification straight to DoViewModel_PropertyChanged rather than
        /// through the ViewModel_PropertyChanged event handler.
        /// </summary>
        internal void BindNavigationDrawer()
        {
            DoViewModel_PropertyChanged(this, new PropertyChangedEventArgs(nameof(GalleryViewModel.UserInfo)));
        }

        /// <summary>
        /// Handlers are removed before the views are disposed, so a late event cannot reach a field
        /// that has been nulled. The API-level branch must match DoBind, or the handler stays on
        /// the other event.
        /// </summary>
        private protected override void DoUnbind()
        {
            base.DoUnbind();

            // Un-wire events
            if(Build.VERSION.SdkInt >= BuildVersionCodes.M)
                recyclerView.ScrollChange -= RecyclerView_ScrollChange;
            else
                recyclerView.ViewTreeObserver.ScrollChanged -= RecyclerView_ScrollChange;
            recyclerView.SizeChanged -= ThumbnailGridView_SizeChanged;
            viewModel.PropertyChanged -= ViewModel_PropertyChanged;

            // Each call disposes the Java peer and sets the field to null, so the binder cannot be
            // used again without another DoBind.
            GCHelper.DisposeAndSetNull(ref rootLayout);
            GCHelper.DisposeAndSetNull(ref recyclerView);
            GCHelper.DisposeAndSetNull(ref appBarLayout);
            GCHelper.DisposeAndSetNull(ref collapsingToolbarLayout);
            GCHelper.DisposeAndSetNull(ref toolbar);
            GCHelper.DisposeAndSetNull(ref llPaginator);
            GCHelper.DisposeAndSetNull(ref llPaginatorRoot);
            GCHelper.DisposeAndSetNull(ref rlPaginatorRoot);
            GCHelper.DisposeAndSetNull(ref vPaginatorProgress);
            GCHelper.DisposeAndSetNull(ref vPaginatorRemaining);
            GCHelper.DisposeAndSetNull(ref tvPaginatorStatus);
            GCHelper.DisposeAndSetNull(ref tvStatusMessage);
            GCHelper.DisposeAndSetNull(ref gridLayoutManager);
            GCHelper.DisposeAndSetNull(ref thumbnailGridAdapter);
            GCHelper.DisposeAndSetNull(ref actionStandardMode);
            GCHelper.DisposeAndSetNull(ref actionBatchDownloadMode);
            GCHelper.DisposeAndSetNull(ref actionSlideshowMode);
            GCHelper.DisposeAndSetNull(ref actionSetTags);
            GCHelper.DisposeAndSetNull(ref actionSettings);
            GCHelper.DisposeAndSetNull(ref actionDownloadAllHighlighted);
            GCHelper.DisposeAndSetNull(ref actionCheckActiveDownloads);
            GCHelper.DisposeAndSetNull(ref actionSlideshowSelected);
            GCHelper.DisposeAndSetNull(ref actionSlideshowRandom);
            GCHelper.DisposeAndSetNull(ref actionCancel);
            GCHelper.DisposeAndSetNull(ref actionCheckNews);
            GCHelper.DisposeAndSetNull(ref actionSecondaryCheckNews);
        }

        /// <summary>
        /// After the base refresh, replays every name in listeningViewModelProperties through
        /// DoViewModel_PropertyChanged so the views match the current view-model state.
        /// </summary>
        private protected override void DoEnforceUpdate()
        {
            base.DoEnforceUpdate();
            InvokeUpdate(DoViewModel_PropertyChanged, listeningViewModelProperties);
        }

        /// <summary>
        /// Dispatches on the property name; names without a case are ignored. Menu-item cases use
        /// null checks because the items may not be assigned yet, and their property setters replay
        /// the visibility when they are.
        /// </summary>
        private protected override void DoViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                #region Properties that update my controls
                /*
                * Anything that has the possibility of updating a visual
                * component must go here
                */

                case nameof(GalleryViewModel.Title):
                    (toolbar.TitleFormatted as SpannableString)?.Dispose();
                    // The old formatted title is disposed above before it is replaced, so repeated
                    // title changes do not keep native span objects alive; the new title is
                    // painted white.
                    toolbar.TitleFormatted = viewModel.Title.PaintText(Color.White);
                    break;
                case nameof(GalleryViewModel.ActionStandardModeIsVisible):
                    ActionStandardMode?.SetVisible(viewModel.ActionStandardModeIsVisible);
                    break;
                case nameof(GalleryViewModel.ActionBatchDownloadModeIsVisible):
                    ActionBatchDownloadMode?.SetVisible(viewModel.ActionBatchDownloadModeIsVisible);
                    break;
                case nameof(GalleryViewModel.ActionSetTagsIsVisible):
                    ActionSetTags?.SetVisible(viewModel.ActionSetTagsIsVisible);
                    break;
                case nameof(GalleryViewModel.ActionSettingsIsVisible):
                    ActionSettings?.SetVisible(viewModel.ActionSettingsIsVisible);
                    break;
                case nameof(GalleryViewModel.ActionDownloadAllHighlightedIsVisible):
                    ActionDownloadAllHighlighted?.SetVisible(viewModel.ActionDownloadAllHighlightedIsVisible);
                    break;

                // Both flags share one menu item. It is visible when either flag is true, and its
                // tvFriend badge shows only for the secondary flag. For example, primary true and
                // secondary false leaves the item visible and the badge gone.
                case nameof(GalleryViewModel.ActionCheckActiveDownloadsIsVisible):
                case nameof(GalleryViewModel.ActionSecondaryCheckActiveDownloadsIsVisible):
                {
                    if (ActionCheckActiveDownloads != null)
                    {
                        ActionCheckActiveDownloads?.SetVisible(
                            viewModel.ActionCheckActiveDownloadsIsVisible ||
                            viewModel.ActionSecondaryCheckActiveDownloadsIsVisible);

                        var tvFriend = ActionCheckActiveDownloads.ActionView?.FindViewById<TextView>(Resource.Id.tvFriend);
                        if (tvFriend != null)
                            if (viewModel.ActionSecondaryCheckActiveDownloadsIsVisible)
                                tvFriend.Visibility = ViewStates.Visible;
                            else
                                tvFriend.Visibility = ViewStates.Gone;
                    }
                    break;
                }
                // Unlike the case above, this one requires the item to have an action view
                // containing tvFriend, since neither is null-checked.
                case nameof(GalleryViewModel.DownloadsShortestSummaryText):
                {
                    if (ActionCheckActiveDownloads != null)
                    {
                        var tvFriend = ActionCheckActiveDownloads.ActionView.FindViewById<TextView>(Resource.Id.tvFriend);
                        tvFriend.Text = viewModel.DownloadsShortestSummaryText;
                    }
                    break;
                }

                case nameof(GalleryViewModel.ActionCancelIsVisible):
                    ActionCancel?.SetVisible(viewModel.ActionCancelIsVisible);
                    break;

                // The view is hidden when the assigned text is null, empty or whitespace, so an
                // empty message takes no layout space.
                case nameof(GalleryViewModel.StatusMessage):
                    tvStatusMessage.Text = viewModel.StatusMessage;
                    tvStatusMessage.Visibility = string.IsNullOrWhiteSpace(tvStatusMessage.Text) ? ViewStates.Gone : ViewStates.Visible;
                    break;

                case nameof(GalleryViewModel.PaginatorStatus):
                    tvPaginatorStatus.Text = viewModel.PaginatorStatus;
                    break;
                // The bar width is the smallest positive measured width of the status text seen so
                // far. It is kept in a static on GalleryViewModel, so it is shared by every
                // gallery instance, and it is never less than 100. For example, with nothing
                // stored and a measured width of 80, the stored value becomes 80 and rootWidth is
                // 100. With 240, rootWidth is 240.
                case nameof(GalleryViewModel.PaginatorProgress):
                {
                    var w = tvPaginatorStatus.MeasuredWidth;

                    if (w > 0)
                    {
                        if (GalleryViewModel.MinKnownPaginatorStatusTextWidth == 0 ||
                            w < GalleryViewModel.MinKnownPaginatorStatusTextWidth)
                            GalleryViewModel.MinKnownPaginatorStatusTextWidth = w;
                    }

                    var rootWidth = Math.Max(100d, GalleryViewModel.MinKnownPaginatorStatusTextWidth);

                    // Progress, on a 0–100 scale, is mapped onto 0–rootWidth. The remaining view
                    // takes the rest, so the two widths add up to rootWidth, apart from truncation
                    // to int.
                    vPaginatorProgress.LayoutParameters.Width = (int)
                        ScaleHelper.GetLinearScaledValueToTarget(
                            (0d, viewModel.PaginatorProgress, 100d),
                            (0d, rootWidth));
                    vPaginatorRemaining.LayoutParameters.Width = (int)
                        (rootWidth - vPaginatorProgress.LayoutParameters.Width);

                    // The horizontal padding of the paginator root follows PaginatorOffset only
                    // while the paginator is shown; the vertical padding is copied from
                    // llPaginator.
                    if (viewModel.ShowPaginator)
                        llPaginatorRoot.SetPadding(viewModel.PaginatorOffset, llPaginator.PaddingTop, viewModel.PaginatorOffset, llPaginator.PaddingBottom);
                    break;
                }
                case nameof(GalleryViewModel.ShowPaginator):
                    llPaginator.Visibility = viewModel.ShowPaginator ? ViewStates.Visible : ViewStates.Gone;
                    break;
                #endregion
            }
        }

        /// <summary>
        /// The offset goes to the view model only when the grid has children, and
        /// UpdateScrollViewer runs only when it can execute. If the grid can scroll, the tint is
        /// recomputed only for a new offset. If it cannot, the bar is expanded and made fully
        /// opaque once, and disabling is posted to run later on the UI thread, after SetExpanded
        /// has been issued.
        /// </summary>
        private void UpdateDueToScrollChanged(int scrolly, bool canScrollY)
        {
            if (recyclerView.ChildCount > 0)
            {
                viewModel.ImageGridVerticalOffset = scrolly;
                if (viewModel.UpdateScrollViewer.CanExecute(null))
                    viewModel.UpdateScrollViewer.Execute(null);
            }

            if (canScrollY)
            {
                var shouldLockIn = lastKnownScrollPos != scrolly;
                if (shouldLockIn)
                    lastKnownScrollPos = scrolly;

                //set the transparency of the main bar
                if (shouldLockIn)
                    TransparentizeToolbar(scrolly);

                EnableToolbarScrolling();
            }
            else
            {
                if (isToolbarScrollingEnabled)
                {
                    appBarLayout.SetExpanded(true);
                    TransparentizeToolbar(0);
                    appBarLayout.Post(() => DisableToolbarScrolling());
                }
            }
        }

        /// <summary>
        /// Opacity is the offset divided by the toolbar height, so it stays 0 for a non-positive
        /// offset or a zero height. For example, offset 56 with height 112 gives 0.5, halved to
        /// 0.25; offset 300 with height 100 gives 3, halved and clamped to 1. From a ratio of 5
        /// upward nothing is recoloured, so the last colour stays.
        /// </summary>
        private void TransparentizeToolbar(int verticalOffset)
        {
            if (toolbar == null)
                return;

            var opacity = 0.0;
            if (verticalOffset > 0)
                if (toolbar.Height > 0)
                    opacity = (double)verticalOffset / toolbar.Height;

            if (opacity < 5)
            {
                opacity = MathHelper.Clamp(opacity / 2, 0, 1);

                // The toolbar background must be a ColorDrawable or the cast throws. Window
                // colours are updated only when the bar colour actually changes.
                var drawable = (ColorDrawable)toolbar.Background;
                var color = ColorHelper.BlendColors(
                    ThemeManager.CurrentTheme.MainMenuBarColor,
                    ThemeManager.CurrentTheme.TraslucentMainMenuBarColor,
                    opacity);
                if (color != drawable.Color)
                {
                    drawable.Color = color;
                    toolbar.Background = drawable;

                    // The status colour uses the same blend, but its translucent end is first
                    // darkened 17% toward black. The navigation bar is recoloured on every change,
                    // from the status colour when that setting is on and from a fixed background
                    // blend otherwise.
                    var statusColor = ColorHelper.BlendColors(
                        ThemeManager.CurrentTheme.MainMenuBarColor,
                        ColorHelper.BlendColors(
                            ThemeManager.CurrentTheme.TraslucentMainMenuBarColor,
                            ThemeManager.CurrentTheme.BlackColor,
                            0.17),
                        opacity);

                    if (State.SettingsSet?.DeviceSettings?.UseColorStatusBar == true)
                        activity.Window.SetStatusBarColor(ColorHelper.BlendColors(statusColor, ThemeManager.CurrentTheme.BlackColor, ThemeManager.CurrentTheme.StatusBarBlendFactor));

                    if (State.SettingsSet?.DeviceSettings?.UseColorNavigationBar == true)
                        activity.Window.SetNavigationBarColor(ColorHelper.BlendColors(statusColor, ThemeManager.CurrentTheme.BlackColor, ThemeManager.CurrentTheme.NavigationBarBlendFactor));
                    else
                        activity.Window.SetNavigationBarColor(ColorHelper.BlendColors(ThemeManager.CurrentTheme.BackgroundColor, ThemeManager.CurrentTheme.BlackColor, ThemeManager.CurrentTheme.NavigationBarGalleryBlendFactor));
                }
            }
        }

        /// <summary>
        /// Scroll plus exit-until-collapsed lets the collapsing toolbar scroll away down to its
        /// collapsed height. Reassigning LayoutParameters is what makes the new flags take effect.
        /// </summary>
        private void EnableToolbarScrolling()
        {
            if (!isToolbarScrollingEnabled)
            {
                var layoutParams = (AppBarLayout.LayoutParams)collapsingToolbarLayout.LayoutParameters;
                layoutParams.ScrollFlags = AppBarLayout.LayoutParams.ScrollFlagScroll | AppBarLayout.LayoutParams.ScrollFlagExitUntilCollapsed;
                collapsingToolbarLayout.LayoutParameters = layoutParams;
                isToolbarScrollingEnabled = true;
            }
        }

        /// <summary>
        /// NoScroll pins the app bar; this is used when the grid content fits without scrolling.
        /// </summary>
        private void DisableToolbarScrolling()
        {
            if (isToolbarScrollingEnabled)
            {
                var layoutParams = (AppBarLayout.LayoutParams)collapsingToolbarLayout.LayoutParameters;
                layoutParams.ScrollFlags = AppBarLayout.LayoutParams.ScrollFlagNoScroll;
                collapsingToolbarLayout.LayoutParameters = layoutParams;
                isToolbarScrollingEnabled = false;
            }
        }

        /// <summary>
        /// One handler serves both scroll events. Content is scrollable when the total scroll range
        /// exceeds the visible extent. The offset is the first visible row times the static row
        /// height, plus how far the top child is hidden. For example, with 3 columns, first visible
        /// item 7, row height 300 and top child at -40, the offset is 2·300+40 = 640.
        /// </summary>
        private void RecyclerView_ScrollChange(object sender, EventArgs e)
        {
            var canScrollY = (recyclerView.ComputeVerticalScrollRange() > recyclerView.ComputeVerticalScrollExtent());
            if (canScrollY)
            {
                var topView = recyclerView.GetChildAt(0);
                var scrolly = -topView.Top + (int)((gridLayoutManager.FindFirstVisibleItemPosition() / State.VisualAdjuster.GetAdjustedDisplayColumns((1, 1), VisualContentType.Thumbnail)) * BasicImageData.StaticBroadcastDisplayHeight);
                UpdateDueToScrollChanged(scrolly, canScrollY);
            }
            else
                UpdateDueToScrollChanged(0, canScrollY);
        }

        /// <summary>
        /// Acts only when the size differs from what the view model already has; the viewport and
        /// grid sizes both take the new dimensions. When the column count changes, the adapter is
        /// told to recalculate before SpanCount is set. Item sizes are then checked after any size
        /// change.
        /// </summary>
        private void ThumbnailGridView_SizeChanged(int width, int height, int oldWidth, int oldHeight)
        {
            if (viewModel.ImageGridViewportWidth != width || viewModel.ImageGridViewportHeight != height)
            {
                viewModel.ImageGridViewportWidth = width;
                viewModel.ImageGridViewportHeight = height;
                viewModel.ImageGridWidth = width;
                viewModel.ImageGridHeight = height;

                var spanCount = State.VisualAdjuster.GetAdjustedDisplayColumns((1, 1), VisualContentType.Thumbnail);
                if (gridLayoutManager.SpanCount != spanCount)
                {
                    thumbnailGridAdapter.RequestCalculatingNewSizes();
                    gridLayoutManager.SpanCount = spanCount;
                }

                thumbnailGridAdapter?.EnsureSizesAreUpdated();
            }
        }

        /// <summary>
        /// Used as the back callback handed to the activated view models.
        /// </summary>
        private void GoBack()
        {
            activity.OnBackPressed();
        }

        /// <summary>
        /// TryActivateAndAddToStack receives a launcher and an activate delegate. The launcher
        /// starts the activity with a "__vmr" extra built by State.MakeExtra from the new view
        /// model and returns true. The activate delegate gives that view model GoBack as its
        /// callback.
        /// </summary>
        private void GoToSyncSettings()
        {
            State.TryActivateAndAddToStack<SettingsSyncViewModel>(
                newViewModel =>
                {
                    var intent = new Android.Content.Intent(context, typeof(SyncSettingsActivity));
                    intent.PutExtra("__vmr", State.MakeExtra(newViewModel));
                    activity.StartActivity(intent);
                    return true;
                },
                activate: (newViewModel, onSuccess, onFailure) =>
                    newViewModel.Activate<SettingsSyncViewModel>(GoBack, onSuccess, onFailure)
            );
        }

        /// <summary>
        /// Passes the registration request and device options through, with
        /// GoBackTwiceAndGoToSyncSetings and GoBack as the view model's navigation callbacks.
        /// </summary>
        private void GoToDeviceRegistration(DeviceRegistrationRequest deviceRegistrationRequest, IEnumerable<DeviceInformation> options)
        {
            State.TryActivateAndAddToStack<SettingsSyncDeviceViewModel>(
                newViewModel =>
                {
                    var intent = new Android.Content.Intent(context, typeof(SyncDeviceActivity));
                    intent.PutExtra("__vmr", State.MakeExtra(newViewModel));
                    activity.StartActivity(intent);
                    return true;
                },
                activate: (newViewModel, onSuccess, onFailure) =>
                    newViewModel.Activate<SettingsSyncDeviceViewModel>(deviceRegistrationRequest, options, GoBackTwiceAndGoToSyncSetings, GoBack, onSuccess, onFailure)
            );
        }

        /// <summary>
        /// Gives the setup view model GoToDeviceRegistration, so that setup can open the
        /// registration screen from here.
        /// </summary>
        private void GoToSyncSetup()
        {
            State.TryActivateAndAddToStack<SettingsSyncSetupViewModel>(
                newViewModel =>
                {
                    var intent = new Android.Content.Intent(context, typeof(SyncSetupActivity));
                    intent.PutExtra("__vmr", State.MakeExtra(newViewModel));
                    activity.StartActivity(intent);
                    return true;
                },
                activate: (newViewModel, onSuccess, onFailure) =>
                    newViewModel.Activate<SettingsSyncSetupViewModel>(GoToDeviceRegistration, GoBackOnceAndGoToSyncSetings, GoBack, onSuccess, onFailure)
            );
        }

        /// <summary>
        /// ClearTop with SingleTop brings an existing MainActivity forward, closing the activities
        /// above it. The extra comes from the first navigation-stack entry. The stack is then reset
        /// to one entry, and sync settings are opened on top.
        /// </summary>
        private void GoBackOnceAndGoToSyncSetings()
        {
            /** CLEAR STACK AND GO BACK TO MAIN VIEW MODEL **/
            var intent = new Android.Content.Intent(context, typeof(MainActivity));
            intent.PutExtra("__vmr", State.MakeExtra(State.NavigationStack.ElementAt(0))); //THIS IS obviously hardcoded and not dynamic
            intent.AddFlags(Android.Content.ActivityFlags.ClearTop);
            intent.AddFlags(Android.Content.ActivityFlags.SingleTop);
            activity.StartActivity(intent);

            State.ResetToRoot(1);

            /** NAVIGATE TO NEXT **/
            GoToSyncSettings();
        }

        /// <summary>
        /// Performs the same steps as GoBackOnceAndGoToSyncSetings: return to MainActivity, reset
        /// the stack to one entry, then open sync settings.
        /// </summary>
        private void GoBackTwiceAndGoToSyncSetings()
        {
            /** CLEAR STACK AND GO BACK TO MAIN VIEW MODEL **/
            var intent = new Android.Content.Intent(context, typeof(MainActivity));
            intent.PutExtra("__vmr", State.MakeExtra(State.NavigationStack.ElementAt(0))); //THIS IS obviously hardcoded and not dynamic
            intent.AddFlags(Android.Content.ActivityFlags.ClearTop);
            intent.AddFlags(Android.Content.ActivityFlags.SingleTop);
            activity.StartActivity(intent);

            State.ResetToRoot(1);

            /** NAVIGATE TO NEXT **/
            GoToSyncSettings();
        }

        /// <summary>
        /// The launcher matches the other navigation helpers; showLoginRequiredMessage is passed on
        /// as the second activation argument, after a fixed false.
        /// </summary>
        private void GoToLogin(bool showLoginRequiredMessage)
        {
            State.TryActivateAndAddToStack<LoginViewModel>(
                newViewModel =>
                {
                    var intent = new Android.Content.Intent(context, typeof(LoginActivity));
                    intent.PutExtra("__vmr", State.MakeExtra(newViewModel));
                    activity.StartActivity(intent);
                    return true;
                },
                activate: (newViewModel, onSuccess, onFailure) =>
                    newViewModel.Activate<LoginViewModel>(false, showLoginRequiredMessage, onSuccess, onFailure)
            );
        }
    }
}
