/*
 * Binds the settings view model to the settings activity's Android widgets in both directions.
 * DoBind finds every view, fills the spinners, replays each listened property name through the
 * property-changed handler so the widgets show the current values, and only then attaches the
 * widget event handlers. From then on, widget events write into the view model, and
 * DoViewModel_PropertyChanged writes view-model changes back, mostly comparing first so that the
 * two directions do not keep re-setting each other. Choosing a profile can first open a content
 * agreement screen, and the store section takes its prices and purchases from State.IAPManager.
 * DoUnbind detaches the handlers and disposes the view references.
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
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.Core.Content.Resources;
using AndroidX.Core.View;
using BooruNav;
using BooruNav.Droid.Adapters;
using BooruNav.Models;
using BooruNav.Models.Settings;
using BooruNav.Services;
using BooruNav.ViewModels;
using Google.Android.Material.Tabs;
using DalbeNia.BooruClient.Models.Settings;
using DalbeNia.Emvvm;
using DalbeNia.Emvvm.Binding;
using DalbeNia.Helpers;
using DalbeNia.Services;
using Plugin.InAppBilling;
using BooruNav.Droid;
using BooruNav.Helpers;
using ImageView = Android.Widget.ImageView;
using BooruNav.Droid.PlatformUtils;
using Xamarin.Essentials;

namespace BooruNav.Droid.Binders
{
    class SettingsViewModelBinder : SimpleViewModelBinder<SettingsViewModel>
    {
        /// <summary>
        /// View references filled by DoBind through FindViewById and released in DoUnbind, which
        /// disposes each one and sets it to null; reading them before DoBind or after DoUnbind
        /// gives null.
        /// </summary>
        Spinner spSelectedProfile;
        LinearLayout llDisplayContent;
        Switch swSafe;
        Switch swQuestionable;
        Switch swExplicit;
        LinearLayout llExtra1;
        LinearLayout llExtra2;
        TextView tvPlayStoreSubscriberOnlyOptions;
        CheckBox cbReplaceThumbnailsWithLargerPictures;
        CheckBox cbUseLocalTagSuggestions;
        CheckBox cbUseSiteTagsAutocompleteIfPossible;
        CheckBox cbReduceSpeedRestrictions;
        CheckBox cbUseAlternativeTagsAutocompleteIfPossible;
        CheckBox cbLoadContentFromLocalIfAvailable;
        CheckBox cbUseCachingForImprovedPerformance;
        TextView tvSpecialCustomizationsAvailable;
        TextView tvSpecialThankYou;
        Spinner spTheme;
        LinearLayout llEventTheme;
        TextView tvEventThemeValue;
        LinearLayout llPleaseSaveSettingsToApplyTheme;
        LinearLayout llThemeIsCurrentlyOverriden;
        CheckBox cbAllowThemeOverrideDuringEvents;
        TextView tvPlayStoreThemeOptions;
        CheckBox cbShowDownloadButton;
        CheckBox cbShowFavoriteButton;
        TextView tvPlayStoreGridLayoutOptions;
        TextView tvTGSOrientation;
        Spinner spTGSScalingStrategy;
        SeekBar sbTGSColumns;
        TextView tvTGSColumnsValue;
        SeekBar sbTGSRatio;
        TextView tvTGSRatioValue;
        SeekBar sbTGSBetweenItems;
        TextView tvTGSBetweenItemsValue;
        Spinner spZoomDisplay;
        Switch swCreateMarginsOnZoom;
        Switch swIncreaseZoomOnEdges;
        SeekBar sbDefaultZoomFactor;
        TextView tvDefaultZoomFactorValue;
        Switch swAutoPlayVideos;
        Switch swAutoLoopVideos;
        Spinner spMaxParallelDownloads;
        SeekBar sbLatency;
        TextView tvLatencyValue;
        SeekBar sbBandwidth;
        TextView tvBandwidthValue;
        CheckBox cbShowPaginator;
        CheckBox cbShowPaginatorDate;
        CheckBox cbShowPaginatorResolution;
        SeekBar sbPaginatorOffset;
        TextView tvPagOffsetText;
        CheckBox cbIgnoreUnsupportedContent;
        CheckBox cbUseATagForContentFiltering;
        CheckBox cbGroupTagsByType;
        CheckBox cbAllowTagsHistory;
        Button btnClearTagsHistory;
        CheckBox cbFilterBlacklistsLocally;
        CheckBox cbShouldSaveState;
        AppCompatButton acbPreferRestore;
        AppCompatButton acbPreferPrompt;
        AppCompatButton acbPreferNew;
        ListView lvStorageDevices;
        Button btnConnecting;
        Button btnRetryConnect;
        RelativeLayout rlPlayStore;
        LinearLayout llPlayStore;

        /// <summary>
        /// Store widgets. The subscription and donation buttons are kept as arrays because they
        /// share one click handler each and get their price labels in a loop.
        /// </summary>
        TextView tvSubscriptionFeatures;
        TextView tvSubscriptionActiveFormat;
        TextView tvSubscriptionActive;
        TextView tvSubscriptionActiveThanks;
        LinearLayout llSubscriptions;
        TextView tvSubscriptionsPricesAreIn;
        TextView tvSubscriptionsCurrency;
        /// <summary>
        /// Buttons in the order they are looked up in DoBind; each button's Tag is read with
        /// ToString as the store product identifier, both for purchases and for price lookups.
        /// </summary>
        Button[] subscriptionsButtons;

        LinearLayout llDonations;
        TextView tvDonationsPricesAreIn;
        TextView tvDonationsCurrency;
        Button[] donationsButtons;

        RelativeLayout rlPatreon;
        LinearLayout llPatreon;
        ImageView ivPatreon;
        ImageView ivDalbeNia;
        ImageView ivDiscord;
        TextView tvEmail;
        TextView tvTwitter;
        TextView tvVersion;
        TextView tvWebsite;

        /// <summary>
        /// Spinner adapters created in DoBind and disposed in DoUnbind. A spinner's position maps
        /// back to its adapter's source list, so the handlers depend on the order of these lists.
        /// </summary>
        private ProfileSpinnerAdapter profileSpinnerAdapter = null;
        private ArrayAdapter<string> spThemeAdapter = null;
        private ArrayAdapter<string> spTGSScalingStrategyAdapter = null;
        private ArrayAdapter<string> spZoomDisplayAdapter = null;
        private ArrayAdapter<int> spMaxParallelDownloadsAdapter = null;

        /// <summary>
        /// Property names that DoBind and DoEnforceUpdate replay through the property-changed
        /// handler to bring every widget in line with the view model. A name that has no case in
        /// the switch of DoViewModel_PropertyChanged does nothing when replayed.
        /// </summary>
        private static readonly string[] listeningViewModelProperties = new[]
        {
            "BooruProfiles",
            "SelectedBooruProfileIndex",
            "BooruProfileSettingsIsVisible",
            "StandardContentFilterIsVisible",
            "StandardContentFilterShowSafe",
            "StandardContentFilterShowQuestionable",
            "StandardContentFilterShowExplicit",
            "SelectedThemeKind",
            "SelectedThemeKindIndex",
            "ChangedTheme",
            "IsOverridenTheme",
            "AllowThemeOverrideDuringEvents",
            "ThereIsEventTheme",
            "EventTheme",
            "AllowThemeOverrideDuringEvents",
            "ShowFavoriteButton",
            "ShowDownloadButton",
            "LastKnownOrientation",
            "ScalingStrategy",
            "Columns",
            "Ratio",
            "MarginBetweenItems",
            "MoreGridSettingsIsVisible",
            "ImageQualityMode",
            "MoreZoomSettingsIsVisible",
            "CreateMarginsOnZoom",
            "IncreaseZoomOnEdges",
            "DefaultZoomFactor",
            "AutoPlayVideos",
            "AutoLoopVideos",
            "MaxParallelDownloads",
            "LatencyLevel",
            "BandwidthLevel",
            "ShowPaginator",
            "ShowPaginatorDate",
            "ShowPaginatorResolution",
            "PaginatorOffset",
            "IgnoreUnsupportedContent",
            "UseATagForContentFiltering",
            "GroupTagsByType",
            "UseTagsHistory",
            "FilterBlacklistsLocally",
            "AlwaysDisplayTopBarBackArrow",
            "ShouldSaveState",
            "ShouldRestoreStatePreference",
            "ActiveSubscriptionValue",
            "SubscriptionStatus",
            "IsIAPManagerInitialized",
            "IAPManagerInitializationFailed",
            "SuperHeavyDataConsumptionMode",
            "UseLocalTagSuggestions",
            "UseSiteTagsAutocompleteIfPossible",
            "ReduceSpeedRestrictions",
            "UseAlternativeTagsAutocompleteIfPossible",
            "LoadContentFromLocalIfAvailable",
            "UseCachingForImprovingPerformance",
        };

        /// <summary>
        /// Collapsible category headers keyed by the header layout id, each with its chevron image
        /// and the subcategory layouts it shows or hides. The dictionary is static and IsCollapsed
        /// is changed in place, so the collapsed or expanded state is kept across binder instances
        /// for as long as the process lives. Every category starts collapsed.
        /// </summary>
        private static Dictionary<int, CategoryHeader> SubcategoriesByCategoriesLayoutsIds { get; } = new()
        {
            { Resource.Id.llContent, new CategoryHeader { ChevronViewId = Resource.Id.ivContentChevron, SubcategoryLayoutIds = new[] { Resource.Id.llStandardContentFilter, Resource.Id.llContentTypes }, IsCollapsed = true } },
            { Resource.Id.llDisplay, new CategoryHeader { ChevronViewId = Resource.Id.ivDisplayChevron, SubcategoryLayoutIds = new[] { Resource.Id.llTheme, Resource.Id.llThemeActivationEvents, Resource.Id.llGridLayout, Resource.Id.llDefaultZoom } , IsCollapsed = true } },
            { Resource.Id.llBehavior, new CategoryHeader { ChevronViewId = Resource.Id.ivBehaviorChevron, SubcategoryLayoutIds = new[] { Resource.Id.llParallelDownloads, Resource.Id.llDataConsumption, Resource.Id.llCustomDataConsumption, Resource.Id.llPaginator, Resource.Id.llContentLoading, Resource.Id.llMiscBehavior } , IsCollapsed = true } },
            { Resource.Id.llData, new CategoryHeader { ChevronViewId = Resource.Id.ivDataChevron, SubcategoryLayoutIds = new[] { Resource.Id.llVideoAutoPlay, Resource.Id.llVideoAutoLoop, Resource.Id.llImportExport, Resource.Id.llStorage } , IsCollapsed = true } },
            { Resource.Id.llTags, new CategoryHeader { ChevronViewId = Resource.Id.ivTagsChevron, SubcategoryLayoutIds = new[] { Resource.Id.llTagSuggestions, Resource.Id.llTagHistory } , IsCollapsed = true } },
            { Resource.Id.llMisc, new CategoryHeader { ChevronViewId = Resource.Id.ivMiscChevron, SubcategoryLayoutIds = new[] { Resource.Id.llStateSaving, Resource.Id.llStateSavingPreference, Resource.Id.llBlacklistFiltering, Resource.Id.llApplicationStart, Resource.Id.llProcessDisplay, Resource.Id.llContentFilteringCompatibility }, IsCollapsed = true } },
        };

        /// <summary>
        /// Applies the current theme colours to the section icons and to the check boxes, seek
        /// bars, switches and buttons passed in the arrays. The null arguments leave those widget
        /// groups out. It reads the view fields and concatenates both button arrays, so it must run
        /// after DoBind has filled them; Concat throws on a null array.
        /// </summary>
        void OverrideTheme()
        {
            ThemeHelper.ApplyThemeTo(activity,
                new[]
                {
                    Resource.Id.ivAppIcon,
                    Resource.Id.ivContentIcon,
                    Resource.Id.ivDisplayIcon,
                    Resource.Id.ivBehaviorIcon,
                    Resource.Id.ivDataIcon,
                    Resource.Id.ivTagsIcon,
                    Resource.Id.ivMiscIcon,
                    Resource.Id.ivContentIcon1,
                    Resource.Id.ivContentIcon2,
                    Resource.Id.ivContentIcon3,
                    Resource.Id.ivDisplayIcon1,
                    Resource.Id.ivDisplayIcon2,
                    Resource.Id.ivDisplayIcon3,
                    Resource.Id.ivDisplayIcon4,
                    Resource.Id.ivBehaviorIcon1,
                    Resource.Id.ivBehaviorIcon2,
                    Resource.Id.ivBehaviorIcon3,
                    Resource.Id.ivBehaviorIcon4,
                    Resource.Id.ivBehaviorIcon5,
                    Resource.Id.ivBehaviorIcon6,
                    Resource.Id.ivBehaviorIcon7,
                    Resource.Id.ivDataIcon1,
                    Resource.Id.ivDataIcon2,
                    Resource.Id.ivDataIcon3,
                    Resource.Id.ivDataIcon4,
                    Resource.Id.ivTagsIcon1,
                    Resource.Id.ivTagsIcon2,
                    Resource.Id.ivMiscIcon1,
                    Resource.Id.ivMiscIcon2,
                    Resource.Id.ivMiscIcon3,
                    Resource.Id.ivMiscIcon4,
                    Resource.Id.ivMiscIcon5,
                    Resource.Id.ivMiscIcon6,
                    Resource.Id.ivMiscIcon7
                },
                new CompoundButton[]
                {
                    cbAllowThemeOverrideDuringEvents,
                    cbShowDownloadButton,
                    cbShowFavoriteButton,
                    cbAllowTagsHistory,
                    cbFilterBlacklistsLocally,
                    cbGroupTagsByType,
                    cbShowPaginator,
                    cbShowPaginatorDate,
                    cbShowPaginatorResolution,
                    cbIgnoreUnsupportedContent,
                    cbLoadContentFromLocalIfAvailable,
                    cbReduceSpeedRestrictions,
                    cbReplaceThumbnailsWithLargerPictures,
                    cbUseAlternativeTagsAutocompleteIfPossible,
                    cbUseATagForContentFiltering,
                    cbUseCachingForImprovedPerformance,
                    cbUseLocalTagSuggestions,
                    cbUseSiteTagsAutocompleteIfPossible,
                    cbShouldSaveState,
                },
                new SeekBar[]
                {
                    sbBandwidth,
                    sbDefaultZoomFactor,
                    sbLatency,
                    sbTGSBetweenItems,
                    sbTGSColumns,
                    sbTGSRatio,
                    sbPaginatorOffset,
                },
                null,
                null,
                new Switch[]
                {
                    swSafe,
                    swQuestionable,
                    swExplicit,
                    swCreateMarginsOnZoom,
                    swIncreaseZoomOnEdges,
                    swAutoPlayVideos,
                    swAutoLoopVideos
                },
                null,
                null,
                new Button[]
                {
                    btnClearTagsHistory,
                    btnConnecting,
                    btnRetryConnect,
                }.Concat(donationsButtons).Concat(subscriptionsButtons),
                false);
        }

        /// <summary>
        /// Order matters here: views are looked up first, then the adapters are set, then the view
        /// model is replayed into the widgets, and only after that are the widget events attached.
        /// This way the initial sync does not fire the handlers that write back into the view
        /// model.
        /// </summary>
        private protected override void DoBind()
        {
            spSelectedProfile = activity.FindViewById<Spinner>(Resource.Id.spSelectedProfile);
            llDisplayContent = activity.FindViewById<LinearLayout>(Resource.Id.llDisplayContent);
            swSafe = activity.FindViewById<Switch>(Resource.Id.swSafe);
            swQuestionable = activity.FindViewById<Switch>(Resource.Id.swQuestionable);
            swExplicit = activity.FindViewById<Switch>(Resource.Id.swExplicit);
            llExtra1 = activity.FindViewById<LinearLayout>(Resource.Id.llExtra1);
            llExtra2 = activity.FindViewById<LinearLayout>(Resource.Id.llExtra2);
            tvPlayStoreSubscriberOnlyOptions = activity.FindViewById<TextView>(Resource.Id.tvPlayStoreSubscriberOnlyOptions);
            cbReplaceThumbnailsWithLargerPictures = activity.FindViewById<CheckBox>(Resource.Id.cbReplaceThumbnailsWithLargerPictures);
            cbUseLocalTagSuggestions = activity.FindViewById<CheckBox>(Resource.Id.cbUseLocalTagSuggestions);
            cbUseSiteTagsAutocompleteIfPossible = activity.FindViewById<CheckBox>(Resource.Id.cbUseSiteTagsAutocompleteIfPossible);
            cbReduceSpeedRestrictions = activity.FindViewById<CheckBox>(Resource.Id.cbReduceSpeedRestrictions);
            cbUseAlternativeTagsAutocompleteIfPossible = activity.FindViewById<CheckBox>(Resource.Id.cbUseAlternativeTagsAutocompleteIfPossible);
            cbLoadContentFromLocalIfAvailable = activity.FindViewById<CheckBox>(Resource.Id.cbLoadContentFromLocalIfAvailable);
            cbUseCachingForImprovedPerformance = activity.FindViewById<CheckBox>(Resource.Id.cbUseCachingForImprovedPerformance);
            tvSpecialCustomizationsAvailable = activity.FindViewById<TextView>(Resource.Id.tvSpecialCustomizationsAvailable);
            tvSpecialThankYou = activity.FindViewById<TextView>(Resource.Id.tvSpecialThankYou);
            spTheme = activity.FindViewById<Spinner>(Resource.Id.spTheme);
            llEventTheme = activity.FindViewById<LinearLayout>(Resource.Id.llEventTheme);
            tvEventThemeValue = activity.FindViewById<TextView>(Resource.Id.tvEventThemeValue);
            llPleaseSaveSettingsToApplyTheme = activity.FindViewById<LinearLayout>(Resource.Id.llPleaseSaveSettingsToApplyTheme);
            llThemeIsCurrentlyOverriden = activity.FindViewById<LinearLayout>(Resource.Id.llThemeIsCurrentlyOverriden);
            cbAllowThemeOverrideDuringEvents = activity.FindViewById<CheckBox>(Resource.Id.cbAllowThemeOverrideDuringEvents);
            cbShowDownloadButton = activity.FindViewById<CheckBox>(Resource.Id.cbShowDownloadButton);
            cbShowFavoriteButton = activity.FindViewById<CheckBox>(Resource.Id.cbShowFavoriteButton);
            tvPlayStoreThemeOptions = activity.FindViewById<TextView>(Resource.Id.tvPlayStoreThemeOptions);
            tvPlayStoreGridLayoutOptions = activity.FindViewById<TextView>(Resource.Id.tvPlayStoreGridLayoutOptions);
            tvTGSOrientation = activity.FindViewById<TextView>(Resource.Id.tvTGSOrientation);
            spTGSScalingStrategy = activity.FindViewById<Spinner>(Resource.Id.spTGSScalingStrategy);
            sbTGSColumns = activity.FindViewById<SeekBar>(Resource.Id.sbTGSColumns);
            tvTGSColumnsValue = activity.FindViewById<TextView>(Resource.Id.tvTGSColumnsValue);
            sbTGSRatio = activity.FindViewById<SeekBar>(Resource.Id.sbTGSRatio);
            sbPaginatorOffset = activity.FindViewById<SeekBar>(Resource.Id.sbPaginatorOffset);
            tvPagOffsetText = activity.FindViewById<TextView>(Resource.Id.tvPagOffsetText);
            tvTGSRatioValue = activity.FindViewById<TextView>(Resource.Id.tvTGSRatioValue);
            sbTGSBetweenItems = activity.FindViewById<SeekBar>(Resource.Id.sbTGSBetweenItems);
            tvTGSBetweenItemsValue = activity.FindViewById<TextView>(Resource.Id.tvTGSBetweenItemsValue);
            spZoomDisplay = activity.FindViewById<Spinner>(Resource.Id.spZoomDisplay);
            swCreateMarginsOnZoom = activity.FindViewById<Switch>(Resource.Id.swCreateMarginsOnZoom);
            swIncreaseZoomOnEdges = activity.FindViewById<Switch>(Resource.Id.swIncreaseZoomOnEdges);
            sbDefaultZoomFactor = activity.FindViewById<SeekBar>(Resource.Id.sbDefaultZoomFactor);
            tvDefaultZoomFactorValue = activity.FindViewById<TextView>(Resource.Id.tvDefaultZoomFactorValue);
            swAutoPlayVideos = activity.FindViewById<Switch>(Resource.Id.swAutoPlayVideos);
            swAutoLoopVideos = activity.FindViewById<Switch>(Resource.Id.swAutoLoopVideos);
            spMaxParallelDownloads = activity.FindViewById<Spinner>(Resource.Id.spMaxParallelDownloads);
            sbLatency = activity.FindViewById<SeekBar>(Resource.Id.sbLatency);
            tvLatencyValue = activity.FindViewById<TextView>(Resource.Id.tvLatencyValue);
            sbBandwidth = activity.FindViewById<SeekBar>(Resource.Id.sbBandwidth);
            tvBandwidthValue = activity.FindViewById<TextView>(Resource.Id.tvBandwidthValue);
            cbShowPaginator = activity.FindViewById<CheckBox>(Resource.Id.cbShowPaginator);
            cbShowPaginatorDate = activity.FindViewById<CheckBox>(Resource.Id.cbShowPaginatorDate);
            cbShowPaginatorResolution = activity.FindViewById<CheckBox>(Resource.Id.cbShowPaginatorResolution);
            cbIgnoreUnsupportedContent = activity.FindViewById<CheckBox>(Resource.Id.cbIgnoreUnsupportedContent);
            cbUseATagForContentFiltering = activity.FindViewById<CheckBox>(Resource.Id.cbUseATagForContentFiltering);
            cbGroupTagsByType = activity.FindViewById<CheckBox>(Resource.Id.cbGroupTagsByType);
            cbAllowTagsHistory = activity.FindViewById<CheckBox>(Resource.Id.cbAllowTagsHistory);
            btnClearTagsHistory = activity.FindViewById<Button>(Resource.Id.btnClearTagsHistory);
            cbFilterBlacklistsLocally = activity.FindViewById<CheckBox>(Resource.Id.cbFilterBlacklistsLocally);
            cbShouldSaveState = activity.FindViewById<CheckBox>(Resource.Id.cbShouldSaveState);
            acbPreferRestore = activity.FindViewById<AppCompatButton>(Resource.Id.acbPreferRestore);
            acbPreferPrompt = activity.FindViewById<AppCompatButton>(Resource.Id.acbPreferPrompt);
            acbPreferNew = activity.FindViewById<AppCompatButton>(Resource.Id.acbPreferNew);
            lvStorageDevices = activity.FindViewById<ListView>(Resource.Id.lvStorageDevices);
            rlPlayStore = activity.FindViewById<RelativeLayout>(Resource.Id.rlPlayStore);
            llPlayStore = activity.FindViewById<LinearLayout>(Resource.Id.llPlayStore);

            tvSubscriptionFeatures = activity.FindViewById<TextView>(Resource.Id.tvSubscriptionFeatures);
            tvSubscriptionActiveFormat = activity.FindViewById<TextView>(Resource.Id.tvSubscriptionActiveFormat);
            tvSubscriptionActive = activity.FindViewById<TextView>(Resource.Id.tvSubscriptionActive);
            tvSubscriptionActiveThanks = activity.FindViewById<TextView>(Resource.Id.tvSubscriptionActiveThanks);
            btnConnecting = activity.FindViewById<Button>(Resource.Id.btnConnecting);
            btnRetryConnect = activity.FindViewById<Button>(Resource.Id.btnRetryConnect);
            llSubscriptions = activity.FindViewById<LinearLayout>(Resource.Id.llSubscriptions);
            tvSubscriptionsPricesAreIn = activity.FindViewById<TextView>(Resource.Id.tvSubscriptionsPricesAreIn);
            tvSubscriptionsCurrency = activity.FindViewById<TextView>(Resource.Id.tvSubscriptionsCurrency);
            // The order here only fixes the order in which the buttons are themed, priced and
            // hooked. Each button's product comes from its Tag, not from its place in the array.
            subscriptionsButtons = new Button[]
            {
                activity.FindViewById<Button>(Resource.Id.btnSubscription_Elite),
                activity.FindViewById<Button>(Resource.Id.btnSubscription_Standard),
                activity.FindViewById<Button>(Resource.Id.btnSubscription_Basic),
                activity.FindViewById<Button>(Resource.Id.btnSubscription_Classy),
                activity.FindViewById<Button>(Resource.Id.btnSubscription_Premium),
            };

            llDonations = activity.FindViewById<LinearLayout>(Resource.Id.llDonations);
            tvDonationsPricesAreIn = activity.FindViewById<TextView>(Resource.Id.tvDonationsPricesAreIn);
            tvDonationsCurrency = activity.FindViewById<TextView>(Resource.Id.tvDonationsCurrency);
            donationsButtons = new Button[]
            {
                activity.FindViewById<Button>(Resource.Id.btnDonation_Coffee),
                activity.FindViewById<Button>(Resource.Id.btnDonation_McDonalds),
                activity.FindViewById<Button>(Resource.Id.btnDonation_Salt),
                activity.FindViewById<Button>(Resource.Id.btnDonation_Tendies),
                activity.FindViewById<Button>(Resource.Id.btnDonation_Honey),
                activity.FindViewById<Button>(Resource.Id.btnDonation_Pink),
                activity.FindViewById<Button>(Resource.Id.btnDonation_Tea),
            };

            rlPatreon = activity.FindViewById<RelativeLayout>(Resource.Id.rlPatreon);
            llPatreon = activity.FindViewById<LinearLayout>(Resource.Id.llPatreon);
            ivPatreon = activity.FindViewById<ImageView>(Resource.Id.ivPatreon);
            ivDalbeNia = activity.FindViewById<ImageView>(Resource.Id.ivDalbeNia);
            ivDiscord = activity.FindViewById<ImageView>(Resource.Id.ivDiscord);
            tvEmail = activity.FindViewById<TextView>(Resource.Id.tvEmail);
            tvTwitter = activity.FindViewById<TextView>(Resource.Id.tvTwitter);
            tvVersion = activity.FindViewById<TextView>(Resource.Id.tvVersion);
            tvWebsite = activity.FindViewById<TextView>(Resource.Id.tvWebsite);

            // The profile spinner is given its adapter and current index before its ItemSelected
            // handler is attached, so this first SetSelection does not start the agreement check
            // in SpSelectedProfile_ItemSelected.
            profileSpinnerAdapter = new ProfileSpinnerAdapter(activity, context, viewModel);
            spSelectedProfile.Adapter = profileSpinnerAdapter;
            spSelectedProfile.SetSelection(viewModel.SelectedBooruProfileIndex);

            // Labels are built in AvailableThemes order, so a spinner position equals an index
            // into AvailableThemes. SpTheme_ItemSelected and the SelectedThemeKindIndex case rely
            // on this.
            spThemeAdapter = new ArrayAdapter<string>(context, Resource.Layout.binding_spinner_item, Resource.Id.text1, viewModel.AvailableThemes.Select(x => x.Label).ToArray());
            spTheme.Adapter = spThemeAdapter;

            // Enum.GetValues lists the values in ascending numeric order.
            // SpTGSScalingStrategy_ItemSelected casts the item id to the enum and the
            // ScalingStrategy case selects by the enum's integer value, so this mapping holds when
            // the enum values run 0, 1, 2 and so on, like positions.
            spTGSScalingStrategyAdapter = new ArrayAdapter<string>(context, Resource.Layout.binding_spinner_item, Resource.Id.text1, Enum.GetValues(typeof(ThumbnailScalingStrategy)).Cast<ThumbnailScalingStrategy>().Select(imq => DataModelHelper.GetDisplayNameForEnum(imq)).ToArray());
            spTGSScalingStrategy.Adapter = spTGSScalingStrategyAdapter;

            // Same layout as the scaling-strategy spinner. ImageQualityMode positions are matched
            // to enum values by integer, both when an item is selected and when the view model
            // changes.
            spZoomDisplayAdapter = new ArrayAdapter<string>(context, Resource.Layout.binding_spinner_item, Resource.Id.text1, Enum.GetValues(typeof(ImageQualityMode)).Cast<ImageQualityMode>().Select(imq => DataModelHelper.GetDisplayNameForEnum(imq)).ToArray());
            spZoomDisplay.Adapter = spZoomDisplayAdapter;

            // Only two choices are offered, 1 and 4. The selection handler reads the chosen number
            // back with GetItem, and the property case finds the position with GetPosition, which
            // returns -1 for any other value.
            spMaxParallelDownloadsAdapter = new ArrayAdapter<int>(context, Resource.Layout.binding_spinner_item, Resource.Id.text1, new List<int>() { 1, 4 });
            spMaxParallelDownloads.Adapter = spMaxParallelDownloadsAdapter;

            // The storage list gets the current StorageDeviceInfos and the view model, and its
            // height is then set from its items.
            lvStorageDevices.Adapter = new StorageDeviceInfoAdapter(activity, context, FileManager.StorageDeviceInfos, viewModel);
            lvStorageDevices.SetListViewHeightBasedOnItems(null);

            FileManager.UpdateStorageInfo();

            // Subscribes before the replay so later changes are caught. The loop then calls the
            // handler once per listened name to push the current values into the widgets while no
            // widget handler is attached yet.
            viewModel.PropertyChanged += ViewModel_PropertyChanged;
            viewModel.OnAddNewProfile += ViewModel_OnAddNewProfile;
            viewModel.OnEditProfile += ViewModel_OnEditProfile;
            foreach (var pName in listeningViewModelProperties)
                ViewModel_PropertyChanged(viewModel, new PropertyChangedEventArgs(pName));

            // Seek bar ranges are 0 to the Max value: columns 0–7, ratio 0–10, margin 0–24, zoom
            // factor 0–20, paginator offset 0–100, latency 0–5 and bandwidth 0–8. The handlers
            // write the progress straight into the view model, as an integer or cast to the level
            // enums, so these ranges are the values the user can pick.
            sbTGSColumns.Max = 7;
            sbTGSRatio.Max = 10;
            sbTGSBetweenItems.Max = 24;
            sbDefaultZoomFactor.Max = 20;
            sbPaginatorOffset.Max = 100;
            sbLatency.Max = 5;
            sbBandwidth.Max = 8;

            tvVersion.Text = viewModel.AppVersion;

            // From here on, widget changes flow into the view model. Each handler attached below
            // needs a matching removal in DoUnbind.
            spSelectedProfile.ItemSelected += SpSelectedProfile_ItemSelected;
            swSafe.CheckedChange += SwSafe_CheckedChange;
            swQuestionable.CheckedChange += SwQuestionable_CheckedChange;
            swExplicit.CheckedChange += SwExplicit_CheckedChange;
            spTheme.ItemSelected += SpTheme_ItemSelected;
            cbAllowThemeOverrideDuringEvents.CheckedChange += CbAllowThemeOverrideDuringEvents_CheckedChange;
            cbShowDownloadButton.CheckedChange += CbShowDownloadButton_CheckedChange;
            cbShowFavoriteButton.CheckedChange += CbShowFavoriteButton_CheckedChange;
            spTGSScalingStrategy.ItemSelected += SpTGSScalingStrategy_ItemSelected;
            sbTGSColumns.ProgressChanged += SbTGSColumns_ProgressChanged;
            sbTGSRatio.ProgressChanged += SbTGSRatio_ProgressChanged;
            sbTGSBetweenItems.ProgressChanged += SbTGSBetweenItems_ProgressChanged;
            spZoomDisplay.ItemSelected += SpZoomDisplay_ItemSelected;
            swCreateMarginsOnZoom.CheckedChange += SwCreateMarginsOnZoom_CheckedChange;
            swIncreaseZoomOnEdges.CheckedChange += SwIncreaseZoomOnEdges_CheckedChange;
            sbDefaultZoomFactor.ProgressChanged += SbDefaultZoomFactor_ProgressChanged;
            sbPaginatorOffset.ProgressChanged += SbPaginatorOffset_ProgressChanged;
            swAutoPlayVideos.CheckedChange += SwAutoPlayVideos_CheckedChange;
            swAutoLoopVideos.CheckedChange += SwAutoLoopVideos_CheckedChange;
            spMaxParallelDownloads.ItemSelected += SpMaxParallelDownloads_ItemSelected;
            sbLatency.ProgressChanged += SbLatency_ProgressChanged;
            sbBandwidth.ProgressChanged += SbBandwidth_ProgressChanged;
            cbReplaceThumbnailsWithLargerPictures.CheckedChange += CbReplaceThumbnailsWithLargerPictures_CheckedChange;
            cbUseLocalTagSuggestions.CheckedChange += CbUseLocalTagSuggestions_CheckedChange;
            cbUseSiteTagsAutocompleteIfPossible.CheckedChange += CbUseSiteTagsAutocompleteIfPossible_CheckedChange;
            cbReduceSpeedRestrictions.CheckedChange += CbReduceSpeedRestrictions_CheckedChange;
            cbUseAlternativeTagsAutocompleteIfPossible.CheckedChange += CbUseAlternativeTagsAutocompleteIfPossible_CheckedChange;
            cbLoadContentFromLocalIfAvailable.CheckedChange += CbLoadContentFromLocalIfAvailable_CheckedChange;
            cbUseCachingForImprovedPerformance.CheckedChange += CbUseCachingForImprovedPerformance_CheckedChange;
            cbShowPaginator.CheckedChange += CbShowPaginator_CheckedChange;
            cbShowPaginatorDate.CheckedChange += CbShowPaginatorDate_CheckedChange;
            cbShowPaginatorResolution.CheckedChange += CbShowPaginatorResolution_CheckedChange;
            cbIgnoreUnsupportedContent.CheckedChange += CbIgnoreUnsupportedContent_CheckedChange;
            cbUseATagForContentFiltering.CheckedChange += CbUseATagForContentFiltering_CheckedChange;
            cbShouldSaveState.CheckedChange += CbShouldSaveState_CheckedChange;
            acbPreferRestore.Click += AcbPreferRestore_Click;
            acbPreferPrompt.Click += AcbPreferPrompt_Click;
            acbPreferNew.Click += AcbPreferNew_Click;
            cbGroupTagsByType.CheckedChange += CbGroupTagsByType_CheckedChange;
            cbAllowTagsHistory.CheckedChange += CbAllowTagsHistory_CheckedChange;
            btnClearTagsHistory.Click += BtnClearTagsHistory_Click;
            cbFilterBlacklistsLocally.CheckedChange += CbFilterBlacklistsLocally_CheckedChange;
            btnRetryConnect.Click += BtnRetryConnect_Click;
            // All subscription buttons share one handler, and all donation buttons share another;
            // the handler tells them apart by the sender's Tag.
            foreach (var button in subscriptionsButtons)
                button.Click += SubscriptionButton_Click;
            foreach (var button in donationsButtons)
                button.Click += DonationButton_Click;
            ivPatreon.Click += IvPatreon_Click;
            ivDalbeNia.Click += IvDalbeNia_Click;
            ivDiscord.Click += IvDiscord_Click;
            tvEmail.Click += TvEmail_Click;
            tvTwitter.Click += TvTwitter_Click;
            tvWebsite.Click += TvWebsite_Click;

            // Each header gets the click handler and is then run once with null event args. Null
            // args mean the stored IsCollapsed is applied without being toggled, so the layout
            // matches the static state.
            foreach (var item in SubcategoriesByCategoriesLayoutsIds)
            {
                var subcategoryHeader = activity.FindViewById<View>(item.Key);
                subcategoryHeader.Click += CategoryLayout_Click;
                CategoryLayout_Click(subcategoryHeader, null);
            }

            // The Patreon block is hidden regardless of store state; its icon click handler is
            // still attached.
            rlPatreon.Visibility = ViewStates.Gone;
            llPatreon.Visibility = ViewStates.Gone;

            // Theming runs last because it needs every view field and both button arrays already
            // filled.
            OverrideTheme();
        }

        /// <summary>
        /// Writes only when the box and the view model differ. When the property-changed case sets
        /// Checked, this handler fires again but then finds the values equal and stops.
        /// </summary>
        private void CbShowFavoriteButton_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            if (viewModel.ShowFavoriteButton != cbShowFavoriteButton.Checked)
            {
                viewModel.ShowFavoriteButton = cbShowFavoriteButton.Checked;
            }
        }

        /// <summary>
        /// Same guarded write as the favourite button box, so the echo from the property-changed
        /// case stops here.
        /// </summary>
        private void CbShowDownloadButton_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            if (viewModel.ShowDownloadButton != cbShowDownloadButton.Checked)
            {
                viewModel.ShowDownloadButton = cbShowDownloadButton.Checked;
            }
        }

        /// <summary>
        /// Guarded in the same way; the matching property case sets Checked only when it differs.
        /// </summary>
        private void CbAllowThemeOverrideDuringEvents_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            if (viewModel.AllowThemeOverrideDuringEvents != cbAllowThemeOverrideDuringEvents.Checked)
            {
                viewModel.AllowThemeOverrideDuringEvents = cbAllowThemeOverrideDuringEvents.Checked;
            }
        }

        /// <summary>
        /// Position is compared against SelectedThemeKindIndex before anything is written. On a
        /// change, the theme object at that position in AvailableThemes is assigned; for example,
        /// position 2 assigns AvailableThemes[2]. The view model then raises
        /// SelectedThemeKindIndex, and its case sees the spinner already there.
        /// </summary>
        private void SpTheme_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            if (viewModel.SelectedThemeKindIndex != spTheme.SelectedItemPosition)
            {
                viewModel.SelectedThemeKind = viewModel.AvailableThemes[spTheme.SelectedItemPosition];
            }
        }

        /// <summary>
        /// The restore preference has three states: true means restore, null means ask, and false
        /// means start fresh. Each of the three buttons sets one of them, and the
        /// ShouldRestoreStatePreference case highlights the matching button.
        /// </summary>
        private void AcbPreferRestore_Click(object sender, EventArgs e)
        {
            viewModel.ShouldRestoreStatePreference = true;
        }

        /// <summary>
        /// Null is the ask-first state, highlighted on the prompt button.
        /// </summary>
        private void AcbPreferPrompt_Click(object sender, EventArgs e)
        {
            viewModel.ShouldRestoreStatePreference = null;
        }

        /// <summary>
        /// False selects starting fresh.
        /// </summary>
        private void AcbPreferNew_Click(object sender, EventArgs e)
        {
            viewModel.ShouldRestoreStatePreference = false;
        }

        /// <summary>
        /// The raw progress from 0 to 100 is written without checking whether the change came from
        /// the user, so a programmatic Progress change also writes back. The PaginatorOffset case
        /// sets Progress only when it differs, which ends the round trip.
        /// </summary>
        private void SbPaginatorOffset_ProgressChanged(object sender, SeekBar.ProgressChangedEventArgs e)
        {
            viewModel.PaginatorOffset = e.Progress;
        }

        /// <summary>
        /// These event-args handlers write without comparing first; the matching property cases set
        /// Checked only when it differs, which stops the echo.
        /// </summary>
        private void CbShowPaginatorResolution_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            viewModel.ShowPaginatorResolution = e.IsChecked;
        }

        private void CbShowPaginatorDate_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            viewModel.ShowPaginatorDate = e.IsChecked;
        }

        private void CbShowPaginator_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            viewModel.ShowPaginator = e.IsChecked;
        }

        /// <summary>
        /// Same pattern: an unguarded write here, with the guard in the ShouldSaveState case.
        /// </summary>
        private void CbShouldSaveState_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            viewModel.ShouldSaveState = e.IsChecked;
        }

        private void SwAutoLoopVideos_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            viewModel.AutoLoopVideos = e.IsChecked;
        }

        private void CbGroupTagsByType_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            viewModel.GroupTagsByType = e.IsChecked;
        }

        private void CbIgnoreUnsupportedContent_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            viewModel.IgnoreUnsupportedContent = e.IsChecked;
        }

        private void SwAutoPlayVideos_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            viewModel.AutoPlayVideos = e.IsChecked;
        }

        /// <summary>
        /// Toggles one category. Null event args mean the initial call from DoBind, which only
        /// applies the stored state. Starting from the sender, it walks up the parents until it
        /// reaches a view whose id is a registered header, so a child view passed as sender still
        /// finds its category. If no registered ancestor exists, it returns without doing anything.
        /// </summary>
        private void CategoryLayout_Click(object sender, EventArgs e)
        {
            var isOnCreate = e == null;
            var subcategoryHeaderSender = sender as View;
            while (subcategoryHeaderSender != null && !SubcategoriesByCategoriesLayoutsIds.ContainsKey(subcategoryHeaderSender.Id))
                subcategoryHeaderSender = subcategoryHeaderSender.Parent as View;
            if (subcategoryHeaderSender == null || !SubcategoriesByCategoriesLayoutsIds.ContainsKey(subcategoryHeaderSender.Id))
                return;

            var categoryHeaderLayoutId = subcategoryHeaderSender.Id;
            var categoryHeader = SubcategoriesByCategoriesLayoutsIds[subcategoryHeaderSender.Id];
            // Only a real click flips the state. For example, llContent starts collapsed, and its
            // first click sets IsCollapsed to false, which shows llStandardContentFilter and
            // llContentTypes.
            if (e != null)
                categoryHeader.IsCollapsed = !categoryHeader.IsCollapsed;
            // Records whether any subcategory's visibility actually changed, so the chevron is
            // touched only when needed.
            var changeVisibility = false;
            var newViewStates = categoryHeader.IsCollapsed ? ViewStates.Gone : ViewStates.Visible;
            foreach (var categorySubcategory in categoryHeader.SubcategoryLayoutIds)
            {
                var subcategory = activity.FindViewById<View>(categorySubcategory);
                if (subcategory.Visibility != newViewStates)
                {
                    subcategory.Visibility = newViewStates;
                    changeVisibility = true;
                }
            }

            // The chevron is updated when some visibility changed, or on the initial call for a
            // category that is expanded. The arrow points down when the category is collapsed and
            // up when it is expanded.
            if (changeVisibility || isOnCreate && !categoryHeader.IsCollapsed)
            {
                var wantedArrowDrawable = categoryHeader.IsCollapsed ? ResourcesCompat.GetDrawable(activity.Resources, Resource.Drawable.icon_arrow_down, null) : ResourcesCompat.GetDrawable(activity.Resources, Resource.Drawable.icon_arrow_up, null);
                var arrow = activity.FindViewById<ImageView>(categoryHeader.ChevronViewId);
                if (arrow.Drawable != wantedArrowDrawable)
                    arrow.SetImageDrawable(wantedArrowDrawable);
            }
        }

        /// <summary>
        /// The item id is cast straight to the enum, which relies on the adapter's ids matching the
        /// enum's integer values as set up in DoBind.
        /// </summary>
        private void SpTGSScalingStrategy_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            viewModel.ScalingStrategy = (ThumbnailScalingStrategy)e.Id;
        }

        /// <summary>
        /// Progress 0–7 becomes the column count. The Columns case writes it back to the bar and
        /// also shows ColumnsText.
        /// </summary>
        private void SbTGSColumns_ProgressChanged(object sender, SeekBar.ProgressChangedEventArgs e)
        {
            viewModel.Columns = e.Progress;
        }

        /// <summary>
        /// The integer form RatioI is written here. The "Ratio" property case reads RatioI for the
        /// bar and RatioText for the label.
        /// </summary>
        private void SbTGSRatio_ProgressChanged(object sender, SeekBar.ProgressChangedEventArgs e)
        {
            viewModel.RatioI = e.Progress;
        }

        private void SbTGSBetweenItems_ProgressChanged(object sender, SeekBar.ProgressChangedEventArgs e)
        {
            viewModel.MarginBetweenItems = e.Progress;
        }

        private void BtnMoreGridSettings_Click(object sender, EventArgs e)
        {
            viewModel.MoreGridSettingsIsVisible = !viewModel.MoreGridSettingsIsVisible;
        }

        private void BtnLessGridSettings_Click(object sender, EventArgs e)
        {
            viewModel.MoreGridSettingsIsVisible = !viewModel.MoreGridSettingsIsVisible;
        }

        /// <summary>
        /// The base unbind runs first. Then widget handlers are detached, then view-model handlers,
        /// and then the views are disposed and set to null, so a late event cannot reach a widget
        /// that has already been disposed.
        /// </summary>
        private protected override void DoUnbind()
        {
            base.DoUnbind();

            spSelectedProfile.ItemSelected -= SpSelectedProfile_ItemSelected;
            swSafe.CheckedChange -= SwSafe_CheckedChange;
            swQuestionable.CheckedChange -= SwQuestionable_CheckedChange;
            swExplicit.CheckedChange -= SwExplicit_CheckedChange;
            spTheme.ItemSelected -= SpTheme_ItemSelected;
            cbAllowThemeOverrideDuringEvents.CheckedChange -= CbAllowThemeOverrideDuringEvents_CheckedChange;
            spTGSScalingStrategy.ItemSelected -= SpTGSScalingStrategy_ItemSelected;
            sbTGSColumns.ProgressChanged -= SbTGSColumns_ProgressChanged;
            sbTGSRatio.ProgressChanged -= SbTGSRatio_ProgressChanged;
            sbTGSBetweenItems.ProgressChanged -= SbTGSBetweenItems_ProgressChanged;
            spZoomDisplay.ItemSelected -= SpZoomDisplay_ItemSelected;
            swCreateMarginsOnZoom.CheckedChange -= SwCreateMarginsOnZoom_CheckedChange;
            swIncreaseZoomOnEdges.CheckedChange -= SwIncreaseZoomOnEdges_CheckedChange;
            sbDefaultZoomFactor.ProgressChanged -= SbDefaultZoomFactor_ProgressChanged;
            swAutoPlayVideos.CheckedChange -= SwAutoPlayVideos_CheckedChange;
            swAutoLoopVideos.CheckedChange -= SwAutoLoopVideos_CheckedChange;
            spMaxParallelDownloads.ItemSelected -= SpMaxParallelDownloads_ItemSelected;
            sbLatency.ProgressChanged -= SbLatency_ProgressChanged;
            sbBandwidth.ProgressChanged -= SbBandwidth_ProgressChanged;
            cbReplaceThumbnailsWithLargerPictures.CheckedChange -= CbReplaceThumbnailsWithLargerPictures_CheckedChange;
            cbUseLocalTagSuggestions.CheckedChange -= CbUseLocalTagSuggestions_CheckedChange;
            cbUseSiteTagsAutocompleteIfPossible.CheckedChange -= CbUseSiteTagsAutocompleteIfPossible_CheckedChange;
            cbReduceSpeedRestrictions.CheckedChange -= CbReduceSpeedRestrictions_CheckedChange;
            cbUseAlternativeTagsAutocompleteIfPossible.CheckedChange -= CbUseAlternativeTagsAutocompleteIfPossible_CheckedChange;
            cbLoadContentFromLocalIfAvailable.CheckedChange -= CbLoadContentFromLocalIfAvailable_CheckedChange;
            cbUseCachingForImprovedPerformance.CheckedChange -= CbUseCachingForImprovedPerformance_CheckedChange;
            cbShowPaginator.CheckedChange -= CbShowPaginator_CheckedChange;
            cbShowPaginatorDate.CheckedChange -= CbShowPaginatorDate_CheckedChange;
            cbShowPaginatorResolution.CheckedChange -= CbShowPaginatorResolution_CheckedChange;
            cbIgnoreUnsupportedContent.CheckedChange -= CbIgnoreUnsupportedContent_CheckedChange;
            cbUseATagForContentFiltering.CheckedChange -= CbUseATagForContentFiltering_CheckedChange;
            cbGroupTagsByType.CheckedChange -= CbGroupTagsByType_CheckedChange;
            cbAllowTagsHistory.CheckedChange -= CbAllowTagsHistory_CheckedChange;
            btnClearTagsHistory.Click -= BtnClearTagsHistory_Click;
            cbFilterBlacklistsLocally.CheckedChange -= CbFilterBlacklistsLocally_CheckedChange;
            cbShouldSaveState.CheckedChange -= CbShouldSaveState_CheckedChange;
            acbPreferRestore.Click -= AcbPreferRestore_Click;
            acbPreferPrompt.Click -= AcbPreferPrompt_Click;
            acbPreferNew.Click -= AcbPreferNew_Click;
            btnRetryConnect.Click -= BtnRetryConnect_Click;
            foreach (var button in subscriptionsButtons)
                button.Click -= SubscriptionButton_Click;
            foreach (var button in donationsButtons)
                button.Click -= DonationButton_Click;
            ivPatreon.Click -= IvPatreon_Click;
            ivDalbeNia.Click -= IvDalbeNia_Click;
            ivDiscord.Click -= IvDiscord_Click;
            tvEmail.Click -= TvEmail_Click;
            tvTwitter.Click -= TvTwitter_Click;
            tvWebsite.Click -= TvWebsite_Click;
            // The header views are looked up again by id, because the dictionary stores only ids,
            // not views.
            foreach (var item in SubcategoriesByCategoriesLayoutsIds)
            {
                var subcategoryHeader = activity.FindViewById<View>(item.Key);
                subcategoryHeader.Click -= CategoryLayout_Click;
            }

            // Detaching these keeps the view model from calling into this binder after its views
            // are gone.
            viewModel.PropertyChanged -= ViewModel_PropertyChanged;
            viewModel.OnAddNewProfile -= ViewModel_OnAddNewProfile;
            viewModel.OnEditProfile -= ViewModel_OnEditProfile;


            GCHelper.DisposeAndSetNull(ref spSelectedProfile);
            GCHelper.DisposeAndSetNull(ref llDisplayContent);
            GCHelper.DisposeAndSetNull(ref swSafe);
            GCHelper.DisposeAndSetNull(ref swQuestionable);
            GCHelper.DisposeAndSetNull(ref swExplicit);
            GCHelper.DisposeAndSetNull(ref llExtra1);
            GCHelper.DisposeAndSetNull(ref llExtra2);
            GCHelper.DisposeAndSetNull(ref tvPlayStoreSubscriberOnlyOptions);
            GCHelper.DisposeAndSetNull(ref cbReplaceThumbnailsWithLargerPictures);
            GCHelper.DisposeAndSetNull(ref cbUseLocalTagSuggestions);
            GCHelper.DisposeAndSetNull(ref cbUseSiteTagsAutocompleteIfPossible);
            GCHelper.DisposeAndSetNull(ref cbReduceSpeedRestrictions);
            GCHelper.DisposeAndSetNull(ref cbUseAlternativeTagsAutocompleteIfPossible);
            GCHelper.DisposeAndSetNull(ref cbLoadContentFromLocalIfAvailable);
            GCHelper.DisposeAndSetNull(ref cbUseCachingForImprovedPerformance);
            GCHelper.DisposeAndSetNull(ref tvSpecialCustomizationsAvailable);
            GCHelper.DisposeAndSetNull(ref tvSpecialThankYou);
            GCHelper.DisposeAndSetNull(ref spTheme);
            GCHelper.DisposeAndSetNull(ref llEventTheme);
            GCHelper.DisposeAndSetNull(ref tvEventThemeValue);
            GCHelper.DisposeAndSetNull(ref llPleaseSaveSettingsToApplyTheme);
            GCHelper.DisposeAndSetNull(ref llThemeIsCurrentlyOverriden);
            GCHelper.DisposeAndSetNull(ref cbAllowThemeOverrideDuringEvents);
            GCHelper.DisposeAndSetNull(ref cbShowDownloadButton);
            GCHelper.DisposeAndSetNull(ref cbShowFavoriteButton);
            GCHelper.DisposeAndSetNull(ref tvPlayStoreThemeOptions);
            GCHelper.DisposeAndSetNull(ref tvPlayStoreGridLayoutOptions);
            GCHelper.DisposeAndSetNull(ref tvTGSOrientation);
            GCHelper.DisposeAndSetNull(ref spTGSScalingStrategy);
            GCHelper.DisposeAndSetNull(ref sbTGSColumns);
            GCHelper.DisposeAndSetNull(ref tvTGSColumnsValue);
            GCHelper.DisposeAndSetNull(ref sbTGSRatio);
            GCHelper.DisposeAndSetNull(ref tvTGSRatioValue);
            GCHelper.DisposeAndSetNull(ref sbTGSBetweenItems);
            GCHelper.DisposeAndSetNull(ref tvTGSBetweenItemsValue);
            GCHelper.DisposeAndSetNull(ref spZoomDisplay);
            GCHelper.DisposeAndSetNull(ref swCreateMarginsOnZoom);
            GCHelper.DisposeAndSetNull(ref swIncreaseZoomOnEdges);
            GCHelper.DisposeAndSetNull(ref sbDefaultZoomFactor);
            GCHelper.DisposeAndSetNull(ref tvDefaultZoomFactorValue);
            GCHelper.DisposeAndSetNull(ref swAutoPlayVideos);
            GCHelper.DisposeAndSetNull(ref swAutoLoopVideos);
            GCHelper.DisposeAndSetNull(ref spMaxParallelDownloads);
            GCHelper.DisposeAndSetNull(ref sbLatency);
            GCHelper.DisposeAndSetNull(ref tvLatencyValue);
            GCHelper.DisposeAndSetNull(ref sbBandwidth);
            GCHelper.DisposeAndSetNull(ref tvBandwidthValue);
            GCHelper.DisposeAndSetNull(ref cbShowPaginator);
            GCHelper.DisposeAndSetNull(ref cbShowPaginatorDate);
            GCHelper.DisposeAndSetNull(ref cbShowPaginatorResolution);
            GCHelper.DisposeAndSetNull(ref cbIgnoreUnsupportedContent);
            GCHelper.DisposeAndSetNull(ref cbUseATagForContentFiltering);
            GCHelper.DisposeAndSetNull(ref cbGroupTagsByType);
            GCHelper.DisposeAndSetNull(ref cbAllowTagsHistory);
            GCHelper.DisposeAndSetNull(ref btnClearTagsHistory);
            GCHelper.DisposeAndSetNull(ref cbFilterBlacklistsLocally);
            GCHelper.DisposeAndSetNull(ref cbShouldSaveState);
            GCHelper.DisposeAndSetNull(ref acbPreferRestore);
            GCHelper.DisposeAndSetNull(ref acbPreferPrompt);
            GCHelper.DisposeAndSetNull(ref acbPreferNew);
            GCHelper.DisposeAndSetNull(ref sbPaginatorOffset);
            GCHelper.DisposeAndSetNull(ref tvPagOffsetText);
            GCHelper.DisposeAndSetNull(ref lvStorageDevices);
            GCHelper.DisposeAndSetNull(ref rlPlayStore);
            GCHelper.DisposeAndSetNull(ref llPlayStore);

            GCHelper.DisposeAndSetNull(ref tvSubscriptionActiveFormat);
            GCHelper.DisposeAndSetNull(ref tvSubscriptionActive);
            GCHelper.DisposeAndSetNull(ref tvSubscriptionActiveThanks);
            GCHelper.DisposeAndSetNull(ref btnConnecting);
            GCHelper.DisposeAndSetNull(ref btnRetryConnect);
            GCHelper.DisposeAndSetNull(ref llSubscriptions);
            GCHelper.DisposeAndSetNull(ref tvSubscriptionFeatures);
            GCHelper.DisposeAndSetNull(ref tvSubscriptionsPricesAreIn);
            GCHelper.DisposeAndSetNull(ref tvSubscriptionsCurrency);
            GCHelper.DisposeAndSetNull(ref subscriptionsButtons, true);
            GCHelper.DisposeAndSetNull(ref llDonations);
            GCHelper.DisposeAndSetNull(ref tvDonationsPricesAreIn);
            GCHelper.DisposeAndSetNull(ref tvDonationsCurrency);
            GCHelper.DisposeAndSetNull(ref donationsButtons, true);
            GCHelper.DisposeAndSetNull(ref rlPatreon);
            GCHelper.DisposeAndSetNull(ref llPatreon);
            GCHelper.DisposeAndSetNull(ref ivPatreon);
            GCHelper.DisposeAndSetNull(ref ivDalbeNia);
            GCHelper.DisposeAndSetNull(ref ivDiscord);
            GCHelper.DisposeAndSetNull(ref tvEmail);
            GCHelper.DisposeAndSetNull(ref tvTwitter);
            GCHelper.DisposeAndSetNull(ref tvVersion);
            GCHelper.DisposeAndSetNull(ref tvWebsite);

            // Forgets any profile that was waiting on the agreement screen, so a later bind starts
            // clean.
            TargetOption = null;

            // Adapters are released after the spinners that used them.
            GCHelper.DisposeAndSetNull(ref profileSpinnerAdapter);
            GCHelper.DisposeAndSetNull(ref spThemeAdapter);
            GCHelper.DisposeAndSetNull(ref spTGSScalingStrategyAdapter);
            GCHelper.DisposeAndSetNull(ref spZoomDisplayAdapter);
            GCHelper.DisposeAndSetNull(ref spMaxParallelDownloadsAdapter);
        }


        /// <summary>
        /// Per-category entry: the chevron view id, the layouts it shows or hides, and the
        /// collapsed state that CategoryLayout_Click flips in place.
        /// </summary>
        class CategoryHeader
        {
            internal int ChevronViewId;
            internal IEnumerable<int> SubcategoryLayoutIds;
            internal bool IsCollapsed;
        }

        /// <summary>
        /// Callback for declining the agreement. The spinner moves to the default safebooru
        /// profile, and that selection passes the check in SpSelectedProfile_ItemSelected because
        /// that profile is exempt. If no such profile exists, the selection is left as it is.
        /// </summary>
        private void OnRefuseUGCAgreement()
        {
            var safebooruProfile = viewModel.BooruProfiles.FirstOrDefault(x => SettingsManager.IsDefaultSafebooru(x));
            if (safebooruProfile != null)
                spSelectedProfile.SetSelection(viewModel.BooruProfiles.IndexOf(safebooruProfile));
        }

        /// <summary>
        /// Callback for accepting the agreement. It reads the entry at the spinner's current
        /// position and checks it against the two sentinel entries. Add-new opens the profile
        /// editor with a null profile, edit opens it with PreviouslySelectedBooruProfileItem, and
        /// any other entry commits the remembered TargetOption.
        /// </summary>
        private void OnAcceptUGCAgreement()
        {
            var option = viewModel.BooruProfiles.ElementAt(spSelectedProfile.SelectedItemPosition);
            if (option == SettingsViewModel.AddNewProfile)
            {
                // TryActivateAndAddToStack gets a launcher lambda that starts the profile activity
                // with the new view model's reference in the "__vmr" extra, and an activate
                // delegate that prepares that view model with the settings set and the profile to
                // edit.
                State.TryActivateAndAddToStack<BooruProfileViewModel>(newViewModel =>
                {
                    var intent = new Intent(context, typeof(BooruProfileActivity));
                    intent.PutExtra("__vmr", State.MakeExtra(newViewModel));
                    activity.StartActivity(intent);
                    return true;
                }, activate: (newViewModel, onSuccess, onFailure) => newViewModel.Activate(viewModel.SettingsSet, null, onSuccess));
            }
            else if (option == SettingsViewModel.EditProfile)
            {
                State.TryActivateAndAddToStack<BooruProfileViewModel>(newViewModel =>
                {
                    var intent = new Intent(context, typeof(BooruProfileActivity));
                    intent.PutExtra("__vmr", State.MakeExtra(newViewModel));
                    activity.StartActivity(intent);
                    return true;
                }, activate: (newViewModel, onSuccess, onFailure) => newViewModel.Activate(viewModel.SettingsSet, viewModel.PreviouslySelectedBooruProfileItem, onSuccess));
            }
            else
            {
                // IndexOf returns -1 if TargetOption is no longer in the list, and Math.Max turns
                // that into 0. For example, if a removed profile gives -1, the first profile
                // (index 0) is selected.
                viewModel.SelectedBooruProfileIndex = Math.Max(viewModel.BooruProfiles.IndexOf(TargetOption), 0);
            }
        }

        /// <summary>
        /// The profile the user picked while the agreement was unsigned, kept so that
        /// OnAcceptUGCAgreement can commit it later.
        /// </summary>
        BooruProfile TargetOption { get; set; }

        /// <summary>
        /// Commits a spinner choice to the view model, using the item id as the index into
        /// BooruProfiles. An id of -1 means nothing is selected, and the method ignores it. A
        /// profile is committed at once when the agreement is already signed or the profile is the
        /// default safebooru one. Otherwise the profile is remembered in TargetOption and the
        /// agreement screen opens; its refuse and accept callbacks decide what happens next.
        /// </summary>
        private void SpSelectedProfile_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            // Deferred commit that writes only when the index differs, so the
            // SelectedBooruProfileIndex case does not receive a redundant change.
            Action afterAction = () =>
            {
                if (viewModel.SelectedBooruProfileIndex != e.Id)
                    viewModel.SelectedBooruProfileIndex = (int)e.Id;
            };

            if (e.Id != -1L)
            {
                if (viewModel.SettingsSet.CloudSettings.UCGAgreementHasBeenSigned ||
                    SettingsManager.IsDefaultSafebooru(viewModel.BooruProfiles[(int)e.Id]))
                {
                    afterAction();
                }
                else
                {
                    TargetOption = viewModel.BooruProfiles[(int)e.Id];
                    // Opens the agreement activity. Its view model gets a clone of the navigation
                    // context carrying the settings set, plus OnRefuseUGCAgreement and
                    // OnAcceptUGCAgreement as its result callbacks.
                    State.TryActivateAndAddToStack<UserGeneratedContentAgreementViewModel>(newViewModel =>
                    {
                        var intent = new Intent(context, typeof(UserGeneratedContentAgreementActivity));
                        intent.PutExtra("__vmr", State.MakeExtra(newViewModel));
                        activity.StartActivity(intent);
                        return true;
                    }, activate: (newViewModel, onSuccess, onFailure) => newViewModel.Activate(viewModel.NavigationContext.Clone(default, default, viewModel.SettingsSet), OnRefuseUGCAgreement, OnAcceptUGCAgreement, onSuccess));
                }
            }
        }

        /// <summary>
        /// The content filter switches write their state straight through. Their property cases set
        /// Checked unconditionally, and an unchanged value does not fire CheckedChange again.
        /// </summary>
        private void SwSafe_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            viewModel.StandardContentFilterShowSafe = e.IsChecked;
        }

        private void SwQuestionable_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            viewModel.StandardContentFilterShowQuestionable = e.IsChecked;
        }

        private void SwExplicit_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            viewModel.StandardContentFilterShowExplicit = e.IsChecked;
        }
        /// <summary>
        /// The item id is cast to ImageQualityMode, matching the enum-ordered labels built in
        /// DoBind.
        /// </summary>
        private void SpZoomDisplay_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            viewModel.ImageQualityMode = (ImageQualityMode)e.Id;
        }

        private void SwCreateMarginsOnZoom_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            viewModel.CreateMarginsOnZoom = e.IsChecked;
        }

        private void SwIncreaseZoomOnEdges_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            viewModel.IncreaseZoomOnEdges = e.IsChecked;
        }

        /// <summary>
        /// Progress 0–20 goes to the integer form DefaultZoomFactorI. The DefaultZoomFactor case
        /// reads that form back and shows DefaultZoomFactorText.
        /// </summary>
        private void SbDefaultZoomFactor_ProgressChanged(object sender, SeekBar.ProgressChangedEventArgs e)
        {
            viewModel.DefaultZoomFactorI = e.Progress;
        }

        private void BtnMoreZoomSettings_Click(object sender, EventArgs e)
        {
            viewModel.MoreZoomSettingsIsVisible = !viewModel.MoreZoomSettingsIsVisible;
        }

        private void BtnLessZoomSettings_Click(object sender, EventArgs e)
        {
            viewModel.MoreZoomSettingsIsVisible = !viewModel.MoreZoomSettingsIsVisible;
        }

        /// <summary>
        /// Reads the actual number, 1 or 4, from the adapter instead of using the position, because
        /// position 1 stands for 4 downloads.
        /// </summary>
        private void SpMaxParallelDownloads_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
        {
            viewModel.MaxParallelDownloads = spMaxParallelDownloadsAdapter.GetItem(e.Position);
        }

        /// <summary>
        /// Progress 0–5 is cast to LatencyLevel, so the bar's range has to cover the enum's values;
        /// the label shows the enum's display name.
        /// </summary>
        private void SbLatency_ProgressChanged(object sender, SeekBar.ProgressChangedEventArgs e)
        {
            viewModel.LatencyLevel = (LatencyLevel)e.Progress;
        }

        /// <summary>
        /// Progress 0–8 is cast to BandwidthLevel in the same way.
        /// </summary>
        private void SbBandwidth_ProgressChanged(object sender, SeekBar.ProgressChangedEventArgs e)
        {
            viewModel.BandwidthLevel = (BandwidthLevel)e.Progress;
        }

        /// <summary>
        /// This box drives SuperHeavyDataConsumptionMode, whose property case mirrors it back with
        /// a guard. The check boxes from here on read Checked from the field rather than from the
        /// event args.
        /// </summary>
        private void CbReplaceThumbnailsWithLargerPictures_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            viewModel.SuperHeavyDataConsumptionMode = cbReplaceThumbnailsWithLargerPictures.Checked;
        }

        private void CbUseLocalTagSuggestions_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            viewModel.UseLocalTagSuggestions = cbUseLocalTagSuggestions.Checked;
        }

        private void CbUseSiteTagsAutocompleteIfPossible_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            viewModel.UseSiteTagsAutocompleteIfPossible = cbUseSiteTagsAutocompleteIfPossible.Checked;
        }

        private void CbReduceSpeedRestrictions_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            viewModel.ReduceSpeedRestrictions = cbReduceSpeedRestrictions.Checked;
        }

        private void CbUseAlternativeTagsAutocompleteIfPossible_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            viewModel.UseAlternativeTagsAutocompleteIfPossible = cbUseAlternativeTagsAutocompleteIfPossible.Checked;
        }

        private void CbLoadContentFromLocalIfAvailable_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            viewModel.LoadContentFromLocalIfAvailable = cbLoadContentFromLocalIfAvailable.Checked;
        }

        private void CbUseCachingForImprovedPerformance_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            viewModel.UseCachingForImprovingPerformance = cbUseCachingForImprovedPerformance.Checked;
        }

        private void CbUseATagForContentFiltering_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            viewModel.UseATagForContentFiltering = cbUseATagForContentFiltering.Checked;
        }

        private void CbAllowTagsHistory_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            viewModel.UseTagsHistory = cbAllowTagsHistory.Checked;
        }

        /// <summary>
        /// Runs the view model's clear command only when it reports that it can run; the null
        /// parameter is passed to both calls.
        /// </summary>
        private void BtnClearTagsHistory_Click(object sender, EventArgs e)
        {
            if (viewModel.ClearTagsHistoryCommand.CanExecute(null))
                viewModel.ClearTagsHistoryCommand.Execute(null);
        }

        private void CbFilterBlacklistsLocally_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            viewModel.FilterBlacklistsLocally = cbFilterBlacklistsLocally.Checked;
        }

        /// <summary>
        /// Starts store initialization again only after a failure. The connecting and retry buttons
        /// follow the IsIAPManagerInitialized and IAPManagerInitializationFailed properties that
        /// the view model raises.
        /// </summary>
        private void BtnRetryConnect_Click(object sender, EventArgs e)
        {
            if (State.IAPManager.InitializationFailed)
                State.IAPManager.Initialize();
        }

        /// <summary>
        /// The product identifier is the button's Tag. The purchase goes ahead only if the store
        /// says the item can be bought.
        /// </summary>
        private void SubscriptionButton_Click(object sender, EventArgs e)
        {
            if (State.IAPManager.CanPurchaseItem(ItemType.Subscription, ((Button)sender).Tag.ToString()))
                State.IAPManager.PurchaseItem(ItemType.Subscription, ((Button)sender).Tag.ToString());
        }

        /// <summary>
        /// Same flow as subscriptions, but uses the in-app purchase item type for one-off
        /// donations.
        /// </summary>
        private void DonationButton_Click(object sender, EventArgs e)
        {
            if (State.IAPManager.CanPurchaseItem(ItemType.InAppPurchase, ((Button)sender).Tag.ToString()))
                State.IAPManager.PurchaseItem(ItemType.InAppPurchase, ((Button)sender).Tag.ToString());
        }

        /// <summary>
        /// The link and contact handlers open a fixed address through Xamarin.Essentials Browser
        /// and do not await the returned task, so the click handler returns at once.
        /// </summary>
        private void IvPatreon_Click(object sender, EventArgs e)
        {
            Browser.OpenAsync("https://patreon.com/examplestudio").ConfigureAwait(false);
        }

        private void IvDalbeNia_Click(object sender, EventArgs e)
        {
            Browser.OpenAsync("https://studio.example/booru-nav").ConfigureAwait(false);
        }

        private void IvDiscord_Click(object sender, EventArgs e)
        {
            Browser.OpenAsync("https://discord.gg/example").ConfigureAwait(false);
        }

        private void TvEmail_Click(object sender, EventArgs e)
        {
            Browser.OpenAsync("mailto:contact@studio.example").ConfigureAwait(false);
        }

        private void TvTwitter_Click(object sender, EventArgs e)
        {
            Browser.OpenAsync("https://twitter.com/examplestudio").ConfigureAwait(false);
        }

        private void TvWebsite_Click(object sender, EventArgs e)
        {
            Browser.OpenAsync("https://studio.example/booru-nav").ConfigureAwait(false);
        }



        /// <summary>
        /// Raised by the view model to add a profile. The profile editor opens with a null profile,
        /// which is the new-profile case.
        /// </summary>
        private void ViewModel_OnAddNewProfile()
        {
            State.TryActivateAndAddToStack<BooruProfileViewModel>(newViewModel =>
            {
                var intent = new Intent(context, typeof(BooruProfileActivity));
                intent.PutExtra("__vmr", State.MakeExtra(newViewModel));
                activity.StartActivity(intent);
                return true;
            }, activate: (newViewModel, onSuccess, onFailure) => newViewModel.Activate(viewModel.SettingsSet, null, onSuccess));
        }

        /// <summary>
        /// Raised by the view model to edit a profile. The editor opens with the currently selected
        /// profile item.
        /// </summary>
        private void ViewModel_OnEditProfile()
        {
            State.TryActivateAndAddToStack<BooruProfileViewModel>(newViewModel =>
            {
                var intent = new Intent(context, typeof(BooruProfileActivity));
                intent.PutExtra("__vmr", State.MakeExtra(newViewModel));
                activity.StartActivity(intent);
                return true;
            }, activate: (newViewModel, onSuccess, onFailure) => newViewModel.Activate(viewModel.SettingsSet, viewModel.SelectedBooruProfileItem, onSuccess));
        }

        /// <summary>
        /// A forced refresh replays every listened property name through the same handler that
        /// DoBind used.
        /// </summary>
        private protected override void DoEnforceUpdate()
        {
            base.DoEnforceUpdate();
            InvokeUpdate(ViewModel_PropertyChanged, listeningViewModelProperties);
        }

        /// <summary>
        /// Pushes view-model changes into the widgets. Many cases compare before they set, because
        /// setting Checked or Progress raises the widget event, and that handler writes back into
        /// the view model.
        /// </summary>
        private protected override void DoViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // The profile list changed, so the adapter is refreshed and the current index is
                // selected again. Both calls are null-conditional.
                case nameof(viewModel.BooruProfiles):
                    profileSpinnerAdapter?.EnforceUpdate();
                    spSelectedProfile?.SetSelection(viewModel.SelectedBooruProfileIndex);

                    break;
                // The selection is set only when it differs, so the profile handler is not
                // triggered again for the same index.
                case nameof(viewModel.SelectedBooruProfileIndex):
                    if (spSelectedProfile.SelectedItemPosition != viewModel.SelectedBooruProfileIndex)
                        spSelectedProfile.SetSelection(viewModel.SelectedBooruProfileIndex);
                    break;
                case nameof(viewModel.StandardContentFilterIsVisible):
                    llDisplayContent.Visibility = viewModel.StandardContentFilterIsVisible ? ViewStates.Visible : ViewStates.Gone;
                    break;
                case nameof(viewModel.StandardContentFilterShowSafe):
                    swSafe.Checked = viewModel.StandardContentFilterShowSafe;
                    break;
                case nameof(viewModel.StandardContentFilterShowQuestionable):
                    swQuestionable.Checked = viewModel.StandardContentFilterShowQuestionable;
                    break;
                case nameof(viewModel.StandardContentFilterShowExplicit):
                    swExplicit.Checked = viewModel.StandardContentFilterShowExplicit;
                    break;
                case nameof(viewModel.LastKnownOrientation):
                    tvTGSOrientation.Text = viewModel.LastKnownOrientationText;
                    break;
                // The enum's integer value is used as the spinner position, which is the reverse
                // of the cast in the selection handler.
                case nameof(viewModel.ScalingStrategy):
                    spTGSScalingStrategy.SetSelection((int)viewModel.ScalingStrategy);
                    break;
                case nameof(viewModel.Columns):
                    sbTGSColumns.Progress = viewModel.Columns;
                    tvTGSColumnsValue.Text = viewModel.ColumnsText;
                    break;
                // The "Ratio" notification is mirrored through RatioI, the integer form written by
                // the seek bar handler.
                case nameof(viewModel.Ratio):
                    sbTGSRatio.Progress = viewModel.RatioI;
                    tvTGSRatioValue.Text = viewModel.RatioText;
                    break;
                case nameof(viewModel.MarginBetweenItems):
                    sbTGSBetweenItems.Progress = viewModel.MarginBetweenItems;
                    tvTGSBetweenItemsValue.Text = viewModel.MarginBetweenItemsText;
                    break;
                case nameof(viewModel.ImageQualityMode):
                    spZoomDisplay.SetSelection((int)viewModel.ImageQualityMode);
                    break;
                case nameof(viewModel.CreateMarginsOnZoom):
                    if (swCreateMarginsOnZoom.Checked != viewModel.CreateMarginsOnZoom)
                        swCreateMarginsOnZoom.Checked = viewModel.CreateMarginsOnZoom;
                    break;
                case nameof(viewModel.IncreaseZoomOnEdges):
                    if (swIncreaseZoomOnEdges.Checked != viewModel.IncreaseZoomOnEdges)
                        swIncreaseZoomOnEdges.Checked = viewModel.IncreaseZoomOnEdges;
                    break;
                case nameof(viewModel.DefaultZoomFactor):
                    sbDefaultZoomFactor.Progress = viewModel.DefaultZoomFactorI;
                    tvDefaultZoomFactorValue.Text = viewModel.DefaultZoomFactorText;
                    break;
                // GetPosition maps the stored count back to its position; for example, 4 gives
                // position 1.
                case nameof(viewModel.MaxParallelDownloads):
                    spMaxParallelDownloads.SetSelection(spMaxParallelDownloadsAdapter.GetPosition(viewModel.MaxParallelDownloads));
                    break;
                case nameof(viewModel.LatencyLevel):
                    sbLatency.Progress = (int)viewModel.LatencyLevel;
                    tvLatencyValue.Text = DataModelHelper.GetDisplayNameForEnum(viewModel.LatencyLevel);
                    break;
                case nameof(viewModel.BandwidthLevel):
                    sbBandwidth.Progress = (int)viewModel.BandwidthLevel;
                    tvBandwidthValue.Text = DataModelHelper.GetDisplayNameForEnum(viewModel.BandwidthLevel);
                    break;
                case nameof(viewModel.UseATagForContentFiltering):
                    cbUseATagForContentFiltering.Checked = viewModel.UseATagForContentFiltering;
                    break;
                case nameof(viewModel.UseTagsHistory):
                    cbAllowTagsHistory.Checked = viewModel.UseTagsHistory;
                    break;
                // Both subscription properties lead to the same refresh. When the subscription is
                // active, the thank-you texts are coloured and the extra sections are shown.
                // Otherwise the subscriber-only controls are hidden, or disabled and dimmed to 0.7
                // alpha, and the store hint texts are shown.
                case nameof(viewModel.ActiveSubscriptionValue):
                case nameof(viewModel.SubscriptionStatus):
                    if (viewModel.SubscriptionStatus == SubscriptionStatus.Active)
                    {
                        tvSubscriptionFeatures.Visibility = ViewStates.Gone;
                        tvSpecialCustomizationsAvailable.SetTextColor(Color.LightSkyBlue);
                        tvSpecialThankYou.SetTextColor(Color.LightGreen);
                        tvSubscriptionActiveThanks.SetTextColor(Color.LightGreen);
                        tvSubscriptionActive.SetTextColor(Color.LightGreen);
                        // The format template is tvSubscriptionActiveFormat's text when the store
                        // is initialized and the value is not the literal "$0.00". Otherwise the
                        // label's own current text is used as the template. Argument {0} is the
                        // subscription value and {1} is its currency.
                        tvSubscriptionActive.Text = string.Format((viewModel.IsIAPManagerInitialized && viewModel.ActiveSubscriptionValue.Equals("$0.00") == false) ? tvSubscriptionActiveFormat.Text : tvSubscriptionActive.Text, viewModel.ActiveSubscriptionValue, viewModel.ActiveSubscriptionCurrency);
                        llExtra1.Visibility = ViewStates.Visible;
                        llExtra2.Visibility = ViewStates.Visible;
                    }
                    else
                    {
                        llExtra1.Visibility = ViewStates.Visible;
                        llExtra2.Visibility = ViewStates.Visible;
                        cbReplaceThumbnailsWithLargerPictures.Visibility = ViewStates.Gone;
                        cbUseLocalTagSuggestions.Visibility = ViewStates.Gone;
                        cbUseSiteTagsAutocompleteIfPossible.Visibility = ViewStates.Gone;
                        cbReduceSpeedRestrictions.Enabled = false;
                        cbReduceSpeedRestrictions.Alpha = 0.7f;
                        cbUseAlternativeTagsAutocompleteIfPossible.Visibility = ViewStates.Gone;
                        cbLoadContentFromLocalIfAvailable.Enabled = false;
                        cbLoadContentFromLocalIfAvailable.Alpha = 0.7f;
                        cbUseCachingForImprovedPerformance.Enabled = false;
                        cbUseCachingForImprovedPerformance.Alpha = 0.7f;
                        spTGSScalingStrategy.Enabled = false;
                        spTGSScalingStrategy.Alpha = 0.7f;
                        sbTGSColumns.Enabled = false;
                        sbTGSColumns.Alpha = 0.7f;
                        sbTGSRatio.Enabled = false;
                        sbTGSRatio.Alpha = 0.7f;
                        sbTGSBetweenItems.Enabled = false;
                        sbTGSBetweenItems.Alpha = 0.7f;
                        tvSpecialCustomizationsAvailable.Visibility = ViewStates.Gone;
                        tvSpecialThankYou.Visibility = ViewStates.Gone;
                        tvPlayStoreSubscriberOnlyOptions.Visibility = ViewStates.Visible;
                        spTheme.Enabled = false;
                        spTheme.Alpha = 0.7f;
                        tvPlayStoreThemeOptions.Visibility = ViewStates.Visible;
                        tvPlayStoreGridLayoutOptions.Visibility = ViewStates.Visible;
                    }
                    // The thank-you line always has the same visibility as the active-subscription
                    // line.
                    tvSubscriptionActive.Visibility = viewModel.SubscriptionStatus == SubscriptionStatus.Active ? ViewStates.Visible : ViewStates.Gone;
                    tvSubscriptionActiveThanks.Visibility = tvSubscriptionActive.Visibility;
                    break;
                case nameof(viewModel.IsIAPManagerInitialized):
                case nameof(viewModel.IAPManagerInitializationFailed):
                    // Three states: while initialization is neither done nor failed, only the
                    // connecting button shows. After a failure, only the retry button shows. Once
                    // initialized, neither shows.
                    btnConnecting.Visibility = viewModel.IsIAPManagerInitialized == false && viewModel.IAPManagerInitializationFailed == false ? ViewStates.Visible : ViewStates.Gone;
                    btnRetryConnect.Visibility = viewModel.IsIAPManagerInitialized == false && viewModel.IAPManagerInitializationFailed == true ? ViewStates.Visible : ViewStates.Gone;
                    if (viewModel.IsIAPManagerInitialized)
                    {
                        // Each subscription button's text becomes its store price, looked up by
                        // the Tag. The subscription list is hidden when the store reports the
                        // account is ad-free.
                        tvSubscriptionsCurrency.Text = State.IAPManager.Currency;
                        foreach (var button in subscriptionsButtons)
                            button.Text = State.IAPManager.GetPriceFor(ItemType.Subscription, ((Button)button).Tag.ToString());
                        llSubscriptions.Visibility = State.IAPManager.IsAdFree ? ViewStates.Gone : ViewStates.Visible;

                        // The donation currency label joins the prices-are-in label's text with
                        // the store currency code.
                        tvDonationsCurrency.Text = tvDonationsPricesAreIn.Text + State.IAPManager.Currency;
                        foreach (var button in donationsButtons)
                            button.Text = State.IAPManager.GetPriceFor(ItemType.InAppPurchase, ((Button)button).Tag.ToString());
                        llDonations.Visibility = ViewStates.Visible;
                    }
                    else
                    {
                        llSubscriptions.Visibility = ViewStates.Gone;
                        llDonations.Visibility = ViewStates.Gone;
                    }
                    llDonations.Visibility = ViewStates.Gone;
                    break;
                case nameof(viewModel.SuperHeavyDataConsumptionMode):
                    if (cbReplaceThumbnailsWithLargerPictures.Checked != viewModel.SuperHeavyDataConsumptionMode)
                        cbReplaceThumbnailsWithLargerPictures.Checked = viewModel.SuperHeavyDataConsumptionMode;
                    break;
                case nameof(viewModel.UseLocalTagSuggestions):
                    if (cbUseLocalTagSuggestions.Checked != viewModel.UseLocalTagSuggestions)
                        cbUseLocalTagSuggestions.Checked = viewModel.UseLocalTagSuggestions;
                    break;
                case nameof(viewModel.UseSiteTagsAutocompleteIfPossible):
                    if (cbUseSiteTagsAutocompleteIfPossible.Checked != viewModel.UseSiteTagsAutocompleteIfPossible)
                        cbUseSiteTagsAutocompleteIfPossible.Checked = viewModel.UseSiteTagsAutocompleteIfPossible;
                    break;
                case nameof(viewModel.ReduceSpeedRestrictions):
                    if (cbReduceSpeedRestrictions.Checked != viewModel.ReduceSpeedRestrictions)
                        cbReduceSpeedRestrictions.Checked = viewModel.ReduceSpeedRestrictions;
                    break;
                case nameof(viewModel.UseAlternativeTagsAutocompleteIfPossible):
                    if (cbUseAlternativeTagsAutocompleteIfPossible.Checked != viewModel.UseAlternativeTagsAutocompleteIfPossible)
                        cbUseAlternativeTagsAutocompleteIfPossible.Checked = viewModel.UseAlternativeTagsAutocompleteIfPossible;
                    break;
                case nameof(viewModel.FilterBlacklistsLocally):
                    if (cbFilterBlacklistsLocally.Checked != viewModel.FilterBlacklistsLocally)
                        cbFilterBlacklistsLocally.Checked = viewModel.FilterBlacklistsLocally;
                    break;
                case nameof(viewModel.LoadContentFromLocalIfAvailable):
                    if (cbLoadContentFromLocalIfAvailable.Checked != viewModel.LoadContentFromLocalIfAvailable)
                        cbLoadContentFromLocalIfAvailable.Checked = viewModel.LoadContentFromLocalIfAvailable;
                    break;
                case nameof(viewModel.UseCachingForImprovingPerformance):
                    if (cbUseCachingForImprovedPerformance.Checked != viewModel.UseCachingForImprovingPerformance)
                        cbUseCachingForImprovedPerformance.Checked = viewModel.UseCachingForImprovingPerformance;
                    break;
                case nameof(viewModel.AutoPlayVideos):
                    if (swAutoPlayVideos.Checked != viewModel.AutoPlayVideos)
                        swAutoPlayVideos.Checked = viewModel.AutoPlayVideos;
                    break;
                case nameof(viewModel.AutoLoopVideos):
                    if (swAutoLoopVideos.Checked != viewModel.AutoLoopVideos)
                        swAutoLoopVideos.Checked = viewModel.AutoLoopVideos;
                    break;
                case nameof(viewModel.IgnoreUnsupportedContent):
                    if (cbIgnoreUnsupportedContent.Checked != viewModel.IgnoreUnsupportedContent)
                        cbIgnoreUnsupportedContent.Checked = viewModel.IgnoreUnsupportedContent;
                    break;
                case nameof(viewModel.GroupTagsByType):
                    if (cbGroupTagsByType.Checked != viewModel.GroupTagsByType)
                        cbGroupTagsByType.Checked = viewModel.GroupTagsByType;
                    break;
                case nameof(viewModel.ShouldSaveState):
                    if (cbShouldSaveState.Checked != viewModel.ShouldSaveState)
                        cbShouldSaveState.Checked = viewModel.ShouldSaveState;
                    break;
                // The three restore buttons highlight the current tri-state value. The chosen one
                // gets 0.93 alpha and the theme's On tint, and the others get 0.7 and the Off
                // tint.
                case nameof(viewModel.ShouldRestoreStatePreference):
                    acbPreferRestore.Alpha = viewModel.ShouldRestoreStatePreference == true ? 0.93f : 0.7f;
                    acbPreferPrompt.Alpha = viewModel.ShouldRestoreStatePreference == null ? 0.93f : 0.7f;
                    acbPreferNew.Alpha = viewModel.ShouldRestoreStatePreference == false ? 0.93f : 0.7f;
                    ViewCompat.SetBackgroundTintList(acbPreferRestore, ColorStateList.ValueOf(ThemeManager.CurrentTheme.GetActionIconColor(viewModel.ShouldRestoreStatePreference == true ? ThemeButton.On : ThemeButton.Off)));
                    ViewCompat.SetBackgroundTintList(acbPreferPrompt, ColorStateList.ValueOf(ThemeManager.CurrentTheme.GetActionIconColor(viewModel.ShouldRestoreStatePreference == null ? ThemeButton.On : ThemeButton.Off)));
                    ViewCompat.SetBackgroundTintList(acbPreferNew, ColorStateList.ValueOf(ThemeManager.CurrentTheme.GetActionIconColor(viewModel.ShouldRestoreStatePreference == false ? ThemeButton.On : ThemeButton.Off)));
                    break;
                case nameof(viewModel.ShowPaginator):
                    if (cbShowPaginator.Checked != viewModel.ShowPaginator)
                        cbShowPaginator.Checked = viewModel.ShowPaginator;
                    break;
                case nameof(viewModel.ShowPaginatorDate):
                    if (cbShowPaginatorDate.Checked != viewModel.ShowPaginatorDate)
                        cbShowPaginatorDate.Checked = viewModel.ShowPaginatorDate;
                    break;
                case nameof(viewModel.ShowPaginatorResolution):
                    if (cbShowPaginatorResolution.Checked != viewModel.ShowPaginatorResolution)
                        cbShowPaginatorResolution.Checked = viewModel.ShowPaginatorResolution;
                    break;
                // Progress is set only when it differs, to stop the echo from the seek bar
                // handler. The label is refreshed every time.
                case nameof(viewModel.PaginatorOffset):
                    if (sbPaginatorOffset.Progress != viewModel.PaginatorOffset)
                        sbPaginatorOffset.Progress = viewModel.PaginatorOffset;
                    tvPagOffsetText.Text = viewModel.PaginatorOffsetText;
                    break;
                // The braces give the index variable its own scope inside the switch. The theme
                // spinner moves only when its position differs from the view model's index.
                case nameof(viewModel.SelectedThemeKindIndex):
                    {
                        var index = viewModel.SelectedThemeKindIndex;
                        if (spTheme.SelectedItemPosition != index)
                            spTheme.SetSelection(index);
                        break;
                    }
                case nameof(viewModel.ThereIsEventTheme):
                    llEventTheme.Visibility = viewModel.ThereIsEventTheme ? ViewStates.Visible : ViewStates.Gone;
                    break;
                // A null event theme shows an empty label.
                case nameof(viewModel.EventTheme):
                    tvEventThemeValue.Text = viewModel.EventTheme?.Label ?? string.Empty;
                    break;
                case nameof(viewModel.ChangedTheme):
                    llPleaseSaveSettingsToApplyTheme.Visibility = viewModel.ChangedTheme ? ViewStates.Visible : ViewStates.Gone;
                    break;
                // Besides showing the override notice, this case sets the theme spinner's enabled
                // state again from the subscription status: enabled at full alpha when active, and
                // disabled at 0.7 alpha otherwise.
                case nameof(viewModel.IsOverridenTheme):
                    llThemeIsCurrentlyOverriden.Visibility = viewModel.IsOverridenTheme ? ViewStates.Visible : ViewStates.Gone;
                    if (viewModel.SubscriptionStatus == SubscriptionStatus.Active)
                    {
                        spTheme.Enabled = true;
                        spTheme.Alpha = 1.0f;
                    }
                    else
                    {
                        spTheme.Enabled = false;
                        spTheme.Alpha = 0.7f;
                    }
                    break;
                case nameof(viewModel.AllowThemeOverrideDuringEvents):
                    if (cbAllowThemeOverrideDuringEvents.Checked != viewModel.AllowThemeOverrideDuringEvents)
                        cbAllowThemeOverrideDuringEvents.Checked = viewModel.AllowThemeOverrideDuringEvents;
                    break;
                case nameof(viewModel.ShowFavoriteButton):
                    if (cbShowFavoriteButton.Checked != viewModel.ShowFavoriteButton)
                        cbShowFavoriteButton.Checked = viewModel.ShowFavoriteButton;
                    break;
                case nameof(viewModel.ShowDownloadButton):
                    if (cbShowDownloadButton.Checked != viewModel.ShowDownloadButton)
                        cbShowDownloadButton.Checked = viewModel.ShowDownloadButton;
                    break;
            }
        }
    }
}
