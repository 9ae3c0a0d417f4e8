/*
 * Settings screen state: a full copy of the live settings set is edited through one bindable
 * property per setting, and the copy is published only when saved. Activate takes the copy, notes
 * the theme and orientation, builds the profile list with its two command entries and creates the
 * three commands. Each setting getter reads from the copy's device, cloud or local group, and each
 * setter goes through Set, which writes and raises a change only for a new value. IAPManager
 * changes are forwarded while the screen is shown, and OnNavigatedTo takes a new copy whenever the
 * held set has become the live one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Android.Graphics;
using BooruNav.Models;
using BooruNav.Models.Settings;
using BooruNav.Services;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using DalbeNia.BooruClient.Models.Settings;
using DalbeNia.Emvvm.Base;
using DalbeNia.Helpers;
using DalbeNia.Models;
using DalbeNia.Services;
using Newtonsoft.Json;

namespace BooruNav.ViewModels
{
    /// <summary>
    /// Backs the settings screen. It edits a copy of State.SettingsSet (previewed through
    /// State.PreviewingSettingsSet); SaveCommand publishes the copy as the live set, saves it and
    /// restarts browsing with it. Leaving without saving drops the copy.
    /// </summary>
    public class SettingsViewModel : ObservableViewModel
    {
        /// <summary>
        /// Entries after the profiles in BooruProfiles; picking one raises OnAddNewProfile or
        /// OnEditProfile and leaves the selected profile as it is.
        /// </summary>
        internal static BooruProfile AddNewProfile { get; } = new BooruProfile { Name = "Add new profile", IsCommand = true, FavIcoBackgroundColor = Color.Goldenrod };
        /// <summary>
        /// Both command entries are static, so every instance shares them, and
        /// SelectedBooruProfileIndex finds them by reference; IsCommand marks them apart from real
        /// profiles in the data too.
        /// </summary>
        internal static BooruProfile EditProfile { get; } = new BooruProfile { Name = "Edit profile", IsCommand = true, FavIcoBackgroundColor = Color.LightBlue };

        /// <summary>
        /// The themes ThemeManager has colours for.
        /// </summary>
        internal class ThemeOption
        {
            internal ThemeKind Kind;
            internal string Label;
        }

        /// <summary>
        /// Order matters: SelectedThemeKindIndex is a position in this list, and themes[0] is the
        /// fallback for a stored kind that has no option.
        /// </summary>
        private static readonly IList<ThemeOption> themes = new[]
        {
            new ThemeOption { Kind = ThemeKind.ScarletGray, Label = "Scarlet Gray" },
            new ThemeOption { Kind = ThemeKind.ScarletDark, Label = "Scarlet Dark" },
            new ThemeOption { Kind = ThemeKind.ChristmasGray, Label = "Christmas Gray" },
            new ThemeOption { Kind = ThemeKind.ValentineGray, Label = "Valentine Gray" },
            new ThemeOption { Kind = ThemeKind.StPatrickGray, Label = "St. Patrick Gray" },
            new ThemeOption { Kind = ThemeKind.PurpleGray, Label = "Purple Gray" },
        };

        /// <summary>
        /// Given by Activate and read by SaveCommand for its engine; only an explicit Dispose
        /// disposes it.
        /// </summary>
        private NavigationContext navigationContext;
        /// <summary>
        /// The edited copy; null before Activate and after Dispose, so the setting getters need an
        /// activated instance.
        /// </summary>
        private SettingsSet settingsSet;
        private ObservableCollection<BooruProfile> booruProfiles = new ObservableCollection<BooruProfile>();
        /// <summary>
        /// The theme at Activate time, compared by ChangedTheme; neither OnNavigatedTo nor saving
        /// updates it.
        /// </summary>
        private ThemeKind savedThemeKind;
        /// <summary>
        /// The two panel toggles below live only in this instance, start false and are never
        /// stored.
        /// </summary>
        private bool moreGridSettingsIsVisible;
        private bool moreZoomSettingsIsVisible;
        /// <summary>
        /// The commands are null until Activate, so the ICommand properties return null before it.
        /// </summary>
        private SaveCommandDefinition saveCommand;
        private ClearTagsHistoryCommandDefinition clearTagsHistoryCommand;
        private SetDefaultStoragePathCommandDefinition setDefaultStoragePathCommand;

        /// <summary>
        /// Raised from the SelectedBooruProfileIndex setter; with no subscriber, picking a command
        /// entry does nothing.
        /// </summary>
        public event Action OnAddNewProfile;
        public event Action OnEditProfile;

        public SettingsViewModel()
        {
            Kind = "";
            // The grid values belong to the orientation, so they are raised again when it changes.
            PropertyChanged += (sender, e) =>
            {
                // The raises below re-enter this handler with other names, so they cannot loop;
                // derived texts such as ColumnsText are not raised here.
                if (e.PropertyName == nameof(LastKnownOrientation))
                    foreach (var name in new[] { nameof(ScalingStrategy), nameof(Columns), nameof(Ratio), nameof(MarginBetweenItems) })
                        OnPropertyChanged(name);
            };
        }

        private protected override void Dispose(bool disposing)
        {
            // A second Dispose returns here and leaves the state as the first one left it.
            if (disposed)
                return;

            // Without a set, State.PreviewingSettingsSet falls back to the live one.
            settingsSet = null;
            // The commands are released on both paths, while the navigation context is released
            // only when disposing is true.
            GCHelper.DisposeAndSetNull(ref saveCommand);
            GCHelper.DisposeAndSetNull(ref clearTagsHistoryCommand);
            GCHelper.DisposeAndSetNull(ref setDefaultStoragePathCommand);
            if (disposing) GCHelper.DisposeAndSetNull(ref navigationContext);

            base.Dispose(disposing);
        }

        ~SettingsViewModel()
        {
            // The finalizer path passes false, so the navigation context is left alone.
            Dispose(false);
        }

        /// <summary>
        /// The base activation has no NavigationContext, which SaveCommand needs, so callers must
        /// use the overload below.
        /// </summary>
        public override bool Activate<T>(Func<T, bool> activationSuccessful, Action activationFailed = null)
            => throw new NotSupportedException("This view model does not accept parameterless navigation.");

        internal bool Activate<T>(NavigationContext navigationContext, Func<T, bool> onSuccess, Action onFailure = null) where T : ObservableViewModel
        {
            // Without a loaded live set there is nothing to copy, so activation fails before any
            // field is set.
            if (State.SettingsSet == null)
                return false;

            this.navigationContext = navigationContext;

            // The copy must exist before the next steps: the theme capture, the profile list and
            // the grid getters raised for a new orientation all read SettingsSet.
            SettingsSet = CopyOfLiveSettings();
            savedThemeKind = SettingsSet.DeviceSettings.SelectedThemeKind;
            // Set after the copy, so the grid values the constructor's handler raises for this
            // name are read from the copy.
            LastKnownOrientation = State.Screen.Orientation;
            UpdateBooruProfiles();

            saveCommand = new SaveCommandDefinition(this);
            clearTagsHistoryCommand = new ClearTagsHistoryCommandDefinition(this);
            setDefaultStoragePathCommand = new SetDefaultStoragePathCommandDefinition(this);

            // Base activation runs last, once the copy, the profiles and the commands are in
            // place.
            return base.Activate(onSuccess, onFailure);
        }

        /// <summary>
        /// A JSON round trip into a new set fills the groups it already links to itself; its
        /// profiles' handlers get the copy, as loaded ones get the loaded set. The session state
        /// (tags and page) stays shared with the live set.
        /// </summary>
        private static SettingsSet CopyOfLiveSettings()
        {
            var copy = new SettingsSet();
            // Needs State.SettingsSet to be non-null, which Activate checks before its first call.
            JsonConvert.PopulateObject(JsonConvert.SerializeObject(State.SettingsSet), copy);
            copy.RuntimeSettings = State.SettingsSet.RuntimeSettings;
            // Profiles without a handler are skipped; every other handler is pointed at the copy,
            // so it reads the settings being edited.
            foreach (var profile in copy.CloudSettings.BooruProfiles.Where(p => p.BooruAPIHandler != null))
                profile.BooruAPIHandler.Initialize(copy, profile);
            return copy;
        }

        /// <summary>
        /// The profile editor publishes and saves the set it was given, so back from it the screen
        /// takes a new copy, and builds the profile list again.
        /// </summary>
        public override void OnNavigatedTo()
        {
            // Subscribed here and removed in OnNavigatedFrom, so while the screen is shown one
            // handler is attached for each navigation.
            State.IAPManager.PropertyChanged += IAPManager_PropertyChanged;
            // A reference test: it catches any path that made this copy live, SaveCommand
            // included, after which edits would change the live set directly.
            if (ReferenceEquals(SettingsSet, State.SettingsSet))
                SettingsSet = CopyOfLiveSettings();
            // Rebuilt even without a new copy, because the profile editor may have added or
            // removed profiles.
            UpdateBooruProfiles();
            base.OnNavigatedTo();
        }

        public override void OnNavigatedFrom()
        {
            State.IAPManager.PropertyChanged -= IAPManager_PropertyChanged;
            base.OnNavigatedFrom();
        }

        private void UpdateBooruProfiles()
        {
            // Real profiles keep their indices and the command entries come last; with three
            // profiles, indices 0 to 2 are profiles, 3 is add and 4 is edit.
            BooruProfiles = new ObservableCollection<BooruProfile>(SettingsSet.CloudSettings.BooruProfiles.Append(AddNewProfile).Append(EditProfile));
            // The collection is a new object, so the index is raised again to reapply the
            // selection against it.
            OnPropertyChanged(nameof(SelectedBooruProfileIndex));
        }

        private void IAPManager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // IAPManager names map onto this model's names; Currency becomes
            // ActiveSubscriptionCurrency, two names pass through as they are, and any other name
            // is ignored.
            switch (e.PropertyName)
            {
                case nameof(IAPManager.IsInitialized):
                    OnPropertyChanged(nameof(IsIAPManagerInitialized));
                    break;
                case nameof(IAPManager.InitializationFailed):
                    OnPropertyChanged(nameof(IAPManagerInitializationFailed));
                    break;
                case nameof(IAPManager.Currency):
                    OnPropertyChanged(nameof(ActiveSubscriptionCurrency));
                    break;
                case nameof(IAPManager.SubscriptionStatus):
                case nameof(IAPManager.ActiveSubscriptionValue):
                    OnPropertyChanged(e.PropertyName);
                    break;
            }
        }

        /// <summary>
        /// Writes a setting and raises the property named by the caller, only when the value
        /// changes.
        /// </summary>
        private void Set<TValue>(TValue current, TValue value, Action<TValue> write, [CallerMemberName] string propertyName = "")
        {
            // The comparison is exact, even for doubles: writing 1.2 over 1.2 raises nothing. Only
            // the caller's name is raised, so dependants such as RatioText are not.
            if (EqualityComparer<TValue>.Default.Equals(current, value))
                return;
            write(value);
            OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// These shortcuts go through SettingsSet on every access, so they follow a copy that
        /// OnNavigatedTo swaps in.
        /// </summary>
        private DeviceSettings Device => SettingsSet.DeviceSettings;
        private CloudSettings Cloud => SettingsSet.CloudSettings;
        /// <summary>
        /// Resolved on every access, so a getter or setter reaches the grid DeviceSettings returns
        /// at that moment.
        /// </summary>
        private ThumbnailGridSettings Grid => Device.CurrentThumbnailGridSettings;

        internal NavigationContext NavigationContext => navigationContext;

        public SettingsSet SettingsSet
        {
            get => settingsSet;
            // Raises only SettingsSet; the per-setting properties are not raised again when a new
            // copy arrives.
            set => SetProperty(ref settingsSet, value);
        }

        public ICommand SaveCommand => saveCommand;
        public ICommand ClearTagsHistoryCommand => clearTagsHistoryCommand;
        public ICommand SetDefaultStoragePathCommand => setDefaultStoragePathCommand;

        #region Profiles

        public ObservableCollection<BooruProfile> BooruProfiles
        {
            get => booruProfiles;
            private set => SetProperty(ref booruProfiles, value);
        }

        /// <summary>
        /// The index lives in the copy's LocalSettings, so a pick takes effect only when saved.
        /// </summary>
        public int SelectedBooruProfileIndex
        {
            get => SettingsSet.LocalSettings.SelectedBooruProfileIndex;
            set
            {
                // An index outside the list, such as -1 from a cleared selection, gives null and
                // changes nothing.
                var option = value >= 0 && value < BooruProfiles.Count ? BooruProfiles[value] : null;
                // Command entries fire their event without writing the index, so the getter still
                // returns the real profile's index.
                if (option == AddNewProfile)
                    OnAddNewProfile?.Invoke();
                else if (option == EditProfile)
                    OnEditProfile?.Invoke();
                else if (option != null && value != SelectedBooruProfileIndex)
                {
                    SettingsSet.LocalSettings.SelectedBooruProfileIndex = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(SelectedBooruProfileItem));
                    // The filter's visibility depends on the new profile's handler, so it is
                    // raised together with the selection.
                    OnPropertyChanged(nameof(StandardContentFilterIsVisible));
                }
            }
        }

        public BooruProfile SelectedBooruProfileItem => SettingsSet.LocalSettings.SelectedBooruProfileItem;

        /// <summary>
        /// The profile that stays selected while a command entry is picked: the one the edit
        /// entry edits.
        /// </summary>
        public BooruProfile PreviouslySelectedBooruProfileItem => SelectedBooruProfileItem;

        #endregion

        #region Content

        /// <summary>
        /// False when no profile is selected, when it has no handler, or when its handler lacks the
        /// interface.
        /// </summary>
        public bool StandardContentFilterIsVisible => SelectedBooruProfileItem?.BooruAPIHandler is IStandardContentFilterableAPIHandler;

        private bool GetContentFilter(StandardContentFilter flag) => Cloud.SharedBoorusSettings.ContentFilter.HasFlag(flag);
        /// <summary>
        /// Sets or clears one bit and keeps the others: with Safe|Explicit, turning Questionable on
        /// gives Safe|Questionable|Explicit, and turning Explicit off gives Safe. The caller's name
        /// is passed through, so the public property is the one raised.
        /// </summary>
        private void SetContentFilter(StandardContentFilter flag, bool value, [CallerMemberName] string propertyName = "")
            => Set(GetContentFilter(flag), value, v => Cloud.SharedBoorusSettings.ContentFilter = v ? Cloud.SharedBoorusSettings.ContentFilter | flag : Cloud.SharedBoorusSettings.ContentFilter & ~flag, propertyName);

        /// <summary>
        /// The three switches share one flags value in the shared booru settings, and each raises
        /// only its own name.
        /// </summary>
        public bool StandardContentFilterShowSafe { get => GetContentFilter(StandardContentFilter.Safe); set => SetContentFilter(StandardContentFilter.Safe, value); }
        public bool StandardContentFilterShowQuestionable { get => GetContentFilter(StandardContentFilter.Questionable); set => SetContentFilter(StandardContentFilter.Questionable, value); }
        public bool StandardContentFilterShowExplicit { get => GetContentFilter(StandardContentFilter.Explicit); set => SetContentFilter(StandardContentFilter.Explicit, value); }

        /// <summary>
        /// The settings here live in different groups: the cloud settings for two of them, the
        /// device settings for the middle one.
        /// </summary>
        public bool IgnoreUnsupportedContent { get => Cloud.IgnoreUnsupportedContent; set => Set(Cloud.IgnoreUnsupportedContent, value, v => Cloud.IgnoreUnsupportedContent = v); }
        public bool UseATagForContentFiltering { get => Device.UseATagForContentFiltering; set => Set(Device.UseATagForContentFiltering, value, v => Device.UseATagForContentFiltering = v); }
        public bool FilterBlacklistsLocally { get => Cloud.FilterBlacklistsLocally; set => Set(Cloud.FilterBlacklistsLocally, value, v => Cloud.FilterBlacklistsLocally = v); }

        #endregion

        #region Display

        internal IList<ThemeOption> AvailableThemes => themes;

        /// <summary>
        /// An option object; DeviceSettings keeps only its kind. A stored kind without an option
        /// shows as the first one, the theme ThemeManager falls back to.
        /// </summary>
        internal ThemeOption SelectedThemeKind
        {
            // Always returns a member of themes, so SelectedThemeKindIndex is never -1.
            get => themes.FirstOrDefault(x => x.Kind == Device.SelectedThemeKind) ?? themes[0];
            set
            {
                // The value must not be null, since its Kind is read. The two raises below run
                // even when Set found no change.
                Set(Device.SelectedThemeKind, value.Kind, v => Device.SelectedThemeKind = v);
                OnPropertyChanged(nameof(SelectedThemeKindIndex));
                OnPropertyChanged(nameof(ChangedTheme));
            }
        }

        public int SelectedThemeKindIndex => themes.IndexOf(SelectedThemeKind);
        /// <summary>
        /// Compares against the kind noted at Activate, so returning to the starting theme makes
        /// this false again.
        /// </summary>
        public bool ChangedTheme => Device.SelectedThemeKind != savedThemeKind;
        public bool ThereIsEventTheme => ThemeManager.ThereIsEventTheme;
        /// <summary>
        /// Null when there is no event, or when the event's kind has no option in themes.
        /// </summary>
        internal ThemeOption EventTheme => ThereIsEventTheme ? themes.FirstOrDefault(x => x.Kind == ThemeManager.EventThemeKind) : null;
        /// <summary>
        /// True only during an event with overriding allowed.
        /// </summary>
        public bool IsOverridenTheme => ThereIsEventTheme && AllowThemeOverrideDuringEvents;

        public bool AllowThemeOverrideDuringEvents
        {
            get => Device.AllowThemeOverrideDuringEvents;
            set
            {
                Set(Device.AllowThemeOverrideDuringEvents, value, v => Device.AllowThemeOverrideDuringEvents = v);
                // Raised even when the value did not change, since it is cheap to derive.
                OnPropertyChanged(nameof(IsOverridenTheme));
            }
        }

        public bool ShowDownloadButton { get => Device.ShowDownloadButton; set => Set(Device.ShowDownloadButton, value, v => Device.ShowDownloadButton = v); }
        public bool ShowFavoriteButton { get => Device.ShowFavoriteButton; set => Set(Device.ShowFavoriteButton, value, v => Device.ShowFavoriteButton = v); }

        /// <summary>
        /// The grid values are those DeviceSettings uses now: the orientation's own grid for
        /// subscribers, otherwise the default one, which is never saved.
        /// </summary>
        public string LastKnownOrientationText => LastKnownOrientation.ToString();
        /// <summary>
        /// Like every grid setter, it writes into the grid Grid resolves at the moment of the
        /// write.
        /// </summary>
        internal ThumbnailScalingStrategy ScalingStrategy { get => Grid.ScalingStrategy; set => Set(Grid.ScalingStrategy, value, v => Grid.ScalingStrategy = v); }
        public int Columns { get => Grid.Columns; set => Set(Grid.Columns, value, v => Grid.Columns = v); }
        /// <summary>
        /// Zero columns reads as automatic: 0 gives "Auto" and 4 gives "4".
        /// </summary>
        public string ColumnsText => Columns == 0 ? "Auto" : Columns.ToString();
        public double Ratio { get => Grid.Ratio; set => Set(Grid.Ratio, value, v => Grid.Ratio = v); }

        /// <summary>
        /// Seek bar position 0 to 10 for ratios 0.5 to 1.5.
        /// </summary>
        public int RatioI
        {
            // Math.Round removes floating-point error: a Ratio of 1.2 gives 7. It rounds halves to
            // even, so a ratio of 0.75 gives 2.
            get => (int)Math.Round((Ratio - 0.5) * 10);
            // Position 3 writes a Ratio of 0.8. The guard skips an unchanged position, so a ratio
            // off the tenths grid is not snapped when the bar reports the position it already has.
            // Ratio's setter raises only Ratio, not RatioI.
            set { if (value != RatioI) Ratio = 0.5 + value / 10.0; }
        }

        /// <summary>
        /// One decimal in the current culture, e.g. 0.8 gives "0.8".
        /// </summary>
        public string RatioText => $"{Ratio:0.0}";
        public int MarginBetweenItems { get => Grid.MarginBetweenItems; set => Set(Grid.MarginBetweenItems, value, v => Grid.MarginBetweenItems = v); }
        public string MarginBetweenItemsText => $"{MarginBetweenItems}px";

        public bool MoreGridSettingsIsVisible { get => moreGridSettingsIsVisible; set => SetProperty(ref moreGridSettingsIsVisible, value); }
        public bool MoreZoomSettingsIsVisible { get => moreZoomSettingsIsVisible; set => SetProperty(ref moreZoomSettingsIsVisible, value); }

        public ImageQualityMode ImageQualityMode { get => Device.ImageQualityMode; set => Set(Device.ImageQualityMode, value, v => Device.ImageQualityMode = v); }
        public bool CreateMarginsOnZoom { get => Device.CreateMarginsOnZoom; set => Set(Device.CreateMarginsOnZoom, value, v => Device.CreateMarginsOnZoom = v); }
        public bool IncreaseZoomOnEdges { get => Device.IncreaseZoomOnEdges; set => Set(Device.IncreaseZoomOnEdges, value, v => Device.IncreaseZoomOnEdges = v); }
        public double DefaultZoomFactor { get => Device.DefaultZoomFactor; set => Set(Device.DefaultZoomFactor, value, v => Device.DefaultZoomFactor = v); }

        /// <summary>
        /// Seek bar position 0 to 20 for factors 1.0 to 3.0.
        /// </summary>
        public int DefaultZoomFactorI
        {
            // A factor of 1.5 gives 5 and a factor of 3.0 gives 20.
            get => (int)Math.Round((DefaultZoomFactor - 1) * 10);
            // Position 12 writes a factor of 2.2, shown by DefaultZoomFactorText as "2.2x".
            set { if (value != DefaultZoomFactorI) DefaultZoomFactor = 1 + value / 10.0; }
        }

        public string DefaultZoomFactorText => $"{DefaultZoomFactor:0.0}x";

        public bool ShowPaginator { get => Device.ShowPaginator; set => Set(Device.ShowPaginator, value, v => Device.ShowPaginator = v); }
        public bool ShowPaginatorDate { get => Device.ShowPaginatorDate; set => Set(Device.ShowPaginatorDate, value, v => Device.ShowPaginatorDate = v); }
        public bool ShowPaginatorResolution { get => Device.ShowPaginatorResolution; set => Set(Device.ShowPaginatorResolution, value, v => Device.ShowPaginatorResolution = v); }
        public int PaginatorOffset { get => Device.PaginatorOffset; set => Set(Device.PaginatorOffset, value, v => Device.PaginatorOffset = v); }
        public string PaginatorOffsetText => $"{PaginatorOffset}px";

        #endregion

        #region Behavior and data

        /// <summary>
        /// The device setting is the one the post viewer reads.
        /// </summary>
        public bool AutoPlayVideos { get => Device.AutoPlayVideos; set => Set(Device.AutoPlayVideos, value, v => Device.AutoPlayVideos = v); }
        /// <summary>
        /// Looping is a cloud setting, while autoplay is a device setting.
        /// </summary>
        public bool AutoLoopVideos { get => Cloud.AutoLoopVideos; set => Set(Cloud.AutoLoopVideos, value, v => Cloud.AutoLoopVideos = v); }
        public int MaxParallelDownloads { get => Device.MaxParallelDownloads; set => Set(Device.MaxParallelDownloads, value, v => Device.MaxParallelDownloads = v); }
        public LatencyLevel LatencyLevel { get => Device.LatencyLevel; set => Set(Device.LatencyLevel, value, v => Device.LatencyLevel = v); }
        public BandwidthLevel BandwidthLevel { get => Device.BandwidthLevel; set => Set(Device.BandwidthLevel, value, v => Device.BandwidthLevel = v); }

        /// <summary>
        /// Stored in the LocalSettings group, like the selected profile index.
        /// </summary>
        public bool SuperHeavyDataConsumptionMode { get => SettingsSet.LocalSettings.SuperHeavyDataConsumptionMode; set => Set(SettingsSet.LocalSettings.SuperHeavyDataConsumptionMode, value, v => SettingsSet.LocalSettings.SuperHeavyDataConsumptionMode = v); }
        public bool UseLocalTagSuggestions { get => Device.UseLocalTagSuggestions; set => Set(Device.UseLocalTagSuggestions, value, v => Device.UseLocalTagSuggestions = v); }
        public bool UseSiteTagsAutocompleteIfPossible { get => Device.UseSiteTagsAutocompleteIfPossible; set => Set(Device.UseSiteTagsAutocompleteIfPossible, value, v => Device.UseSiteTagsAutocompleteIfPossible = v); }
        public bool ReduceSpeedRestrictions { get => Device.ReduceSpeedRestrictions; set => Set(Device.ReduceSpeedRestrictions, value, v => Device.ReduceSpeedRestrictions = v); }
        public bool UseAlternativeTagsAutocompleteIfPossible { get => Device.UseAlternativeTagsAutocompleteIfPossible; set => Set(Device.UseAlternativeTagsAutocompleteIfPossible, value, v => Device.UseAlternativeTagsAutocompleteIfPossible = v); }
        public bool LoadContentFromLocalIfAvailable { get => Device.LoadContentFromLocalIfAvailable; set => Set(Device.LoadContentFromLocalIfAvailable, value, v => Device.LoadContentFromLocalIfAvailable = v); }
        public bool UseCachingForImprovingPerformance { get => Device.UseCachingForImprovingPerformance; set => Set(Device.UseCachingForImprovingPerformance, value, v => Device.UseCachingForImprovingPerformance = v); }

        #endregion

        #region Tags and misc

        public bool GroupTagsByType { get => Cloud.GroupTagsByType; set => Set(Cloud.GroupTagsByType, value, v => Cloud.GroupTagsByType = v); }
        public bool UseTagsHistory { get => Device.UseTagsHistory; set => Set(Device.UseTagsHistory, value, v => Device.UseTagsHistory = v); }
        public bool ShouldSaveState { get => Device.ShouldSaveState; set => Set(Device.ShouldSaveState, value, v => Device.ShouldSaveState = v); }
        /// <summary>
        /// Nullable, so there are three states; Set treats null as a value of its own.
        /// </summary>
        public bool? ShouldRestoreStatePreference { get => Device.ShouldRestoreStatePreference; set => Set(Device.ShouldRestoreStatePreference, value, v => Device.ShouldRestoreStatePreference = v); }

        /// <summary>
        /// Read from State, not from the settings.
        /// </summary>
        public string AppVersion => State.AppInfo.AppVersion;

        #endregion

        #region Subscription (mirrors State.IAPManager)

        /// <summary>
        /// These values are read from State.IAPManager on every access, and their changes reach the
        /// view only through IAPManager_PropertyChanged while the screen is shown.
        /// </summary>
        internal SubscriptionStatus SubscriptionStatus => State.IAPManager.SubscriptionStatus;
        public string ActiveSubscriptionValue => State.IAPManager.ActiveSubscriptionValue;
        public string ActiveSubscriptionCurrency => State.IAPManager.Currency;
        public bool IsIAPManagerInitialized => State.IAPManager.IsInitialized;
        public bool IAPManagerInitializationFailed => State.IAPManager.InitializationFailed;

        #endregion

        #region Commands

        private class SaveCommandDefinition : Command<SettingsViewModel>
        {
            public SaveCommandDefinition(SettingsViewModel forViewModel) : base(forViewModel)
            {
            }

            /// <summary>
            /// Disabled until Activate gives a copy, and again after Dispose clears it.
            /// </summary>
            protected override bool CanExecute() => viewModel.SettingsSet != null && base.CanExecute();

            /// <summary>
            /// The copy becomes the live set before the queued save, and browsing starts over so
            /// the engine takes the selected profile and its handler the new settings.
            /// </summary>
            protected override void Execute()
            {
                // From here the view model holds the live set itself; OnNavigatedTo notices this
                // and copies it again.
                var settingsSet = State.SettingsSet = viewModel.SettingsSet;
                // The local variable fixes which set the deferred save writes, even if
                // State.SettingsSet is replaced before it runs.
                OperationsManager.AddQueuedPendingOperation(this, null, async (sender, parameter) => await SettingsManager.SaveSettings(settingsSet));
                // Needs the NavigationContext from Activate to reach the browsing engine.
                State.ApplicationEngine.ChainPerformFastBooruAPISwitching(viewModel.NavigationContext.Engine);
            }
        }

        private class ClearTagsHistoryCommandDefinition : Command<SettingsViewModel>
        {
            public ClearTagsHistoryCommandDefinition(SettingsViewModel forViewModel) : base(forViewModel)
            {
            }

            /// <summary>
            /// Only available once a tags history is loaded.
            /// </summary>
            protected override bool CanExecute() => State.TagsHistory != null && base.CanExecute();

            protected override void Execute()
            {
                // Tag history is not part of the settings set, so clearing takes effect at once,
                // without Save, and leaving the screen does not undo it.
                State.TagsHistory.TagRecords.Clear();
                OperationsManager.AddQueuedPendingOperation(this, null, async (sender, parameter) => await TagsHistoryManager.SaveTagsHistory());
            }
        }

        private class SetDefaultStoragePathCommandDefinition : Command<SettingsViewModel, StorageDeviceInfo>
        {
            public SetDefaultStoragePathCommandDefinition(SettingsViewModel forViewModel) : base(forViewModel)
            {
            }

            /// <summary>
            /// Needs the chosen storage device as its parameter.
            /// </summary>
            protected override bool CanExecute() => parameter != null && base.CanExecute();

            protected override void Execute()
            {
                // The path goes into the copy and is stored only through Save.
                viewModel.SettingsSet.DeviceSettings.StoragePath = parameter.Path;
                // The flags on the shared device list change at once, by reference: if the
                // parameter is in the list exactly one entry becomes default, and otherwise none
                // does.
                foreach (var storageDeviceInfo in FileManager.StorageDeviceInfos)
                    storageDeviceInfo.IsDefault = storageDeviceInfo == parameter;
            }
        }

        #endregion
    }
}
