/*
 * Builds the editable tag list for the selected item and writes the chosen tags back as the app's
 * search tags. Activate with a NavigationContext must run first: it fills ViewingTags from the
 * item's tags, appends the other runtime search tags and an optional read-only rating tag, queues
 * tag identification, and creates the commands. The commands change selection, the blacklist
 * prefix and button visibility on shared TagReference objects. SetTags copies the selected,
 * editable tags into runtime settings, restarts paging, switches the engine and queues a save.
 * Dispose clears the list and releases the commands and the context.
 */
using Android.OS;
using BooruNav.Models;
using BooruNav.Services;
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;
using DalbeNia.BooruClient.Models.Settings;
using DalbeNia.Emvvm.Base;
using DalbeNia.Helpers;
using DalbeNia.Services;
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace BooruNav.ViewModels
{
    [global::Android.Runtime.Register("boorunav.ViewModels.ViewTagsViewModel")]
    public class ViewTagsViewModel : ObservableViewModel
    {
        /// <summary>
        /// Null until Activate, so the two properties below throw a NullReferenceException if read
        /// before it.
        /// </summary>
        private NavigationContext _navigationContext;
        private ObservableCollection<TagReference> viewingTags;
        private RemoveAllTagsCommandDefinition removeAllTags;
        private SetTagsCommandDefinition setTags;
        private BlacklistTagCommandDefinition blacklistTag;
        private SelectTagCommandDefinition selectTag;
        private RemoveTagCommandDefinition removeTag;

        private NavigationEngine _navigationEngine => _navigationContext.Engine;
        private BooruProfile _booruProfile => _navigationContext.BooruProfile;

        /// <summary>
        /// Serialized under the short JSON key "si".
        /// </summary>
        [JsonProperty("si")]
        internal int SelectedIndex { get; set; }

        public ViewTagsViewModel()
        {
            Kind = "vt";
        }

        /// <summary>
        /// The finalizer passes false, so only the base cleanup runs; the list, commands and
        /// context are released only by an explicit Dispose.
        /// </summary>
        ~ViewTagsViewModel()
        {
            Dispose(false);
        }

        private protected override void Dispose(bool disposing)
        {
            // Repeated Dispose calls do nothing here once the base has set the flag.
            if (disposed)
                return;

            if (disposing)
            {
                GCHelper.ClearAndSetNull(ref viewingTags);
                GCHelper.DisposeAndSetNull(ref removeAllTags);
                GCHelper.DisposeAndSetNull(ref setTags);
                GCHelper.DisposeAndSetNull(ref blacklistTag);
                GCHelper.DisposeAndSetNull(ref selectTag);
                GCHelper.DisposeAndSetNull(ref removeTag);
                // The context passed to Activate is disposed with this view model, so it belongs
                // to it from then on.
                GCHelper.DisposeAndSetNull(ref _navigationContext);
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Null settings at any level count as false; only an explicit true enables grouping.
        /// </summary>
        private bool UseTagSeparators => State.SettingsSet?.CloudSettings?.GroupTagsByType is true;

        /// <summary>
        /// Throws a NullReferenceException if read before Activate or after Dispose, when the list
        /// is null.
        /// </summary>
        internal bool ThereAreTagsSet => ViewingTags.Count > 0;

        private void NotifyTagsChanged() => OnPropertyChanged(nameof(ThereAreTagsSet));

        /// <summary>
        /// Returns a new collection on each read, holding the same TagReference objects, so
        /// selection changes show through but adding to it leaves ViewingTags unchanged. Read-only
        /// tags such as the rating tag are never included.
        /// </summary>
        public ObservableCollection<TagReference> CurrentlyUsingTags => viewingTags is null ? null : new ObservableCollection<TagReference>(ViewingTags.Where(tagReference => tagReference.IsSelected && !tagReference.IsReadOnly));

        public ObservableCollection<TagReference> ViewingTags { get { return viewingTags; } set { SetProperty(ref viewingTags, value, "ViewingTags"); } }

        /// <summary>
        /// Callers must use the overload that takes a NavigationContext.
        /// </summary>
        public override bool Activate<T>(Func<T, bool> activationSuccessful, Action activationFailed = null)
            => throw new NotSupportedException("This view model does not accept parameterless navigation.");

        internal bool Activate<T>(NavigationContext navigationContext, Func<T, bool> onSuccess, Action onFailure = null)
            where T : ObservableViewModel
        {
            // Returns false and leaves every field unchanged when no runtime tag collection
            // exists.
            if (State.SettingsSet?.RuntimeSettings?.Tags is null)
                return false;

            _navigationContext = navigationContext;

            // A non-negative stored index is replaced by the selected item's position in
            // ContextItems, or 0 without ContextItems; a negative one resets to 0. Example: stored
            // 3, ContextItems [a, b, c], selected c, gives 2.
            SelectedIndex = SelectedIndex >= 0 ? (navigationContext.ContextItems?.IndexOf(navigationContext.SelectedItem) ?? 0) : 0;
            ViewingTags = new ObservableCollection<TagReference>();

            // Add the tags that are currently being used
            lock (State.SettingsSet.RuntimeSettings.Tags)
            {
                // Each item tag is copied and selected only if a runtime tag has exactly the same
                // CompositeText. Example: item tags "cat" and "dog" with runtime tag "dog" give
                // "cat" unselected and "dog" selected.
                foreach (var tagReference in _navigationContext.SelectedItem.Tags)
                {
                    ViewingTags.Add(new TagReference
                    {
                        Type = tagReference.Type,
                        CompositeText = tagReference.CompositeText,
                        IsSelected = State.SettingsSet.RuntimeSettings.Tags.Where(tag => tag.CompositeText.Equals(tagReference.CompositeText)).Count() > 0
                    });
                }

            // Add any other tags that are not being used currently 
            foreach (var tag in State.SettingsSet.RuntimeSettings.Tags.Where(tag => !tag.IsReadOnly && !ViewingTags.Any(x => x.CompositeText == tag.CompositeText)).OrderBy(tag => tag.Text))
            {
                // Editable runtime tags not already listed are appended, sorted by Text and
                // selected; continuing the example, a runtime tag "bird" is added after "dog".
                ViewingTags.Add(new TagReference
                {
                    Type = tag.Type,
                    CompositeText = tag.CompositeText,
                    IsSelected = true,
                });
            }
            }

            // Check if the current api is a IStandardContentFilterableAPIHandler
            if (_navigationEngine.BooruProfile?.BooruAPIHandler is IStandardContentFilterableAPIHandler standardContentFilterableAPIHandler)
            {
                // The rating tag goes last as read-only, which keeps it out of CurrentlyUsingTags
                // and blocks SelectTag on it.
                var ratingTag = standardContentFilterableAPIHandler.GetRatingTag();

                if (ratingTag != null)
                {
                    ViewingTags.Add(new TagReference
                    {
                        Type = TagType.Unknown,
                        CompositeText = ratingTag,
                        IsSelected = true,
                        IsReadOnly = true
                    });
                }
            }

            if (UseTagSeparators)
            {
                State.TagIdentifier.AddMissingSeparators(ViewingTags);
                // Separators are inserted now and again through the callback, since identification
                // can change tag types and therefore the grouping.
                State.TagIdentifier.AddPendingToIdentify(ViewingTags, () => State.TagIdentifier.AddMissingSeparators(ViewingTags));
            }
            else State.TagIdentifier.AddPendingToIdentify(ViewingTags);

            // The commands exist only after this point, so the command properties return null
            // before Activate.
            removeAllTags = new RemoveAllTagsCommandDefinition(this);
            setTags = new SetTagsCommandDefinition(this);
            blacklistTag = new BlacklistTagCommandDefinition(this);
            selectTag = new SelectTagCommandDefinition(this);
            removeTag = new RemoveTagCommandDefinition(this);

            return base.Activate(onSuccess, onFailure);
        }

        public ICommand RemoveAllTagsCommand => removeAllTags;
        public ICommand SetTagsCommand => setTags;
        public ICommand BlacklistTagCommand => blacklistTag;
        public ICommand SelectTagCommand => selectTag;
        public ICommand RemoveTagCommand => removeTag;

        #region Commands Methods
        /// <summary>
        /// Uses the same test as the second filling pass: an editable tag whose CompositeText is
        /// not yet listed.
        /// </summary>
        private bool IsNotViewingTag<T>(TagReference tag)
            where T : ObservableViewModel
            => !tag.IsReadOnly && !ViewingTags.Any(x => x.CompositeText == tag.CompositeText);

        private void AddMissingSeparators<T>()
            where T : ObservableViewModel
            => State.TagIdentifier.AddMissingSeparators(ViewingTags, true);
        #endregion Commands Methods

        #region Commands Defintiions
        /// <summary>
        /// Defines the command definition for the RemoveAllTags command.
        /// </summary>
        private class RemoveAllTagsCommandDefinition : Command<ViewTagsViewModel>
        {
            public RemoveAllTagsCommandDefinition(ViewTagsViewModel forViewModel) : base(forViewModel) { }
            protected override void Execute()
            {
                // Iterates a snapshot of selected, editable tags; blacklisted ones stay selected,
                // separators are always cleared. Example: "cat", "-dog" and a separator leave only
                // "-dog" selected.
                foreach (var tag in viewModel.CurrentlyUsingTags)
                {
                    if ((!tag.IsBlacklisted && !tag.IsReadOnly) || tag.IsTagSeparator)
                    {
                        tag.IsSelected = false;
                        tag.ButtonsAreVisible = false;
                    }
                }
            }
        }
        /// <summary>
        /// Defines the command definition for the SetTags command.
        /// </summary>
        private class SetTagsCommandDefinition : Command<ViewTagsViewModel>
        {
            public SetTagsCommandDefinition(ViewTagsViewModel forViewModel) : base(forViewModel) { }
            protected override void Execute()
            {
                // Insert new tags to usage count
                foreach (var tag in viewModel.CurrentlyUsingTags.Where(t => !State.SettingsSet.RuntimeSettings.Tags.Any(x => x.Text == t.Text)))
                    TagsHistoryManager.AddToUsageCountOf(tag);

                // The runtime tags become a fresh snapshot, and paging restarts at page 0 for the
                // new search.
                State.SettingsSet.RuntimeSettings.Tags = viewModel.CurrentlyUsingTags;
                State.SettingsSet.RuntimeSettings.StartFromPage = 0;

                State.ApplicationEngine.ChainPerformFastBooruAPISwitching(viewModel._navigationEngine);

                // Settings are saved first and the tag history second, each awaited in turn.
                OperationsManager.AddQueuedPendingOperation(this, null, async (sender, parameter) =>
                {
                    await SettingsManager.SaveSettings(State.SettingsSet);
                    await TagsHistoryManager.SaveTagsHistory();
                }, 0);
            }
        }
        /// <summary>
        /// Defines the command definition for the BlacklistTag command.
        /// </summary>
        private class BlacklistTagCommandDefinition : Command<ViewTagsViewModel, TagReference>
        {
            public BlacklistTagCommandDefinition(ViewTagsViewModel forViewModel) : base(forViewModel) { }

            protected override void Execute()
            {
                // Toggles one leading dash: "cat" becomes "-cat", "-cat" becomes "cat" and "--cat"
                // becomes "-cat".
                parameter.CompositeText = parameter.CompositeText.StartsWith("-") ? parameter.CompositeText.Substring(1) : $"-{parameter.CompositeText}";
            }
        }
        /// <summary>
        /// Defines the command definition for the SelectTag command.
        /// </summary>
        private class SelectTagCommandDefinition : Command<ViewTagsViewModel, TagReference>
        {
            public SelectTagCommandDefinition(ViewTagsViewModel forViewModel) : base(forViewModel) { }

            protected override bool CanExecute()
            {
                // Only tags in this list that are not read-only can be selected; the base check
                // decides the rest.
                if (viewModel.ViewingTags.Contains(parameter) && !parameter.IsReadOnly)
                    return base.CanExecute();

                return false;
            }

            protected override void Execute()
            {
                parameter.IsSelected = true;

                // Shows the buttons on the chosen tag and hides them on every other tag.
                foreach (var tag in viewModel.ViewingTags)
                    tag.ButtonsAreVisible = parameter == tag;
            }
        }
        /// <summary>
        /// Defines the command definition for the RemoveTag command.
        /// </summary>
        private class RemoveTagCommandDefinition : Command<ViewTagsViewModel, TagReference>
        {
            public RemoveTagCommandDefinition(ViewTagsViewModel forViewModel) : base(forViewModel) { }

            protected override void Execute()
            {
                // The tag stays in ViewingTags but drops out of CurrentlyUsingTags, so SetTags no
                // longer applies it.
                parameter.IsSelected = false;
                parameter.ButtonsAreVisible = false;
            }
        }
        #endregion Commands Defintiions
    }
}
