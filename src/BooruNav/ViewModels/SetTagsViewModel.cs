/*
 * Lets the user edit the search tag list and starting page before browsing. Activate copies the
 * saved tags into ViewingTags as new TagReference objects, adds a read-only rating tag when the
 * API handler supplies one, and creates the command objects. The commands then edit that list, and
 * SetTagsCommand writes the editable tags and the page back to the runtime settings. The page
 * range shown for paging is a window of whole 200-page blocks that slides as StartFromPage nears
 * its edges. Tag suggestions merge tag history with site and local sources, and a queue of typed
 * texts keeps late, outdated results from replacing newer ones.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Android.Runtime;
using BooruNav.Core.Collections;
using BooruNav.Models;
using BooruNav.Models.Settings;
using BooruNav.Services;
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using DalbeNia.BooruClient.Models.Settings;
using DalbeNia.Emvvm.Base;
using DalbeNia.Helpers;
using DalbeNia.Services;

namespace BooruNav.ViewModels
{
    /// <summary>
    /// Registers the managed type with Android under the given Java-side name.
    /// </summary>
    [Register("boorunav.ViewModels.SetTagsViewModel")]
    public class SetTagsViewModel : ObservableViewModel
    {
        private NavigationContext _navigationContext;
        /// <summary>
        /// Both derived members dereference the context without a null check, so they throw if read
        /// before Activate has stored it.
        /// </summary>
        private NavigationEngine _navigationEngine => _navigationContext.Engine;
        private BooruProfile _booruProfile => _navigationContext.BooruProfile;
        /// <summary>
        /// A null settings object, cloud settings object or setting all read as false, so
        /// separators are on only when the setting is explicitly true.
        /// </summary>
        private bool UseTagSeparators => State.SettingsSet?.CloudSettings?.GroupTagsByType == true;

        public SetTagsViewModel()
        {
            Kind = "st";
        }

        /// <summary>
        /// Counts every entry in ViewingTags, including the read-only rating tag and any
        /// separators.
        /// </summary>
        internal bool ThereAreTagsSet => ViewingTags.Count > 0;
        /// <summary>
        /// ThereAreTagsSet has no setter to raise its own change event, so every command that
        /// changes ViewingTags calls this afterwards.
        /// </summary>
        private void NotifyTagsChanged()
            => OnPropertyChanged(nameof(ThereAreTagsSet));

        private const int PaginationBase = 200;

        /// <summary>
        /// Start of the 200-page block just below the current page. StartFromPage 350 gives (349 /
        /// 200) * 200 = 200. StartFromPage 0 gives -1 / 200, which integer division truncates to 0,
        /// so the result is 0.
        /// </summary>
        private int NextMinPage
            => Math.Max((StartFromPage - 1) / PaginationBase, 0) * PaginationBase;

        /// <summary>
        /// Last page of the block after the one holding the current page, and never below 399.
        /// StartFromPage 350 gives (351 / 200 + 1) * 200 - 1 = 399. StartFromPage 450 gives (451 /
        /// 200 + 1) * 200 - 1 = 599.
        /// </summary>
        private int NextMaxPage
            => Math.Max((StartFromPage + 1) / PaginationBase + 1, 2) * PaginationBase - 1;

        /// <summary>
        /// Null means the bound is not computed yet. The getter fills it from NextMinPage on first
        /// read, and the StartFromPage setter overwrites it when the window slides.
        /// </summary>
        private int? minPage = null;
        internal int MinPage
        {
            get
            {
                if (!minPage.HasValue)
                {
                    minPage = NextMinPage;
                }
                return minPage.Value;
            }
            set => SetProperty(ref minPage, value);
        }

        private int? maxPage = null;
        internal int MaxPage
        {
            get
            {
                if (!maxPage.HasValue)
                {
                    maxPage = NextMaxPage;
                }
                return maxPage.Value;
            }
            set => SetProperty(ref maxPage, value);
        }

        internal bool UsePagingSlider
        {
            // Reads as false when either settings object is missing. The setter writes through
            // without that check.
            get => State.SettingsSet?.DeviceSettings?.UsePagingSlider == true;
            set
            {
                State.SettingsSet.DeviceSettings.UsePagingSlider = value;
                OnPropertyChanged(nameof(UsePagingSlider));
                // The page bounds are raised too, so a view that switches to the slider picks up
                // its current range.
                OnPropertyChanged(nameof(MinPage));
                OnPropertyChanged(nameof(MaxPage));
            }
        }

        /// <summary>
        /// Time of the last window slide, used by the StartFromPage setter to allow at most one
        /// slide per 100 ms.
        /// </summary>
        internal DateTime LastTimePageScrolled = DateTime.Now;

        private int startFromPage;
        public int StartFromPage
        {
            get => startFromPage;
            set
            {
                // The stored page is clamped at 0, but the edge tests below use the raw value, so
                // any negative input counts as being at the lower edge.
                startFromPage = Math.Max(0, value);
                // The window slides when the page reaches 0 or either bound. With bounds 0..399,
                // setting 399 recomputes them from the new page as 200..599, so the current page
                // lands inside the new window.
                if (value == 0 || value <= MinPage || value >= MaxPage)
                {
                    var timeSinceLastScrolled = DateTime.Now - LastTimePageScrolled;
                    // Window changes less than 100 ms apart are skipped, so fast scrolling does
                    // not recompute the range on every step. A skipped page keeps the old bounds
                    // until a later call slides them.
                    if (timeSinceLastScrolled > TimeSpan.FromMilliseconds(100))
                    {
                        LastTimePageScrolled = DateTime.Now;
                        minPage = NextMinPage;
                        maxPage = NextMaxPage;
                        OnPropertyChanged(nameof(MinPage));
                        OnPropertyChanged(nameof(MaxPage));
                    }
                }
                OnPropertyChanged(nameof(StartFromPage));
            }
        }

        internal int StartFromPageForSlider
        {
            get => StartFromPage;
            set
            {
                // Writes from the slider are dropped unless slider mode is on, so the slider
                // binding cannot move the page while another input mode is active.
                if (UsePagingSlider)
                {
                    StartFromPage = value;
                }
            }
        }

        private string enterNewTag;
        public string EnterNewTag
        {
            get => enterNewTag;
            set => SetProperty(ref enterNewTag, value);
        }

        /// <summary>
        /// Builds a new collection on each read, without read-only entries such as the rating tag.
        /// Later edits to ViewingTags do not reach a copy already taken. It is null before Activate
        /// has created ViewingTags.
        /// </summary>
        public ObservableCollection<TagReference> CurrentlyUsingTags => viewingTags == null ? null
            : new ObservableCollection<TagReference>(ViewingTags.Where(tagReference => !tagReference.IsReadOnly));

        private ObservableCollection<TagReference> viewingTags;
        public ObservableCollection<TagReference> ViewingTags
        {
            get => viewingTags;
            set => SetProperty(ref viewingTags, value);
        }

        private AdvancedObservableCollection<TagReference> tagSuggestions;
        public AdvancedObservableCollection<TagReference> TagSuggestions
        {
            get => tagSuggestions;
            set => SetProperty(ref tagSuggestions, value);
        }

        /// <summary>
        /// Activation needs a NavigationContext, so only the internal overload below can be used.
        /// </summary>
        public override bool Activate<T>(Func<T, bool> activationSuccessful, Action activationFailed = null)
            => throw new NotSupportedException("This view model does not accept parameterless navigation.");

        internal bool Activate<T>(NavigationContext navigationContext, Func<T, bool> onSuccess, Action onFailure = null) where T : ObservableViewModel
        {
            // A missing settings object also yields null here, and activation then fails before
            // any state is changed.
            var tags = State.SettingsSet?.RuntimeSettings.Tags;

            if (tags == null)
            {
                return false;
            }

            _navigationContext = navigationContext;

            ViewingTags = new ObservableCollection<TagReference>();
            // The copy is taken under a lock on the shared settings list. Each entry becomes a new
            // TagReference, so edits made on this screen do not touch the saved tags until
            // SetTagsCommand writes them back.
            lock (tags)
            {
                foreach (var tag in tags)
                {
                    ViewingTags.Add(new TagReference
                    {
                        Type = tag.Type,
                        CompositeText = tag.CompositeText,
                        IsSelected = true,
                    });
                }
            }

            // The rating tag shown is read-only. CurrentlyUsingTags drops it, so it is never
            // written back into the saved tags.
            if (_navigationEngine.BooruProfile?.BooruAPIHandler is IStandardContentFilterableAPIHandler protectedAPI
                && protectedAPI.GetRatingTag() is string ratingTag)
            {
                ViewingTags.Add(new TagReference
                {
                    Type = TagType.Rating,
                    CompositeText = ratingTag,
                    IsSelected = true,
                    IsReadOnly = true
                });
            }

            // Separators are added now and again once tag identification finishes, because
            // identification can assign new types that change the grouping.
            if (UseTagSeparators)
            {
                State.TagIdentifier.AddMissingSeparators(ViewingTags);
                State.TagIdentifier.AddPendingToIdentify(ViewingTags, () => 
                    State.TagIdentifier.AddMissingSeparators(ViewingTags));
            }
            else
            {
                State.TagIdentifier.AddPendingToIdentify(ViewingTags);
            }

            // The saved page is applied through the setter, so the page window is recalculated
            // from it.
            StartFromPage = State.SettingsSet.RuntimeSettings.StartFromPage;
            EnterNewTag = string.Empty;

            TagSuggestions = new AdvancedObservableCollection<TagReference>();

            // Fresh command objects are built on each activation, bound to this instance.
            zeroPageCommand = new ZeroPageCommandDefinition(this);
            addTagCommand = new AddTagCommandDefinition(this);
            removeAllTagsCommand = new RemoveAllTagsCommandDefinition(this);
            setTagsCommand = new SetTagsCommandDefinition(this);
            blacklistTagCommand = new BlacklistTagCommandDefinition(this);
            selectTagCommand = new SelectTagCommandDefinition(this);
            removeTagCommand = new RemoveTagCommandDefinition(this);
            updateTagSuggestionsCommand = new UpdateTagSuggestionsCommandDefinition(this);
            togglePageInputModeCommand = new TogglePageInputModeCommandDefinition(this);

            // The base activation runs last, after the tag list, page and commands are ready.
            return base.Activate(onSuccess, onFailure);
        }

        private ZeroPageCommandDefinition zeroPageCommand;
        private class ZeroPageCommandDefinition : Command<SetTagsViewModel>
        {
            public ZeroPageCommandDefinition(SetTagsViewModel forViewModel) : base(forViewModel)
            { }

            protected override void Execute()
            {
                // MinPage is reset before the page, and setting the page to 0 also slides the
                // window, unless throttled, to 0..399.
                viewModel.MinPage = 0;
                viewModel.StartFromPage = 0;
            }
        }

        private TogglePageInputModeCommandDefinition togglePageInputModeCommand;
        private class TogglePageInputModeCommandDefinition : Command<SetTagsViewModel>
        {
            public TogglePageInputModeCommandDefinition(SetTagsViewModel forViewModel) : base(forViewModel)
            { }

            protected override void Execute()
            {
                viewModel.UsePagingSlider = !viewModel.UsePagingSlider;
            }
        }

        private AddTagCommandDefinition addTagCommand;
        private class AddTagCommandDefinition : Command<SetTagsViewModel, TagReference>
        {
            public AddTagCommandDefinition(SetTagsViewModel forViewModel) : base(forViewModel)
            { }

            /// <summary>
            /// A non-null parameter is a ready-made tag such as a tapped suggestion, and it is
            /// added without a duplicate check or a page reset. Without a parameter, the typed text
            /// is used.
            /// </summary>
            protected override void Execute()
            {
                if (parameter != null)
                {
                    parameter.IsSelected = true;
                    viewModel.SelectTagCommand.Execute(parameter);
                    // When tags are grouped, new tags are appended and the separators are rebuilt
                    // around them. Otherwise they go to the front of the list.
                    if (viewModel.UseTagSeparators)
                    {
                        viewModel.ViewingTags.Add(parameter);
                    }
                    else
                    {
                        viewModel.ViewingTags.Insert(0, parameter);
                    }
                    if (viewModel.UseTagSeparators)
                    {
                        State.TagIdentifier.AddMissingSeparators(viewModel.ViewingTags);
                    }
                    viewModel.NotifyTagsChanged();
                }
                else if (!string.IsNullOrWhiteSpace(viewModel.EnterNewTag))
                {
                    // The typed text is normalised before the duplicate check: " Long_Hair "
                    // becomes "long hair". The check compares CompositeText exactly, so "-long
                    // hair" does not count as a duplicate of "long hair".
                    var text = viewModel.EnterNewTag.ToLower().Trim().Replace('_', ' ');
                    if (!viewModel.ViewingTags.Select(t => t.CompositeText).Contains(text))
                    {
                        var newTag = new TagReference { CompositeText = text };
                        newTag.IsSelected = true;
                        viewModel.SelectTagCommand.Execute(newTag);
                        if (viewModel.UseTagSeparators)
                        {
                            viewModel.ViewingTags.Add(newTag);
                        }
                        else
                        {
                            viewModel.ViewingTags.Insert(0, newTag);
                        }
                        // A new typed tag changes the query, so paging restarts at page 0.
                        viewModel.StartFromPage = 0;
                        if (viewModel.UseTagSeparators)
                        {
                            State.TagIdentifier.AddMissingSeparators(viewModel.ViewingTags);
                        }
                        State.TagIdentifier.AddPendingToIdentify(newTag);
                    }
                    viewModel.NotifyTagsChanged();
                }
                // The entry field is cleared on every path, including when nothing was added.
                viewModel.EnterNewTag = string.Empty;
            }
        }

        private RemoveAllTagsCommandDefinition removeAllTagsCommand;
        private class RemoveAllTagsCommandDefinition : Command<SetTagsViewModel>
        {
            public RemoveAllTagsCommandDefinition(SetTagsViewModel forViewModel) : base(forViewModel)
            { }

            protected override void Execute()
            {
                // Read-only and blacklisted tags survive, except that separators are always
                // removed, since && binds tighter than ||. The i-- keeps the index on the element
                // that shifts into the removed slot.
                for (int i = 0; i < viewModel.ViewingTags.Count; i++)
                {
                    if (!viewModel.ViewingTags.ElementAt(i).IsReadOnly
                        && !viewModel.ViewingTags.ElementAt(i).IsBlacklisted
                        || viewModel.ViewingTags.ElementAt(i).IsTagSeparator)
                    {
                        viewModel.ViewingTags.RemoveAt(i--);
                    }
                }
                viewModel.StartFromPage = 0;
                if (viewModel.UseTagSeparators)
                {
                    State.TagIdentifier.AddMissingSeparators(viewModel.ViewingTags);
                }
                viewModel.NotifyTagsChanged();
            }
        }

        private SetTagsCommandDefinition setTagsCommand;
        private class SetTagsCommandDefinition : Command<SetTagsViewModel>
        {
            public SetTagsCommandDefinition(SetTagsViewModel forViewModel) : base(forViewModel)
            { }

            protected override void Execute()
            {
                // The filter is lazy and runs in the loop below, before the runtime tags are
                // replaced. If the assignment below moved above the loop, every tag would already
                // appear saved and no usage count would rise. Matching uses Text.
                var newTags = viewModel.CurrentlyUsingTags.Where(t => !State.SettingsSet.RuntimeSettings.Tags.Any(x => x.Text == t.Text));
                foreach (var tag in newTags)
                {
                    TagsHistoryManager.AddToUsageCountOf(tag);
                }
                // Only editable tags are saved, and the read-only rating tag is not among them.
                State.SettingsSet.RuntimeSettings.Tags = viewModel.CurrentlyUsingTags;
                State.SettingsSet.RuntimeSettings.StartFromPage = viewModel.StartFromPage;

                State.ApplicationEngine.ChainPerformFastBooruAPISwitching(viewModel._navigationEngine);
                // Saving settings and tag history is queued as a pending operation rather than
                // awaited, so the command returns at once.
                OperationsManager.AddQueuedPendingOperation(this, null, async (sender, parameter) =>
                {
                    await SettingsManager.SaveSettings(State.SettingsSet);
                    await TagsHistoryManager.SaveTagsHistory();
                });
            }
        }

        private BlacklistTagCommandDefinition blacklistTagCommand;
        private class BlacklistTagCommandDefinition : Command<SetTagsViewModel, TagReference>
        {
            public BlacklistTagCommandDefinition(SetTagsViewModel forViewModel) : base(forViewModel)
            { }

            protected override void Execute()
            {
                // Toggles one leading '-': "cat" becomes "-cat", and "-cat" becomes "cat".
                parameter.CompositeText = parameter.CompositeText.StartsWith("-") ? 
                    parameter.CompositeText.Substring(1) : "-" + parameter.CompositeText;
            }
        }

        private SelectTagCommandDefinition selectTagCommand;
        private class SelectTagCommandDefinition : Command<SetTagsViewModel, TagReference>
        {
            public SelectTagCommandDefinition(SetTagsViewModel forViewModel) : base(forViewModel)
            { }

            protected override bool CanExecute()
            {
                // Tags outside ViewingTags and read-only tags cannot be selected.
                if (!viewModel.ViewingTags.Contains(this.parameter) || this.parameter.IsReadOnly)
                {
                    return false;
                }
                return base.CanExecute();
            }

            protected override void Execute()
            {
                // Only the selected tag shows its buttons, and every other tag's buttons are
                // hidden.
                foreach (var tag in viewModel.ViewingTags)
                {
                    tag.ButtonsAreVisible = parameter == tag;
                }
            }
        }

        private RemoveTagCommandDefinition removeTagCommand;
        private class RemoveTagCommandDefinition : Command<SetTagsViewModel, TagReference>
        {
            public RemoveTagCommandDefinition(SetTagsViewModel forViewModel) : base(forViewModel)
            { }

            protected override void Execute()
            {
                viewModel.ViewingTags.Remove(parameter);
                if (viewModel.UseTagSeparators)
                {
                    State.TagIdentifier.AddMissingSeparators(viewModel.ViewingTags);
                }
                viewModel.NotifyTagsChanged();
            }
        }

        private UpdateTagSuggestionsCommandDefinition updateTagSuggestionsCommand;
        private class UpdateTagSuggestionsCommandDefinition : Command<SetTagsViewModel>
        {
            /// <summary>
            /// Lowercased texts of searches not yet applied, oldest first. Dispose sets this to
            /// null, and late async updates check for that before touching state.
            /// </summary>
            private ConcurrentQueue<string> queuedSearches = new ConcurrentQueue<string>();

            public UpdateTagSuggestionsCommandDefinition(SetTagsViewModel forViewModel) : base(forViewModel)
            { }
            private protected override void Dispose(bool disposing)
            {
                if (disposed) return;
                GCHelper.DisposeAndSetNull(ref queuedSearches);
                base.Dispose(disposing);
            }

            protected override void Execute()
            {
                // Empty input clears the suggestions and drops every pending search, so any search
                // still running finds its text gone and will not apply its results.
                if (string.IsNullOrWhiteSpace(viewModel.EnterNewTag))
                {
                    viewModel.TagSuggestions.Clear();
                    viewModel.TagSuggestions.NotifyUpdated();
                    lock (queuedSearches)
                    {
                        while (!queuedSearches.IsEmpty)
                        {
                            queuedSearches.TryDequeue(out var _);
                        }
                    }
                    return;
                }

                var text = viewModel.EnterNewTag.ToLower();

                lock (queuedSearches)
                {
                    queuedSearches.Enqueue(text);
                }

                const int LIMIT_SUGGESTIONS_POOL = 5;
                // The pool is 5 suggestions, or 7 when ad-free with site autocomplete or local
                // suggestions enabled.
                var suggestionsLimit = State.IAPManager.IsAdFree &&
                    (State.SettingsSet.DeviceSettings.UseSiteTagsAutocompleteIfPossible
                    || State.SettingsSet.DeviceSettings.UseLocalTagSuggestions)
                                    ? LIMIT_SUGGESTIONS_POOL + 2 : LIMIT_SUGGESTIONS_POOL;

                var historySuggestions = TagsHistoryManager.GetTagRecordsForInput(text, suggestionsLimit).ToList();

                var suggestions = historySuggestions.Select(tr => new TagReference
                {
                    Type = tr.TagType,
                    CompositeText = tr.Text,
                    ButtonsAreVisible = true,
                }).ToList();

                var initialText = text;

                // Runs as a fire-and-forget async local function. Results are applied only if the
                // queue check at the end decides they are still wanted.
                async void update()
                {
                    var currentlyUsing = viewModel.CurrentlyUsingTags.ToArray();

                    // When not ad-free, only the identifier's capability matters here. When
                    // ad-free, the alternative-autocomplete setting must also be on.
                    var canGetAlternativeSuggestions = (!State.IAPManager.IsAdFree || State.SettingsSet.DeviceSettings.UseAlternativeTagsAutocompleteIfPossible)
                        && State.TagIdentifier.CanGetAdvancedTagSuggestions(State.SettingsSet);

                    var booruProfile = State.SettingsSet.LocalSettings.SelectedBooruProfileItem;

                    var tagAutocompleteHandler = booruProfile.BooruAPIHandler as ITagAutocompletingAPIHandler;
                    // The site handler is dropped when: alternative suggestions are used without
                    // ad-free; the handler reports it cannot suggest; or its content filter is at
                    // or below AllPlusUgly.
                    if (canGetAlternativeSuggestions && !State.IAPManager.IsAdFree)
                        tagAutocompleteHandler = null;
                    if (tagAutocompleteHandler?.CanProvideTagSuggestions == false)
                        tagAutocompleteHandler = null;
                    if (tagAutocompleteHandler is IStandardContentFilterableAPIHandler contentFilterableHandler
                        && contentFilterableHandler.ContentFilter <= StandardContentFilter.AllPlusUgly)
                        tagAutocompleteHandler = null;

                    var shouldGetLegacyAutocomplete = tagAutocompleteHandler != null
                        && ((!State.IAPManager.IsAdFree || State.SettingsSet.DeviceSettings.UseSiteTagsAutocompleteIfPossible));

                    const int SITE_REQUESTED_RESULTS = 3;
                    const int MAX_FROM_SITE = 2;

                    Task<IEnumerable<TagReference>> getFromSiteTask = null;
                    Task<IEnumerable<TagReference>> generateLocallyTask = null;

                    // Both tasks are requested before either is awaited, so they can run at the
                    // same time.
                    if (shouldGetLegacyAutocomplete)
                    {
                        getFromSiteTask = tagAutocompleteHandler.GetTagSuggestionsFor(text, SITE_REQUESTED_RESULTS, currentlyUsing);
                    }
                    if (canGetAlternativeSuggestions)
                    {
                        generateLocallyTask = State.TagIdentifier.GetAdvancedSuggestionsV2(text, State.SettingsSet, currentlyUsing);
                    }

                    if (getFromSiteTask != null)
                    {
                        try
                        {
                            await getFromSiteTask;
                        }
                        catch (Exception)
                        {
                            // A failed source is set to null, so its results count as empty below.
                            getFromSiteTask = null;
                        }
                    }

                    if (generateLocallyTask != null)
                    {
                        try
                        {
                            await generateLocallyTask;
                        }
                        catch (Exception)
                        {
                            generateLocallyTask = null;
                        }
                    }

                    // Local results drop tags already found in history. Site results drop tags
                    // already in the local list. Both comparisons ignore case.
                    var listA = (generateLocallyTask?.Result
                            .Where(x => !suggestions.Any(y => string.Compare(y.Text, x.Text, true) == 0))
                            .ToList())
                            ?? Enumerable.Empty<TagReference>();
                    var listB = (getFromSiteTask?.Result
                            .Where(x => !listA.Any(y => string.Compare(y.Text, x.Text, true) == 0))
                            .ToList())
                            ?? Enumerable.Empty<TagReference>();

                    // Three local plus two site results are taken only when both lists are that
                    // long. Otherwise everything is added. For example, 2 history, 4 local and 3
                    // site results give 2 + 3 + 2 = 7, which the limit of 5 below cuts to the
                    // history and the first 3 local tags.
                    if (listA.Count() >= SITE_REQUESTED_RESULTS && listB.Count() >= MAX_FROM_SITE)
                    {
                        suggestions.AddRange(listA.Take(SITE_REQUESTED_RESULTS).Concat(listB.Take(MAX_FROM_SITE)));
                    }
                    else
                    {
                        suggestions.AddRange(listA.Concat(listB));
                    }

                    if (suggestions.Count > suggestionsLimit)
                    {
                        suggestions.RemoveRange(suggestionsLimit, suggestions.Count - suggestionsLimit);
                    }

                    // Stops if the view model or this command was disposed while the sources were
                    // awaited.
                    if (viewModel?.TagSuggestions == null || queuedSearches == null)
                    {
                        return;
                    }
                    lock (viewModel.TagSuggestions)
                    {
                        // The current input is read again, because the user may have typed more
                        // during the awaits.
                        text = viewModel.EnterNewTag.ToLower();

                        var shouldUpdate = false;
                        lock (queuedSearches)
                        {
                            // If the input is unchanged since this search began, its results are
                            // current: they are applied, and every queued search, including older
                            // ones, is discarded.
                            if (initialText.Equals(text))
                            {
                                shouldUpdate = true;
                                while (!queuedSearches.IsEmpty)
                                {
                                    queuedSearches.TryDequeue(out var _);
                                }
                            }
                            else
                            {
                                // Drop outdated searches up to this one, as long as it is still queued
                                while (queuedSearches.Count > 0
                                    && queuedSearches.Any(x => x.Equals(initialText, StringComparison.Ordinal))
                                    && queuedSearches.TryPeek(out var queuedText)
                                    && !queuedText.Equals(text, StringComparison.Ordinal))
                                {
                                    // Otherwise stale searches are dequeued from the head until
                                    // this search's text is removed, and then its results are
                                    // applied as an interim. With queue "c","ca","cat", current
                                    // text "cat" and a finished search for "ca", "c" and "ca" are
                                    // removed and the "ca" results are shown. A search whose text
                                    // is already gone shows nothing.
                                    queuedSearches.TryDequeue(out queuedText);
                                    if (queuedText.Equals(initialText, StringComparison.Ordinal))
                                    {
                                        shouldUpdate = true;
                                        break;
                                    }
                                }
                            }
                        }

                        if (shouldUpdate)
                        {
                            viewModel.TagSuggestions.SmartReplace(suggestions);
                            State.TagIdentifier.AddPendingToIdentify(viewModel.TagSuggestions);
                            viewModel.TagSuggestions.NotifyUpdated();
                        }
                    }
                }

                if (!State.IAPManager.IsAdFree)
                {
                    // Without ad-free, the alternative setting is forced on, so the code always
                    // takes the async path below. The synchronous path further down is reached
                    // only when ad-free.
                    State.SettingsSet.DeviceSettings.UseAlternativeTagsAutocompleteIfPossible = true;
                }
                if (State.IAPManager.IsAdFree
                    && State.SettingsSet.DeviceSettings.UseSiteTagsAutocompleteIfPossible
                    && State.SettingsSet.LocalSettings.SelectedBooruProfileItem.BooruAPIHandler is ITagAutocompletingAPIHandler)
                {
                    update();
                    return;
                }

                // Use alternative
                if (State.SettingsSet.DeviceSettings.UseAlternativeTagsAutocompleteIfPossible)
                {
                    update();
                    return;
                }

                // Use Downloaded and user added
                if (State.IAPManager.IsAdFree
                    && State.SettingsSet.DeviceSettings.UseLocalTagSuggestions)
                {
                    // The request asks for enough local tags to fill the pool past the history
                    // hits. With limit 7 and 3 history hits it asks for 5, and the overflow is
                    // trimmed back to 7. Existing suggestions and tags in use are excluded.
                    var altTags = State.TagIdentifier.GetAdvancedSuggestionsFor(text, Math.Max(0, suggestionsLimit - historySuggestions.Count + 1),
                        suggestions.Concat(viewModel.CurrentlyUsingTags));

                    suggestions.AddRange(altTags);
                    if (suggestions.Count > suggestionsLimit)
                    {
                        suggestions.RemoveRange(suggestionsLimit, suggestions.Count - suggestionsLimit);
                    }
                }

                lock (viewModel.TagSuggestions)
                {
                    // The synchronous result is applied only if the input has not changed
                    // meanwhile. This path does not use the search queue.
                    text = viewModel.EnterNewTag.ToLower();

                    if (initialText.Equals(text))
                    {
                        viewModel.TagSuggestions.SmartReplace(suggestions);
                        viewModel.TagSuggestions.NotifyUpdated();
                    }
                }
            }
        }

        public ICommand ZeroPageCommand => zeroPageCommand;

        public ICommand AddTagCommand => addTagCommand;

        public ICommand RemoveAllTagsCommand => removeAllTagsCommand;

        public ICommand SetTagsCommand => setTagsCommand;

        public ICommand BlacklistTagCommand => blacklistTagCommand;

        public ICommand SelectTagCommand => selectTagCommand;

        public ICommand RemoveTagCommand => removeTagCommand;

        public ICommand UpdateTagSuggestionsCommand => updateTagSuggestionsCommand;

        public ICommand TogglePageInputModeCommand => togglePageInputModeCommand;

        /// <summary>
        /// A repeat call returns at once. Otherwise it empties and releases both tag collections,
        /// disposes all nine command objects and the navigation context, then lets the base class
        /// finish.
        /// </summary>
        private protected override void Dispose(bool disposing)
        {
            if (disposed) return;
            GCHelper.ClearAndSetNull(ref viewingTags);
            GCHelper.ClearAndSetNull(ref tagSuggestions);
            GCHelper.DisposeAndSetNull(ref tagSuggestions, true);
            GCHelper.DisposeAndSetNull(ref zeroPageCommand);
            GCHelper.DisposeAndSetNull(ref addTagCommand);
            GCHelper.DisposeAndSetNull(ref removeAllTagsCommand);
            GCHelper.DisposeAndSetNull(ref setTagsCommand);
            GCHelper.DisposeAndSetNull(ref blacklistTagCommand);
            GCHelper.DisposeAndSetNull(ref selectTagCommand);
            GCHelper.DisposeAndSetNull(ref removeTagCommand);
            GCHelper.DisposeAndSetNull(ref updateTagSuggestionsCommand);
            GCHelper.DisposeAndSetNull(ref togglePageInputModeCommand);
            GCHelper.DisposeAndSetNull(ref _navigationContext);
            base.Dispose(disposing);
        }
    }
}
