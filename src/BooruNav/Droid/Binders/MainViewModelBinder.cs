/*
 * Binds a MainViewModel to the main Android screen. On bind it looks up the layout's views, builds
 * the thumbnail grid from a GridLayoutManager and a ThumbnailGridAdapter, and subscribes to the
 * view model's PropertyChanged and to the grid's scroll and size events. Every property change
 * goes through DoViewModel_PropertyChanged, which updates the toolbar title, menu item visibility,
 * the news and downloads badges, the status line and the paginator bar; grid scrolling is fed back
 * into the view model and also tints the toolbar and system bars. The navigation drawer is bound
 * later, once its header views can be found, through the nested UserInfoBindingDefinition, and its
 * menu items open the login, downloads, favorites and sync screens through
 * State.TryActivateAndAddToStack. DoUnbind detaches everything DoBind attached and releases every
 * held view, menu item, adapter and layout manager.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using AndroidX.CoordinatorLayout.Widget;
using AndroidX.DrawerLayout.Widget;
using AndroidX.RecyclerView.Widget;
using Bumptech.Glide;
using BooruNav.Droid.Adapters;
using BooruNav.Droid.PlatformUtils;
using BooruNav.Droid.Views;
using BooruNav.Helpers;
using BooruNav.Interfaces;
using BooruNav.Models;
using BooruNav.Models.ApiService;
using BooruNav.Services;
using static BooruNav.Services.ApiService;
using BooruNav.ViewModels;
using DalbeNia.Booru.Models;
using DalbeNia.Emvvm;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Binding;
using DalbeNia.Helpers;
using Google.Android.Material.AppBar;
using Google.Android.Material.Dialog;
using Google.Android.Material.Navigation;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace BooruNav.Droid.Binders
{
    /// <summary>
    /// Binder for the main gallery screen; the activity, context and viewModel fields it reads come
    /// from SimpleViewModelBinder, and DoBind must run before any handler here, since the handlers
    /// use the views it looks up.
    /// </summary>
    internal class MainViewModelBinder : SimpleViewModelBinder<MainViewModel>
    {
        #region Variables
        /// Backing fields
        private IMenuItem actionStandardMode;
        /// <summary>
        /// Toolbar menu items are not looked up by the binder; they are handed in through the
        /// internal properties below and stay null until then, which is why most updates reach them
        /// through null-conditional calls.
        /// </summary>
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

        /// Bindable references
        internal DrawerLayout dlNavigation;
        /// <summary>
        /// Drawer view and the five drawer menu items below stay null until
        /// DlNavigation_DrawerStateChanged finds them; UserInfoBindingDefinition.DoBind then shows
        /// or hides those items by login state.
        /// </summary>
        private NavigationView nvNavigation;
        private AppBarLayout appBarLayout;
        private CollapsingToolbarLayout collapsingToolbarLayout;
        private Toolbar toolbar;
        private ThumbnailGridView recyclerView;
        private CoordinatorLayout rootLayout;
        private LinearLayout llPaginator;
        private LinearLayout llPaginatorRoot;
        private RelativeLayout rlPaginatorRoot;
        private View vPaginatorProgress;
        private View vPaginatorRemaining;
        private TextView tvPaginatorStatus;
        private TextView tvStatusMessage;
        private IMenuItem iLogin;
        private IMenuItem iDownloads;
        private IMenuItem iFavorites;
        private IMenuItem iSyncSettings;
        private IMenuItem iLogout;
        /// <summary>
        /// Null until the drawer is bound; DlNavigation_DrawerStateChanged also treats a non-null
        /// value as "already bound" and does nothing more.
        /// </summary>
        private UserInfoBindingDefinition UserInfoBinding;

        /// Properties
        internal IMenuItem ActionStandardMode
        {
            get { return actionStandardMode; }
            set 
            { 
                actionStandardMode = value;
            }
        }

        internal IMenuItem ActionBatchDownloadMode
        {
            get { return actionBatchDownloadMode; }
            set 
            { 
                actionBatchDownloadMode = value;
            }
        }

        internal IMenuItem ActionSlideshowMode
        {
            get { return actionSlideshowMode; }
            set 
            { 
                actionSlideshowMode = value;
            }
        }

        /// <summary>
        /// Mutate gives the item's icon its own drawable state, so later tinting of this icon does
        /// not change other users of the same drawable. The visibility event is then replayed
        /// through the normal PropertyChanged path, because the view model may have raised it
        /// before this item existed.
        /// </summary>
        internal IMenuItem ActionSetTags
        {
            get { return actionSetTags; }
            set 
            { 
                actionSetTags = value;
                actionSetTags?.Icon.Mutate();
                ViewModel_PropertyChanged(viewModel, new System.ComponentModel.PropertyChangedEventArgs(nameof(viewModel.ActionSetTagsIsVisible)));
            }
        }

        /// <summary>
        /// Same pattern as ActionSetTags: keep the item, give its icon its own state, then replay
        /// the visibility property so the new item matches the current view model.
        /// </summary>
        internal IMenuItem ActionSettings
        {
            get { return actionSettings; }
            set 
            { 
                actionSettings = value;
                actionSettings?.Icon.Mutate();
                ViewModel_PropertyChanged(viewModel, new System.ComponentModel.PropertyChangedEventArgs(nameof(viewModel.ActionSettingsIsVisible)));
            }
        }

        /// <summary>
        /// Replays ActionDownloadAllHighlightedIsVisible so the item takes its current visibility
        /// right after assignment.
        /// </summary>
        internal IMenuItem ActionDownloadAllHighlighted
        {
            get { return actionDownloadAllHighlighted; }
            set 
            { 
                actionDownloadAllHighlighted = value;
                actionDownloadAllHighlighted.Icon.Mutate();
                ViewModel_PropertyChanged(viewModel, new System.ComponentModel.PropertyChangedEventArgs(nameof(viewModel.ActionDownloadAllHighlightedIsVisible)));
            }
        }

        /// <summary>
        /// Replays the primary visibility property; its case in DoViewModel_PropertyChanged also
        /// reads the secondary flag and sets the badge text view in the item's action view.
        /// </summary>
        internal IMenuItem ActionCheckActiveDownloads
        {
            get { return actionCheckActiveDownloads; }
            set 
            { 
                actionCheckActiveDownloads = value;
                actionCheckActiveDownloads?.Icon?.Mutate();
                ViewModel_PropertyChanged(viewModel, new System.ComponentModel.PropertyChangedEventArgs(nameof(viewModel.ActionCheckActiveDownloadsIsVisible)));
            }
        }

        /// <summary>
        /// Replays ActionCancelIsVisible so the cancel item is shown or hidden according to the
        /// current view model state.
        /// </summary>
        internal IMenuItem ActionCancel
        {
            get { return actionCancel; }
            set 
            { 
                actionCancel = value;
                actionCancel.Icon.Mutate();
                ViewModel_PropertyChanged(viewModel, new System.ComponentModel.PropertyChangedEventArgs(nameof(viewModel.ActionCancelIsVisible)));
            }
        }

        /// <summary>
        /// Replays both news properties. The UnreadNewsAvailable case needs
        /// ActionSecondaryCheckNews too, so it only takes effect once both news items are assigned,
        /// whichever comes last.
        /// </summary>
        internal IMenuItem ActionCheckNews
        {
            get { return actionCheckNews; }
            set 
            { 
                actionCheckNews = value;
                actionCheckNews.Icon.Mutate();
                ViewModel_PropertyChanged(viewModel, new System.ComponentModel.PropertyChangedEventArgs(nameof(viewModel.UnreadNewsAvailable)));
                ViewModel_PropertyChanged(viewModel, new System.ComponentModel.PropertyChangedEventArgs(nameof(viewModel.UnreadNewsCount)));
            }
        }

        /// <summary>
        /// Replays only UnreadNewsAvailable, which decides which of the two news items is visible;
        /// the count text lives on the primary item.
        /// </summary>
        internal IMenuItem ActionSecondaryCheckNews
        {
            get { return actionSecondaryCheckNews; }
            set 
            { 
                actionSecondaryCheckNews = value;
                actionSecondaryCheckNews?.Icon?.Mutate();
                ViewModel_PropertyChanged(viewModel, new System.ComponentModel.PropertyChangedEventArgs(nameof(viewModel.UnreadNewsAvailable)));
            }
        }

        /// Custom code
        private readonly static string[] listeningViewModelProperties = new string[] {
            nameof(MainViewModel.IsAdFree),
            nameof(MainViewModel.Title),
            nameof(MainViewModel.ActionBatchDownloadModeIsVisible),
            nameof(MainViewModel.ActionCancelIsVisible),
            nameof(MainViewModel.ActionCheckActiveDownloadsIsVisible),
            nameof(MainViewModel.ActionDownloadAllHighlightedIsVisible),
            nameof(MainViewModel.ActionSecondaryCheckActiveDownloadsIsVisible),
            nameof(MainViewModel.ActionSetTagsIsVisible),
            nameof(MainViewModel.ActionSettingsIsVisible),
            nameof(MainViewModel.ActionSlideshowRandomIsVisible),
            nameof(MainViewModel.ActionSlideshowSelectedIsVisible),
            nameof(MainViewModel.ActionStandardModeIsVisible),
            nameof(MainViewModel.BackgroundWorkingIsVisible),
            nameof(MainViewModel.DownloadsShortestSummaryText),
            nameof(MainViewModel.UnreadNewsAvailable),
            nameof(MainViewModel.UnreadNewsCount),
            nameof(MainViewModel.ShowingPatreonProgressTemporally),
            nameof(MainViewModel.ShowPaginator),
            nameof(MainViewModel.PaginatorProgress),
            nameof(MainViewModel.PaginatorStatus),
            nameof(MainViewModel.StatusMessage),
            nameof(MainViewModel.PaginatorOffset),
            nameof(MainViewModel.UserInfo)
        };

        /// <summary>
        /// Event args are built once and shared. UserInfoBindingDefinition.DoBind passes them to
        /// ForcePropertyChanged so that every user info field is pushed to the drawer header right
        /// after a new item is bound.
        /// </summary>
        private readonly static PropertyChangedEventArgs[] listeningUserInfoProperties = 
            new string[] {
                nameof(UserInfoResponse.ProfileHeader),
                nameof(UserInfoResponse.ProfilePicture),
                nameof(UserInfoResponse.HasProfilePicture),
                nameof(UserInfoResponse.DisplayTitle),
                nameof(UserInfoResponse.IsLoggedIn),
                nameof(UserInfoResponse.Username)
            }
            .Select(x => new PropertyChangedEventArgs(x))
            .ToArray();

        /// <summary>
        /// The adapter is created in DoBind and also receives gridLayoutManager there;
        /// UpdateColumns and the size handler tell it when cell sizes must be recalculated.
        /// </summary>
        internal BooruNav.Droid.Adapters.ThumbnailGridAdapter<MainViewModel> thumbnailGridAdapter;
        internal GridLayoutManager gridLayoutManager;

        /// <summary>
        /// Offset the toolbar was last tinted for; UpdateDueToScrollChanged tints again only when
        /// the offset differs from it.
        /// </summary>
        private int lastKnownScrollPos = 0;
        /// <summary>
        /// Mirrors the collapsing toolbar's scroll flags, starting as enabled;
        /// EnableToolbarScrolling and DisableToolbarScrolling rewrite the layout params only when
        /// this flag says the state actually changes.
        /// </summary>
        private bool isToolbarScrollingEnabled = true;
        /// <summary>
        /// Time of the last logout tap that only showed the confirmation toast; a second tap within
        /// one second of it performs the logout.
        /// </summary>
        private DateTime lastLogoutButtonTap = DateTime.Now;
        #endregion

        #region Constructors
        /// <summary>
        /// All state is set up in DoBind rather than here, since the views and view model are only
        /// available at bind time.
        /// </summary>
        public MainViewModelBinder() : base()
        {
        }
        #endregion

        #region Methods
        /// <summary>
        /// True once the drawer header view that matches the user's state can be found in the
        /// activity. When the user is logged in and has a profile picture, it looks for the profile
        /// info layout; in every other case it looks for the login button root.
        /// UserInfoBindingDefinition.DoBind chooses between the same two layouts.
        /// </summary>
        private bool CanBindNavigation => (viewModel?.UserInfo?.IsLoggedIn == true && viewModel?.UserInfo?.HasProfilePicture == true) ?
            activity.FindViewById<RelativeLayout>(Resource.Id.rlUserProfileInfo) != null :
            activity.FindViewById<LinearLayout>(Resource.Id.llLoginButtonRoot) != null;

        /// <summary>
        /// Only the paginator progress rectangle is themed here; it has to run after DoBind has
        /// looked up vPaginatorProgress.
        /// </summary>
        private void OverrideTheme()
        {
            ThemeHelper.ApplyThemeTo(
                activity: activity,
                rectangles: new View[] {
                    vPaginatorProgress,
                });
        }

        /// <summary>
        /// The order matters: views first, then the grid, then the event subscriptions, because the
        /// handlers use every view looked up here.
        /// </summary>
        private protected override void DoBind()
        {
            dlNavigation = activity.FindViewById<DrawerLayout>(Resource.Id.dlNavigation);
            rootLayout = activity.FindViewById<CoordinatorLayout>(Resource.Id.rootLayout);
            recyclerView = activity.FindViewById<ThumbnailGridView>(Resource.Id.rvImageGrid);
            appBarLayout = activity.FindViewById<AppBarLayout>(Resource.Id.appBarLayout);
            collapsingToolbarLayout = activity.FindViewById<CollapsingToolbarLayout>(Resource.Id.collapsingToolbarLayout);
            toolbar = activity.FindViewById<Toolbar>(Resource.Id.toolbar);
            llPaginator = activity.FindViewById<LinearLayout>(Resource.Id.llPaginator);
            llPaginatorRoot = activity.FindViewById<LinearLayout>(Resource.Id.llPaginatorRoot);
            rlPaginatorRoot = activity.FindViewById<RelativeLayout>(Resource.Id.rlPaginatorRoot);
            vPaginatorProgress = activity.FindViewById<View>(Resource.Id.vPaginatorProgress);
            vPaginatorRemaining = activity.FindViewById<View>(Resource.Id.vPaginatorRemaining);
            tvPaginatorStatus = activity.FindViewById<TextView>(Resource.Id.tvPaginatorStatus);
            tvStatusMessage = activity.FindViewById<TextView>(Resource.Id.tvStatusMessage);

            // The starting span count comes from the visual adjuster's thumbnail column count;
            // UpdateColumns later changes it when the settings or viewport change.
            gridLayoutManager = new GridLayoutManager(activity, State.VisualAdjuster.GetAdjustedDisplayColumns((1, 1), VisualContentType.Thumbnail));
            gridLayoutManager.AutoMeasureEnabled = false;
            recyclerView.SetLayoutManager(gridLayoutManager);
            recyclerView.HasFixedSize = true;
            // HasStableIds is set before SetAdapter, because RecyclerView refuses to change it
            // once the adapter has registered observers.
            thumbnailGridAdapter = new ThumbnailGridAdapter<MainViewModel>();
            thumbnailGridAdapter.HasStableIds = true;
            thumbnailGridAdapter.BindTo(activity, context, viewModel, gridLayoutManager);
            recyclerView.SetAdapter(thumbnailGridAdapter);

            /// Bind events
            viewModel.PropertyChanged += ViewModel_PropertyChanged;

            // View.ScrollChange only exists from API 23 (M). Older devices use the view tree's
            // ScrollChanged, which fires for scrolling anywhere in the tree. Both paths reach the
            // same handler, which recomputes the offset from the grid itself.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                recyclerView.ScrollChange += RecyclerView_ScrollChange;
            }
            else
            {
                recyclerView.ViewTreeObserver.ScrollChanged += RecyclerView_ScrollChange;
            }

            recyclerView.SizeChanged += ThumbnailGridView_SizeChanged;

            /// Bind navigation
            if (CanBindNavigation)
            {
                // The header is already present, so the drawer is bound immediately. Both event
                // arguments are unused by the handler, so passing nulls is fine.
                DlNavigation_DrawerStateChanged(null, null);
            }
            else
            {
                // Otherwise binding is retried on each drawer state change until the header views
                // can be found; the handler removes itself once it succeeds.
                dlNavigation.DrawerStateChanged += DlNavigation_DrawerStateChanged;
            }

            OverrideTheme();
        }

        /// <summary>
        /// The UserInfoBinding null check makes this run at most once. The handler unsubscribes
        /// itself first, then finds the navigation view and its menu items, creates the nested
        /// binding, and pushes a UserInfo change so the first bind takes the same path as any later
        /// UserInfo update.
        /// </summary>
        private void DlNavigation_DrawerStateChanged(object sender, DrawerLayout.DrawerStateChangedEventArgs e)
        {
            if (UserInfoBinding == null && CanBindNavigation)
            {
                dlNavigation.DrawerStateChanged -= DlNavigation_DrawerStateChanged;

                nvNavigation = activity.FindViewById<NavigationView>(Resource.Id.nvNavigation);
                iLogin = nvNavigation.Menu.FindItem(Resource.Id.action_login);
                iDownloads = nvNavigation.Menu.FindItem(Resource.Id.action_downloads);
                iFavorites = nvNavigation.Menu.FindItem(Resource.Id.action_favorites);
                iSyncSettings = nvNavigation.Menu.FindItem(Resource.Id.action_syncSettings);
                iLogout = nvNavigation.Menu.FindItem(Resource.Id.action_logout);

                nvNavigation.NavigationItemSelected += NvNavigation_NavigationItemSelected;

                UserInfoBinding = new UserInfoBindingDefinition(activity, context, viewModel, this);
                DoViewModel_PropertyChanged(this, new PropertyChangedEventArgs(nameof(viewModel.UserInfo)));
            }
        }

        /// <summary>
        /// Lets the activity ask for the drawer header to be rebound to the current UserInfo; the
        /// UserInfo case does nothing until the drawer binding exists.
        /// </summary>
        internal void BindNavigationDrawer()
        {
            DoViewModel_PropertyChanged(this, new PropertyChangedEventArgs(nameof(viewModel.UserInfo)));
        }

        /// <summary>
        /// The base unbind runs first, then the nested user binding is disposed before the views it
        /// used are released. Each reference is passed by ref so the helper can clear the field,
        /// which leaves later updates to find the menu items null.
        /// </summary>
        private protected override void DoUnbind()
        {
            base.DoUnbind();

            GCHelper.DisposeAndSetNull(ref UserInfoBinding);

            // Uses the same SDK check as DoBind, so the handler is removed from the same event it
            // was added to.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                recyclerView.ScrollChange -= RecyclerView_ScrollChange;
            }
            else
            {
                recyclerView.ViewTreeObserver.ScrollChanged -= RecyclerView_ScrollChange;
            }
            recyclerView.SizeChanged -= ThumbnailGridView_SizeChanged;

            // nvNavigation is only set if the drawer was ever bound, so the item handler may never
            // have been attached.
            if (nvNavigation != null)
            {
                nvNavigation.NavigationItemSelected -= NvNavigation_NavigationItemSelected;
            }

            viewModel.PropertyChanged -= ViewModel_PropertyChanged;

            GCHelper.DisposeAndSetNull(ref iLogin);
            GCHelper.DisposeAndSetNull(ref iDownloads);
            GCHelper.DisposeAndSetNull(ref iFavorites);
            GCHelper.DisposeAndSetNull(ref iSyncSettings);
            GCHelper.DisposeAndSetNull(ref iLogout);

            GCHelper.DisposeAndSetNull(ref dlNavigation);
            GCHelper.DisposeAndSetNull(ref nvNavigation);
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
        /// Hands the handler and the full listeningViewModelProperties list to the base
        /// InvokeUpdate, so the views can be brought up to date with every listened property at
        /// once rather than waiting for individual change events.
        /// </summary>
        private protected override void DoEnforceUpdate()
        {
            base.DoEnforceUpdate();

            InvokeUpdate(DoViewModel_PropertyChanged, listeningViewModelProperties);
        }

        /// <summary>
        /// Names without a case here are ignored. Menu items may still be null, so their cases use
        /// null checks or null-conditionals.
        /// </summary>
        private protected override void DoViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            string propertyName = e.PropertyName;
            switch (propertyName)
            {
                // The previous formatted title is disposed only when it is a SpannableString; the
                // as-cast yields null otherwise, so nothing is disposed. The new title is painted
                // white.
                case nameof(viewModel.Title):
                    (toolbar.TitleFormatted as SpannableString)?.Dispose();
                    toolbar.TitleFormatted = TitleHelper.PaintText(viewModel.Title, Color.White, false);
                    break;

                case nameof(viewModel.ActionStandardModeIsVisible):
                    ActionStandardMode?.SetVisible(viewModel.ActionStandardModeIsVisible);
                    break;

                case nameof(viewModel.ActionBatchDownloadModeIsVisible):
                    ActionBatchDownloadMode?.SetVisible(viewModel.ActionBatchDownloadModeIsVisible);
                    break;

                case nameof(viewModel.ActionSetTagsIsVisible):
                    ActionSetTags?.SetVisible(viewModel.ActionSetTagsIsVisible);
                    break;

                case nameof(viewModel.ActionSettingsIsVisible):
                    ActionSettings?.SetVisible(viewModel.ActionSettingsIsVisible);
                    break;

                case nameof(viewModel.ActionDownloadAllHighlightedIsVisible):
                    ActionDownloadAllHighlighted?.SetVisible(viewModel.ActionDownloadAllHighlightedIsVisible);
                    break;

                // One menu item serves both flags: it is visible if either is set, and the status
                // text view inside its action view is shown only for the secondary flag.
                case nameof(viewModel.ActionCheckActiveDownloadsIsVisible):
                case nameof(viewModel.ActionSecondaryCheckActiveDownloadsIsVisible):
                    if (ActionCheckActiveDownloads != null)
                    {
                        ActionCheckActiveDownloads?
                            .SetVisible(viewModel.ActionCheckActiveDownloadsIsVisible || viewModel.ActionSecondaryCheckActiveDownloadsIsVisible);
                        // The action view may be missing, in which case only the item's visibility
                        // is changed.
                        TextView tvSecondayDownloadsStatus = ActionCheckActiveDownloads.ActionView?.FindViewById<TextView>(Resource.Id.tvDownloadStatus);
                        if (tvSecondayDownloadsStatus != null)
                        {
                            if (viewModel.ActionSecondaryCheckActiveDownloadsIsVisible)
                            {
                                tvSecondayDownloadsStatus.Visibility = ViewStates.Visible;
                            }
                            else
                            {
                                tvSecondayDownloadsStatus.Visibility = ViewStates.Gone;
                            }
                        }
                    }
                    break;

                // Writes the summary into the same tvDownloadStatus view that the previous case
                // shows or hides.
                case nameof(viewModel.DownloadsShortestSummaryText):
                    if (ActionCheckActiveDownloads != null)
                    {
                        TextView tvDownloadsStatus = ActionCheckActiveDownloads.ActionView.FindViewById<TextView>(Resource.Id.tvDownloadStatus);
                        tvDownloadsStatus.Text = viewModel.DownloadsShortestSummaryText;
                    }
                    break;

                case nameof(viewModel.ActionCancelIsVisible):
                    ActionCancel?.SetVisible(viewModel.ActionCancelIsVisible);
                    break;
                
                // Both news items must be present. ShowingNewsBadge picks which one is visible:
                // the primary item and its badge when true, and only the secondary item when
                // false, so exactly one of the two is shown.
                case nameof(viewModel.UnreadNewsAvailable):
                    if (ActionCheckNews != null && ActionSecondaryCheckNews != null)
                    {
                        if (IsBound && ActionCheckNews?.ActionView?.FindViewById<TextView>(Resource.Id.tvDownloadStatus) != null)
                        {
                            TextView tvProgressBar;
                            try
                            {
                                tvProgressBar = ActionCheckNews.ActionView.FindViewById<TextView>(Resource.Id.tvDownloadStatus);
                                tvProgressBar.Visibility = viewModel.ShowingNewsBadge ? ViewStates.Visible : ViewStates.Gone;
                                ActionCheckNews.SetVisible(viewModel.ShowingNewsBadge);
                                ActionSecondaryCheckNews.SetVisible(!viewModel.ShowingNewsBadge);
                            }
                            catch (Exception) { } /// Crappy workaround for Xamarin bug
                        }
                        else { /* Do nothing */ }
                    }
                    else { /* Do nothing */ }
                    break;

                // Only the badge text on the primary news item changes; its visibility is handled
                // by the UnreadNewsAvailable case.
                case nameof(viewModel.UnreadNewsCount):
                    if (ActionCheckNews != null)
                    {
                        if (IsBound && ActionCheckNews?.ActionView?.FindViewById<TextView>(Resource.Id.tvDownloadStatus) != null)
                        {
                            TextView tvProgressBar;
                            try
                            {
                                tvProgressBar = ActionCheckNews.ActionView.FindViewById<TextView>(Resource.Id.tvDownloadStatus);
                                tvProgressBar.Text = viewModel.UnreadNewsCount.ToString();
                            }
                            catch (Exception) { } /// Crappy workaround for Xamarin bug
                        }
                        else { /* Do nothing */ }
                    }
                    else { /* Do nothing */ }
                    break;

                // While Patreon progress is shown, the badge background is recoloured on a mutated
                // drawable, so the shared background is not changed, and the badge shows the
                // percentage text. If no colour is given, the old colour stays. If the flag is
                // false, the text and colour are left as they are. In both cases the badge and the
                // two news items are then set by ShowingNewsBadge, as in the UnreadNewsAvailable
                // case.
                case nameof(viewModel.ShowingPatreonProgressTemporally):
                    if (ActionCheckNews != null)
                    {
                        if (IsBound && ActionCheckNews?.ActionView?.FindViewById<TextView>(Resource.Id.tvDownloadStatus) != null)
                        {
                            TextView tvProgressBar;
                            try
                            {
                                tvProgressBar = ActionCheckNews.ActionView.FindViewById<TextView>(Resource.Id.tvDownloadStatus);
                                if (tvProgressBar != null)
                                {
                                    if (viewModel.ShowingPatreonProgressTemporally)
                                    {
                                        if (viewModel.PatreonProgressBarColor != null)
                                        {
                                            Drawable background = tvProgressBar.Background.Mutate();
                                            UI.SetDrawableColor(background, viewModel.PatreonProgressBarColor.Value.GetPlatformColor());
                                            tvProgressBar.Background = background;
                                        }
                                        else { /* Do nothing */ }
                                        tvProgressBar.Text = viewModel.PatreonProgressPercentageText;
                                    }
                                    else { /* Do nothing */ }

                                    tvProgressBar.Visibility = viewModel.ShowingNewsBadge ? ViewStates.Visible : ViewStates.Gone;
                                    ActionCheckNews.SetVisible(viewModel.ShowingNewsBadge);
                                    ActionSecondaryCheckNews.SetVisible(!viewModel.ShowingNewsBadge);
                                }
                                else { /* Do nothing */ }
                            }
                            catch (Exception) { } /// Crappy workaround for Xamarin bug
                        }
                        else { /* Do nothing */ }
                    }
                    else { /* Do nothing */ }
                    break;

                // Visibility is decided from the text actually set, so a null, empty or whitespace
                // message hides the line.
                case nameof(viewModel.StatusMessage):
                    tvStatusMessage.Text = viewModel.StatusMessage;
                    tvStatusMessage.Visibility = string.IsNullOrWhiteSpace(tvStatusMessage.Text) ? ViewStates.Gone : ViewStates.Visible;
                    break;

                case nameof(viewModel.PaginatorStatus):
                    tvPaginatorStatus.Text = viewModel.PaginatorStatus;
                    break;

                // The bar width follows the smallest positive measured width of the status text
                // seen so far, kept in a static on GalleryViewModel where 0 means none known yet,
                // and never goes below 100 px. Progress 0–100 is scaled onto that width and the
                // remaining view takes the rest. For example, with a width of 300 and progress 25,
                // the progress view gets 75 and the remaining view 225.
                case nameof(viewModel.PaginatorProgress):
                    int mpsw = tvPaginatorStatus.MeasuredWidth;
                    if (mpsw > 0)
                    {
                        if (GalleryViewModel.MinKnownPaginatorStatusTextWidth == 0 || mpsw < GalleryViewModel.MinKnownPaginatorStatusTextWidth)
                        {
                            GalleryViewModel.MinKnownPaginatorStatusTextWidth = mpsw;
                        }
                    }
                    double width = Math.Max(100, GalleryViewModel.MinKnownPaginatorStatusTextWidth);
                    vPaginatorProgress.LayoutParameters.Width = (int)(0d, (double)viewModel.PaginatorProgress, 100d).GetLinearScaledValueToTarget((0d, width));
                    vPaginatorRemaining.LayoutParameters.Width = (int)(width - vPaginatorProgress.LayoutParameters.Width);
                    // The horizontal padding uses PaginatorOffset on both sides and keeps the
                    // vertical padding of llPaginator; it is only applied while the paginator is
                    // shown.
                    if (viewModel.ShowPaginator)
                    {
                        llPaginatorRoot.SetPadding(
                            viewModel.PaginatorOffset, llPaginator.PaddingTop,
                            viewModel.PaginatorOffset, llPaginator.PaddingBottom);
                    }
                    else { /* Do nothing */ }
                    break;

                case nameof(viewModel.ShowPaginator):
                    llPaginator.Visibility = viewModel.ShowPaginator ? ViewStates.Visible : ViewStates.Gone;
                    break;

                // Needs the drawer binding to exist, a non-null UserInfo and the header views. The
                // previous item is unbound first, so the nested binding holds one item at a time.
                // A null UserInfo leaves the current binding as it is.
                case nameof(viewModel.UserInfo):
                    if (UserInfoBinding != null && viewModel.UserInfo != null && CanBindNavigation)
                    {
                        if (UserInfoBinding.IsBound)
                        {
                            UserInfoBinding.Unbind();
                        }
                        UserInfoBinding.BindTo(viewModel.UserInfo);
                    }
                    break;
            }
        }

        /// <summary>
        /// Receives the vertical offset computed by RecyclerView_ScrollChange, or 0 when the grid
        /// content fits without scrolling.
        /// </summary>
        private void UpdateDueToScrollChanged(int scrolly, bool canScrollY)
        {
            /// Update view-model
            if (recyclerView.ChildCount > 0)
            {
                // The offset reaches the view model only while the grid has children, so an empty
                // grid does not report a scroll position.
                viewModel.ImageGridVerticalOffset = scrolly;
                if (viewModel.UpdateScrollViewer.CanExecute(null))
                {
                    viewModel.UpdateScrollViewer.Execute(null);
                }
            }
            else { /* Do nothing */ }

            /// Make toolbar transparent if the recycler view scrolls
            if (canScrollY)
            {
                // When the content scrolls, the toolbar is tinted again only if the offset moved
                // since the last tint, and toolbar collapsing is turned on if it was off.
                bool bDoTransparentizeToolbar = lastKnownScrollPos != scrolly;
                if (bDoTransparentizeToolbar)
                {
                    lastKnownScrollPos = scrolly;
                }
                else { /* Do nothing */ }

                if (bDoTransparentizeToolbar)
                {
                    TransparentizeToolbar(scrolly);
                }
                else { /* Do nothing */ }

                EnableToolbarScrolling();
            }
            else
            {
                // When the content fits, the app bar is expanded and reset to the fully opaque
                // tint, once per change of state thanks to the flag. The scroll flags are cleared
                // later through Post; until that runs, the flag stays true, so scroll events in
                // between repeat the expand and the reset.
                if (isToolbarScrollingEnabled)
                {
                    appBarLayout.SetExpanded(true);
                    TransparentizeToolbar(0);

                    appBarLayout.Post(() =>
                    {
                        DisableToolbarScrolling();
                    });
                }
                else { /* Do nothing */ }
            }
        }

        /// <summary>
        /// Returns early when the toolbar has already been released.
        /// </summary>
        private void TransparentizeToolbar(int verticalOffset)
        {
            if (toolbar == null)
            {
                return;
            }
            else { /* Do nothing*/ }

            // The factor is the offset measured in toolbar heights. It is halved and clamped to
            // 0..1, so the full blend is reached at two toolbar heights. For example, with a 150
            // px toolbar, an offset of 150 gives 1.0, halved to 0.5. At five heights or more the
            // whole update is skipped and the last colour stays.
            double blendFactor = 0;
            if (verticalOffset > 0 && toolbar.Height > 0)
            {
                blendFactor = (double)verticalOffset / toolbar.Height;
            }
            else { /* Do nothing */ }

            if (blendFactor < 5)
            {
                blendFactor = MathHelper.Clamp(blendFactor / 2, 0d, 1d);
                // The cast requires the toolbar background to be a ColorDrawable. The colour is
                // written only when it differs, which avoids redrawing on every scroll step.
                ColorDrawable background = (ColorDrawable)toolbar.Background;
                Color backgroundColor = ColorHelper.BlendColors(
                    ThemeManager.CurrentTheme.MainMenuBarColor,
                    ThemeManager.CurrentTheme.TraslucentMainMenuBarColor,
                    blendFactor);
                if (backgroundColor != background.Color)
                {
                    background.Color = backgroundColor;
                    toolbar.Background = background;

                    // The darker colour for the system bars blends toward the translucent bar
                    // colour after that has been mixed 17% with the theme's black, using the same
                    // factor.
                    Color darkerBackgroundColor = ColorHelper.BlendColors(
                        ThemeManager.CurrentTheme.MainMenuBarColor,
                        ColorHelper.BlendColors(ThemeManager.CurrentTheme.TraslucentMainMenuBarColor, ThemeManager.CurrentTheme.BlackColor, 0.17),
                        blendFactor);

                    // The status bar is tinted only when the device setting asks for it; otherwise
                    // it is left untouched.
                    if (State.SettingsSet?.DeviceSettings?.UseColorStatusBar == true)
                    {
                        activity.Window.SetStatusBarColor(
                            ColorHelper.BlendColors(
                                darkerBackgroundColor,
                                ThemeManager.CurrentTheme.BlackColor,
                                ThemeManager.CurrentTheme.StatusBarBlendFactor));
                    }
                    else { /* Do nothing */ }

                    // With the setting off, the navigation bar gets a fixed colour made from the
                    // theme background and black instead of following the toolbar.
                    if (State.SettingsSet?.DeviceSettings?.UseColorNavigationBar == true)
                    {
                        activity.Window.SetNavigationBarColor(
                            ColorHelper.BlendColors(
                                darkerBackgroundColor,
                                ThemeManager.CurrentTheme.BlackColor,
                                ThemeManager.CurrentTheme.NavigationBarBlendFactor));
                    }
                    else
                    {
                        activity.Window.SetNavigationBarColor(
                            ColorHelper.BlendColors(
                                ThemeManager.CurrentTheme.BackgroundColor,
                                ThemeManager.CurrentTheme.BlackColor,
                                ThemeManager.CurrentTheme.NavigationBarGalleryBlendFactor));
                }
                }
                else { /* Do nothing */ }
            }
            else { /* Do nothing */ }
        }

        /// <summary>
        /// Scroll plus exit-until-collapsed lets the collapsing toolbar scroll away with the grid.
        /// The params are assigned back so the change takes effect. The cast requires the
        /// collapsing toolbar to sit in an AppBarLayout.
        /// </summary>
        private void EnableToolbarScrolling()
        {
            if (!isToolbarScrollingEnabled)
            {
                AppBarLayout.LayoutParams layoutParams = (AppBarLayout.LayoutParams)collapsingToolbarLayout.LayoutParameters;
                layoutParams.ScrollFlags = AppBarLayout.LayoutParams.ScrollFlagScroll | AppBarLayout.LayoutParams.ScrollFlagExitUntilCollapsed;
                collapsingToolbarLayout.LayoutParameters = layoutParams;
                isToolbarScrollingEnabled = true;
            }
            else { /* Do nothing */ }
        }

        /// <summary>
        /// NoScroll pins the collapsing toolbar in place; this is used when the grid content fits
        /// without scrolling.
        /// </summary>
        private void DisableToolbarScrolling()
        {
            if (isToolbarScrollingEnabled)
            {
                AppBarLayout.LayoutParams layoutParams = (AppBarLayout.LayoutParams)collapsingToolbarLayout.LayoutParameters;
                layoutParams.ScrollFlags = AppBarLayout.LayoutParams.ScrollFlagNoScroll;
                collapsingToolbarLayout.LayoutParameters = layoutParams;
                isToolbarScrollingEnabled = false;
            }
            else { /* Do nothing */ }
        }

        /// <summary>
        /// The grid can scroll only when its total range exceeds the visible extent. Otherwise
        /// offset 0 is reported, which expands and pins the toolbar.
        /// </summary>
        private void RecyclerView_ScrollChange(object sender, EventArgs e)
        {
            bool canScrollV = recyclerView.ComputeVerticalScrollRange() > recyclerView.ComputeVerticalScrollExtent();

            if (canScrollV)
            {
                View c = recyclerView.GetChildAt(0);
                int holderOffset; /// Compute scroll position
                // Offset equals the row of the first visible item times a row height, plus how far
                // the first child's top has moved above the grid. The integer division happens
                // before the multiplication. For example, with 3 columns, first visible position
                // 7, a row height of 200 and a child top of -50, this gives 2 * 200 + 50 = 450.
                holderOffset = -c.Top + (int)(gridLayoutManager.FindFirstVisibleItemPosition() / State.VisualAdjuster.GetAdjustedDisplayColumns((1, 1), VisualContentType.Thumbnail) * BasicImageData.StaticBroadcastDisplayHeight);

                UpdateDueToScrollChanged(holderOffset, canScrollV);
            }
            else
            {
                UpdateDueToScrollChanged(0, canScrollV);
            }
        }

        /// <summary>
        /// Acts only when the size differs from the viewport stored in the view model. It stores
        /// the size as both the viewport and the grid size, updates the column count, and then lets
        /// the adapter refresh its cell sizes.
        /// </summary>
        private void ThumbnailGridView_SizeChanged(int width, int height, int oldWidth, int oldHeight)
        {
            bool changedSize = viewModel.ImageGridViewportWidth != width || viewModel.ImageGridViewportHeight != height;
            if (changedSize)
            {
                viewModel.ImageGridViewportWidth = width;
                viewModel.ImageGridViewportHeight = height;
                viewModel.ImageGridWidth = width;
                viewModel.ImageGridHeight = height;

                UpdateColumns();

                thumbnailGridAdapter?.EnsureSizesAreUpdated();
            }
            else { /* Do nothing */ }
        }

        /// <summary>Sets the grid to the column count of the settings (MainActivity also calls it on return).</summary>
        internal void UpdateColumns()
        {
            // The adapter is told to recalculate sizes before SpanCount changes, because changing
            // the span count triggers a new layout that should use the new sizes. Nothing happens
            // when the count is unchanged.
            int adjustedColumns = State.VisualAdjuster.GetAdjustedDisplayColumns((1, 1), VisualContentType.Thumbnail);
            if (gridLayoutManager.SpanCount != adjustedColumns)
            {
                thumbnailGridAdapter.RequestCalculatingNewSizes();
                gridLayoutManager.SpanCount = adjustedColumns;
            }
            else { /* Do nothing */ }
        }

        /// <summary>
        /// Static helper used as a navigation callback. It acts on whatever activity
        /// Xamarin.Essentials reports as current, not on the bound one.
        /// </summary>
        private static void GoBack()
        {
            Activity currentActivity = Xamarin.Essentials.Platform.CurrentActivity;
            currentActivity.OnBackPressed();
        }

        /// <summary>
        /// Pattern shared by the screen launchers below: the first lambda starts the target
        /// activity with an intent whose "__vmr" extra carries the view model reference from
        /// State.MakeExtra, and returns true; the last lambda activates the new view model. Here
        /// GoBack is passed as its callback.
        /// </summary>
        private static void GoToSyncSettings()
        {
            Context context = Xamarin.Essentials.Platform.AppContext;
            Activity activity = Xamarin.Essentials.Platform.CurrentActivity;
            State.TryActivateAndAddToStack<SettingsSyncViewModel>(
                newViewModel => {
                    Intent newIntent = new Intent(context, typeof(SyncSettingsActivity));
                    newIntent.PutExtra("__vmr", State.MakeExtra(newViewModel));
                    activity.StartActivity(newIntent);
                    return true;
                },
                null,
                (newViewModel, onSuccess, onFailure) => newViewModel.Activate(GoBack, onSuccess, onFailure));
        }

        /// <summary>
        /// Forwards the registration request and device options to the new view model, together
        /// with GoBackTwiceAndGoToSyncSettings and GoBack as navigation callbacks.
        /// </summary>
        private static void GoToDeviceRegistration(DeviceRegistrationRequest deviceRegistrationRequest, IEnumerable<DeviceInformation> options)
        {
            Context context = Xamarin.Essentials.Platform.AppContext;
            Activity activity = Xamarin.Essentials.Platform.CurrentActivity;
            State.TryActivateAndAddToStack<SettingsSyncDeviceViewModel>(
                newViewModel => {
                    Intent newIntent = new Intent(context, typeof(SyncDeviceActivity));
                    newIntent.PutExtra("__vmr", State.MakeExtra(newViewModel));
                    activity.StartActivity(newIntent);
                    return true;
                },
                null,
                (newViewModel, onSuccess, onFailure) => newViewModel.Activate(deviceRegistrationRequest, options, GoBackTwiceAndGoToSyncSettings, GoBack, onSuccess, onFailure));
        }

        /// <summary>
        /// Sync setup receives GoToDeviceRegistration, GoBackOnceAndGoToSyncSettings and GoBack as
        /// callbacks, so setup can continue to device registration, which can then lead to sync
        /// settings.
        /// </summary>
        private static void GoToSyncSetup()
        {
            Context context = Xamarin.Essentials.Platform.AppContext;
            Activity activity = Xamarin.Essentials.Platform.CurrentActivity;
            State.TryActivateAndAddToStack<SettingsSyncSetupViewModel>(
                newViewModel => {
                    Intent newIntent = new Intent(context, typeof(SyncSetupActivity));
                    newIntent.PutExtra("__vmr", State.MakeExtra(newViewModel));
                    activity.StartActivity(newIntent);
                    return true;
                },
                null,
                (newViewModel, onSuccess, onFailure) => newViewModel.Activate(GoToDeviceRegistration, GoBackOnceAndGoToSyncSettings, GoBack, onSuccess, onFailure));
        }

        /// <summary>
        /// ClearTop together with SingleTop brings the existing MainActivity forward and finishes
        /// every activity above it. Its intent refers to the root entry of the navigation stack,
        /// and ResetToRoot(1) trims State's stack to match. Only then is sync setup opened on top.
        /// It is used after a login started from the sync menu item.
        /// </summary>
        private static void GoBackOnceAndGoToSyncSetup()
        {
            Context context = Xamarin.Essentials.Platform.AppContext;
            Activity activity = Xamarin.Essentials.Platform.CurrentActivity;

            Intent newIntent = new Intent(context, typeof(MainActivity));
            newIntent.PutExtra("__vmr", State.MakeExtra(State.NavigationStack.ElementAt(0)));
            newIntent.AddFlags(ActivityFlags.ClearTop);
            newIntent.AddFlags(ActivityFlags.SingleTop);
            activity.StartActivity(newIntent);
            State.ResetToRoot(1);

            GoToSyncSetup();
        }

        /// <summary>
        /// Same return to the root MainActivity as GoBackOnceAndGoToSyncSetup, but it then opens
        /// sync settings.
        /// </summary>
        private static void GoBackOnceAndGoToSyncSettings()
        {
            Context context = Xamarin.Essentials.Platform.AppContext;
            Activity activity = Xamarin.Essentials.Platform.CurrentActivity;

            Intent newIntent = new Intent(context, typeof(MainActivity));
            newIntent.PutExtra("__vmr", State.MakeExtra(State.NavigationStack.ElementAt(0)));
            newIntent.AddFlags(ActivityFlags.ClearTop);
            newIntent.AddFlags(ActivityFlags.SingleTop);
            activity.StartActivity(newIntent);
            State.ResetToRoot(1);

            GoToSyncSettings();
        }

        /// <summary>
        /// Also clears back to the root MainActivity; ClearTop removes every screen above it
        /// however many there are, and then sync settings opens.
        /// </summary>
        private static void GoBackTwiceAndGoToSyncSettings()
        {
            Context context = Xamarin.Essentials.Platform.AppContext;
            Activity activity = Xamarin.Essentials.Platform.CurrentActivity;

            Intent newIntent = new Intent(context, typeof(MainActivity));
            newIntent.PutExtra("__vmr", State.MakeExtra(State.NavigationStack.ElementAt(0)));
            newIntent.AddFlags(ActivityFlags.ClearTop);
            newIntent.AddFlags(ActivityFlags.SingleTop);
            activity.StartActivity(newIntent);
            State.ResetToRoot(1);

            GoToSyncSettings();
        }

        /// <summary>
        /// GoBack is subscribed to LoginSuccessful, so a successful login closes the login screen.
        /// The flag is passed through to the view model's activation.
        /// </summary>
        private static void GoToLogin(bool showLoginRequiredMessage)
        {
            Context context = Xamarin.Essentials.Platform.AppContext;
            Activity activity = Xamarin.Essentials.Platform.CurrentActivity;
            State.TryActivateAndAddToStack<LoginViewModel>(
                newViewModel => {
                    newViewModel.LoginSuccessful += GoBack;
                    Intent newIntent = new Intent(context, typeof(LoginActivity));
                    newIntent.PutExtra("__vmr", State.MakeExtra(newViewModel));
                    activity.StartActivity(newIntent);
                    return true;
                },
                null,
                (newViewModel, onSuccess, onFailure) => newViewModel.Activate(false, showLoginRequiredMessage, onSuccess, onFailure));
        }

        /// <summary>
        /// Every selection is marked handled, including IDs with no case here. Each handled case
        /// closes the drawer, except the first logout tap.
        /// </summary>
        private void NvNavigation_NavigationItemSelected(object sender, NavigationView.NavigationItemSelectedEventArgs e)
        {
            IMenuItem menuItem = e.MenuItem;
            switch (menuItem.ItemId)
            {
                case Resource.Id.action_login:
                    GoToLogin(showLoginRequiredMessage: false);
                    dlNavigation.CloseDrawer(nvNavigation);
                    break;

                case Resource.Id.action_logout:
                    // The first tap, or any tap more than a second after the recorded one, only
                    // records the time and shows a toast. For example, taps at t and t+0.6 s log
                    // out, while a tap at t+1.5 s shows the toast again and restarts the window.
                    if (lastLogoutButtonTap.AddSeconds(1) < DateTime.Now)
                    {
                        lastLogoutButtonTap = DateTime.Now;
                        Toast.MakeText(context, "Double tap \"Logout\" button to confirm logout", ToastLength.Long).Show();
                    }
                    else
                    {
                        // Logout is started without awaiting, so the drawer closes right away.
                        State.AuthManager.TryLoggingOut().ConfigureAwait(false);
                        dlNavigation.CloseDrawer(nvNavigation);
                    }
                    break;

                case Resource.Id.action_favorites:
                    // Opening favorites needs an API call first, so it is queued as an immediate
                    // operation running GoToFavoritesAsync rather than starting an activity
                    // directly.
                    OperationsManager.AddImmediateOperation(this, null, GoToFavoritesAsync);
                    dlNavigation.CloseDrawer(nvNavigation);
                    break;

                case Resource.Id.action_downloads:
                    // Downloads opens with a navigation context whose items are the current
                    // download summary entries.
                    State.TryActivateAndAddToStack<DownloadsViewModel>(
                        newViewModel => {
                            Intent newIntent = new Intent(context, typeof(DownloadsActivity));
                            newIntent.PutExtra("__vmr", State.MakeExtra(newViewModel));
                            activity.StartActivity(newIntent);
                            return true;
                        },
                        null,
                        (newViewModel, onSuccess, onFailure) => newViewModel.Activate(new NavigationContext()
                        {
                            Engine = new NavigationEngine(newViewModel, false, false, false, false, true),
                            ContextItems = DownloadManager.DownloadsSummary.DownloadsItems
                        }, onSuccess, onFailure));
                    dlNavigation.CloseDrawer(nvNavigation);
                    break;

                case Resource.Id.action_syncSettings:
                    /// Enabled, config
                    if (State.ApiService.IsSyncEnabled)
                    {
                        GoToSyncSettings();
                    }
                    /// Not activated, not config
                    else if (State.AuthManager.HasElevatedPermissions)
                    {
                        GoToSyncSetup();
                    }
                    /// Not activated, config
                    else
                    {
                        // Without sync and without elevated permissions, login is shown with its
                        // second flag set to true (the flag GoToLogin calls
                        // showLoginRequiredMessage). A successful login then returns to the root
                        // and continues to sync setup.
                        State.TryActivateAndAddToStack<LoginViewModel>(
                            newViewModel => {
                                newViewModel.LoginSuccessful += GoBackOnceAndGoToSyncSetup;
                                Intent newIntent = new Intent(context, typeof(LoginActivity));
                                newIntent.PutExtra("__vmr", State.MakeExtra(newViewModel));
                                activity.StartActivity(newIntent);
                                return true;
                            },
                            null,
                            (newViewModel, onSuccess, onFailure) => newViewModel.Activate(
                                false,
                                true,
                                onSuccess,
                                onFailure));
                    }

                    dlNavigation.CloseDrawer(nvNavigation);
                    break;
            }

            e.Handled = true;
        }

        /// <summary>
        /// Awaits the favorites access request, then does the UI work inside
        /// Marshaller.MarshalTask. A failed response only shows a toast with the numeric status
        /// code; a successful one opens the gallery with the returned BooruProfile and an engine
        /// not bound to settings.
        /// </summary>
        private async Task GoToFavoritesAsync(object _sender, object _parameter)
        {
            FavoritesAccessResponse response = await State.ApiService.GetAccessToFavoritesAsync();
            Marshaller.MarshalTask(() =>
            {
                if (!response.IsSuccessful)
                {
                    Toast.MakeText(context, "Failed to access favorites! Status code: " + (int)response.ServiceStatusCode, ToastLength.Long).Show();
                    return;
                }
                else { /* Do nothing */ }

                State.TryActivateAndAddToStack<GalleryViewModel>(
                    newViewModel => {
                        Intent newIntent = new Intent(context, typeof(GalleryActivity));
                        newIntent.PutExtra("__vmr", State.MakeExtra(newViewModel));
                        activity.StartActivity(newIntent);
                        return true;
                    },
                    null,
                    (newViewModel, onSuccess, onFailure) => newViewModel.Activate(new NavigationContext()
                    {
                        Engine = new NavigationEngine(newViewModel, false, true, true, true, true)
                        {
                            BooruProfile = response.BooruProfile,
                            IsBoundToSettings = false,
                        }
                    }, true, true, onSuccess, onFailure));
            });
        }
        #endregion

        #region Nested classes
        /// <summary>
        /// Binds one UserInfoResponse to the drawer header and drawer menu items; the outer binder
        /// creates it once and rebinds it whenever UserInfo changes.
        /// </summary>
        private class UserInfoBindingDefinition : NestedItemBinding<MainViewModel, MainViewModelBinder, UserInfoBindingDefinition, UserInfoResponse>, IDisposable
        {
            #region Variables
            /// <summary>
            /// All view references are set in DoBind and cleared in DoUnbind, so they are null
            /// while no item is bound.
            /// </summary>
            private View rootLayout;
            private ThreadSafeImageView tsivProfileHeader;
            private ThreadSafeImageView tsivProfilePicture;
            private TextView tvUsername;
            private TextView tvKind;
            #endregion

            #region Constructors
            internal UserInfoBindingDefinition(Activity activity, Context context, MainViewModel viewModel, MainViewModelBinder viewModelBinder)
                : base(activity, context, viewModel, viewModelBinder)
            {
                /// Do nothing
            }

            /// <summary>
            /// The finalizer and both Dispose overloads release nothing, because views are already
            /// dropped in DoUnbind.
            /// </summary>
            ~UserInfoBindingDefinition() => Dispose(false);
            #endregion

            #region Methods
            private void Dispose(bool disposing)
            {
                /// Nothing to free
            }

            public void Dispose()
            {
                Dispose(true);
            }

            /// <summary>
            /// The root is chosen with the same logged-in and profile-picture test as
            /// CanBindNavigation: the profile layout only when both hold, and the login button
            /// layout otherwise.
            /// </summary>
            private protected override void DoBind()
            {
                rootLayout = (!BoundItem.IsLoggedIn || !BoundItem.HasProfilePicture) ?
                    (View)Activity.FindViewById<LinearLayout>(Resource.Id.llLoginButtonRoot) :
                    (View)Activity.FindViewById<RelativeLayout>(Resource.Id.rlUserProfileInfo);

                // The two header layouts are switched by HasProfilePicture alone. The image views
                // are looked up only in that case, so without a picture they stay null and
                // DoItem_PropertyChanged skips the images.
                if (BoundItem.HasProfilePicture)
                {
                    Activity.FindViewById<LinearLayout>(Resource.Id.llLoginButtonRoot).Visibility = ViewStates.Gone;
                    Activity.FindViewById<RelativeLayout>(Resource.Id.rlUserProfileInfo).Visibility = ViewStates.Visible;

                    tsivProfileHeader = rootLayout.FindViewById<ThreadSafeImageView>(Resource.Id.ivUserProfileHeader);
                    tsivProfilePicture = rootLayout.FindViewById<ThreadSafeImageView>(Resource.Id.ivUserProfilePicture);
                }
                else
                {
                    Activity.FindViewById<RelativeLayout>(Resource.Id.rlUserProfileInfo).Visibility = ViewStates.Gone;
                    Activity.FindViewById<LinearLayout>(Resource.Id.llLoginButtonRoot).Visibility = ViewStates.Visible;
                }
                // Both text views are looked up inside whichever root was chosen, and
                // DoItem_PropertyChanged writes to them without null checks, so both header
                // layouts must contain these IDs.
                tvKind = rootLayout.FindViewById<TextView>(Resource.Id.tvKind);
                tvUsername = rootLayout.FindViewById<TextView>(Resource.Id.tvUsername);

                // Logged-in users see every item except login; otherwise only login and downloads
                // remain visible. Downloads is shown in both states.
                if (BoundItem.IsLoggedIn)
                {
                    ViewModelBinder.iLogin.SetVisible(false);
                    ViewModelBinder.iDownloads.SetVisible(true);
                    ViewModelBinder.iFavorites?.SetVisible(true);
                    ViewModelBinder.iSyncSettings.SetVisible(true);
                    ViewModelBinder.iLogout.SetVisible(true);
                }
                else
                {
                    ViewModelBinder.iLogin.SetVisible(true);
                    ViewModelBinder.iDownloads.SetVisible(true);
                    ViewModelBinder.iFavorites?.SetVisible(false);
                    ViewModelBinder.iSyncSettings.SetVisible(false);
                    ViewModelBinder.iLogout.SetVisible(false);
                }

                // Replays every user info property so the header shows the new item's data at once
                // instead of waiting for changes.
                ForcePropertyChanged(listeningUserInfoProperties, false);
            }

            private protected override void DoUnbind()
            {
                // Pending operations tied to this item are cancelled first, so results meant for
                // it do not arrive after unbinding.
                OperationsManager.CancelIfHasPendingOperation(BoundItem);

                if (tsivProfileHeader != null)
                {
                    // Clearing the Glide requests stops image loads that are still running from
                    // landing in the views after they are released.
                    Glide.With(tsivProfileHeader).Clear(tsivProfileHeader);
                }
                else { /* Do nothing */ }

                if (tsivProfilePicture != null)
                {
                    Glide.With(tsivProfilePicture).Clear(tsivProfilePicture);
                }
                else { /* Do nothing */ }

                rootLayout = null;
                tsivProfileHeader = null;
                tsivProfilePicture = null;
                tvKind = null;
                tvUsername = null;
            }

            /// <summary>
            /// Each image is loaded from its URL when a location of a type other than None is
            /// present; otherwise the view is cleared, so the previous user's image does not stay.
            /// </summary>
            private protected override void DoItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                string propertyName = e.PropertyName;
                switch (propertyName)
                {
                    case nameof(BoundItem.ProfileHeader):
                        if (tsivProfileHeader != null)
                        {
                            if (BoundItem.ProfileHeader != null && BoundItem.ProfileHeader.Type != DalbeNia.Enums.ResourceLocationType.None)
                            {
                                Glide.With(tsivProfileHeader)
                                    .Load(BoundItem.ProfileHeader.Url)
                                    .Into(tsivProfileHeader);
                            }
                            else
                            {
                                Glide.With(tsivProfileHeader).Clear(tsivProfileHeader);
                            }
                        }
                        else { /* Do nothing */ }
                        break;

                    case nameof(BoundItem.ProfilePicture):
                        if (tsivProfilePicture != null)
                        {
                            if (BoundItem.ProfilePicture != null && BoundItem.ProfilePicture.Type != DalbeNia.Enums.ResourceLocationType.None)
                            {
                                Glide.With(tsivProfilePicture)
                                    .Load(BoundItem.ProfilePicture.Url)
                                    .Into(tsivProfilePicture);
                            }
                            else
                            {
                                Glide.With(tsivProfilePicture).Clear(tsivProfilePicture);
                            }
                        }
                        else { /* Do nothing */ }
                        break;

                    case nameof(BoundItem.DisplayTitle):
                        // tvKind shows DisplayTitle; with no null check it relies on DoBind having
                        // found the view in the chosen root.
                        tvKind.Text = BoundItem.DisplayTitle;
                        break;


                    case nameof(BoundItem.Username):
                        // Username goes into the header text view found in whichever layout DoBind
                        // chose.
                        tvUsername.Text = BoundItem.Username;
                        break;
                }
            }
            #endregion
        }
        #endregion
    }
}
