/*
 * Shows one ListView row for each TagReference in an observable collection and keeps each row in
 * step with its tag. Bind subscribes to the collection, and BindingHelper.UpdateBindingsFor keeps
 * the bindings list matched to the items and hooks TagReference_PropertyChanged, which marshals
 * each change to TagReference_UpdateUI on the activity's thread. GetView builds a row the first
 * time it is asked for it: a gray text row for separators, or a tappable text button for other
 * tags, and it keeps that row in the tag's Binding. When ButtonsAreVisible is set, the adapter's
 * single blacklist "-" and delete "X" buttons are moved into that tag's row, and three click
 * listeners route taps to the view model's commands. Bind must come before any other use, and
 * Unbind or Dispose releases the collection and views.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;

using AndroidX.CoordinatorLayout.Widget;
using AndroidX.RecyclerView.Widget;

using BooruNav.Services;
using BooruNav.ViewModels;

using Google.Android.Material.FloatingActionButton;

using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Interfaces;
using DalbeNia.Booru.Models;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Binding;
using DalbeNia.Emvvm.Helpers;
using DalbeNia.Emvvm.Interfaces;
using DalbeNia.Helpers;
using DalbeNia.Services;

namespace BooruNav.Droid.Adapters
{
    /// <summary>
    /// Android adapter whose rows are the per-tag layouts kept in bindings; the blacklist and
    /// delete buttons, their click listeners and several layout params are shared through
    /// ElementCache.
    /// </summary>
    [Register("boorunav.Droid.Adapters.SetTagsListAdapter")]
    class SetTagsListAdapter : BaseAdapter, IBindable
    {
        /* Inner classes */

        [Register("boorunav.Droid.Adapters.SetTagsListAdapter_BlacklistClickListener")]
        public class BlacklistClickListener : JavaSimpleBinder<SetTagsListAdapter, BlacklistClickListener>, global::Android.Views.View.IOnClickListener
        {
            /// <summary>
            /// Constructor used when creating the listener from C#.
            /// </summary>
            public BlacklistClickListener() : base() { }
            /// <summary>
            /// Constructor the Xamarin runtime uses to wrap an existing Java instance.
            /// </summary>
            public BlacklistClickListener(IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) { }

            public void OnClick(View v)
            {
                // boundItem is the adapter this listener was attached to with BindTo, so the
                // lookup searches that adapter's bindings by button reference.
                var adapter = boundItem;
                var adapterBindings = adapter.bindings;
                var binding = adapterBindings.Find(x => x.BlacklistView == v as Button);

                // A click does nothing unless the row's views exist and the command accepts the
                // tag.
                if (binding != null && binding.CanBeUsed() && adapter.viewModel.BlacklistTagCommand.CanExecute(binding.TagReference))
                {
                    adapter.viewModel.BlacklistTagCommand.Execute(binding.TagReference);
                }
            }
        }

        [Register("boorunav.Droid.Adapters.SetTagsListAdapter_TextClickListener")]
        public class TextClickListener : JavaSimpleBinder<SetTagsListAdapter, TextClickListener>, global::Android.Views.View.IOnClickListener
        {
            public TextClickListener() : base() { }
            public TextClickListener(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

            /// <summary>
            /// Taps on a tag's text button run SelectTagCommand for the tag whose TextView is the
            /// clicked view.
            /// </summary>
            public void OnClick(View v)
            {
                var adapter = boundItem;
                var adapterBindings = adapter.bindings;
                var binding = adapterBindings.Find(x => x.TextView == v as Button);

                if (binding != null && binding.CanBeUsed() && adapter.viewModel.SelectTagCommand.CanExecute(binding.TagReference))
                {
                    adapter.viewModel.SelectTagCommand.Execute(binding.TagReference);
                }
            }
        }

        [Register("boorunav.Droid.Adapters.SetTagsListAdapter_DeleteClickListener")]
        public class DeleteClickListener : JavaSimpleBinder<SetTagsListAdapter, DeleteClickListener>, global::Android.Views.View.IOnClickListener
        {
            public DeleteClickListener() : base() { }
            public DeleteClickListener(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

            /// <summary>
            /// Taps on the shared "X" button run RemoveTagCommand for the binding whose DeleteView
            /// is the clicked view.
            /// </summary>
            public void OnClick(View v)
            {
                var adapter = boundItem;
                var adapterBindings = adapter.bindings;
                var binding = adapterBindings.Find(x => x.DeleteView == v as Button);

                if (binding != null && binding.CanBeUsed() && adapter.viewModel.RemoveTagCommand.CanExecute(binding.TagReference))
                {
                    // Both shared buttons are taken out of their current row before the tag is
                    // removed, so the removed row's layout no longer holds them as children.
                    if (binding.BlacklistView?.Parent != null)
                    {
                        (binding.BlacklistView.Parent as LinearLayout).RemoveView(binding.BlacklistView);
                    }

                    if (binding.DeleteView?.Parent != null)
                    {
                        (binding.DeleteView.Parent as LinearLayout).RemoveView(binding.DeleteView);
                    }

                    adapter.viewModel.RemoveTagCommand.Execute(binding.TagReference);
                }
            }
        }

        /// <summary>
        /// Links one TagReference to the views and drawables of its row; IUIBinding lets
        /// BindingHelper create and tear these down through BoundItem.
        /// </summary>
        class Binding : IUIBinding
        {
            public TagReference TagReference;
            public Button BlacklistView;
            public Button DeleteView;
            public Button TextView;
            public TextView PlaceholderView;
            public LinearLayout Layout;
            public GradientDrawable BlacklistDrawable;
            public GradientDrawable TextDrawable;
            public GradientDrawable DeleteDrawable;

            public ObservableObject BoundItem
            {
                get => TagReference;
                // Any value that is not a TagReference is stored as null, which makes IsBound
                // false.
                set => TagReference = value as TagReference;
            }

            public bool IsBound => BoundItem != null;

            /// <summary>
            /// Only the row's own views and text drawable are disposed; the blacklist and delete
            /// buttons and their drawables are shared with other rows, so only the references are
            /// dropped.
            /// </summary>
            public void Dispose()
            {
                GCHelper.DisposeAndSetNull(ref PlaceholderView);
                GCHelper.DisposeAndSetNull(ref TextView);
                GCHelper.DisposeAndSetNull(ref Layout);
                GCHelper.DisposeAndSetNull(ref TextDrawable);
                TagReference = null;
                BlacklistView = null;
                DeleteView = null;
                BlacklistDrawable = null;
                DeleteDrawable = null;
            }

            /// <summary>
            /// True when the views that updates for this kind of tag write to already exist: the
            /// placeholder for a separator, the text button and layout otherwise; false when there
            /// is no tag.
            /// </summary>
            public bool CanBeUsed()
            {
                switch (TagReference?.TagHighlight)
                {
                    case null:
                        {
                            return false;
                        }

                    case TagHighlight.Separator:
                        {
                            return PlaceholderView != null;
                        }

                    default:
                        {
                            return TextView != null && Layout != null;
                        }
                }
            }

            /// <summary>
            /// True only while the row still has to be built. For a non-separator tag both Layout
            /// and TextView must be null; once GetView fills them, it returns false and GetView
            /// reuses the stored layout.
            /// </summary>
            public bool NeedsView()
            {
                switch (TagReference?.TagHighlight)
                {
                    case null:
                        {
                            return false;
                        }

                    case TagHighlight.Separator:
                        {
                            return PlaceholderView == null;
                        }

                    default:
                        {
                            return Layout == null && TextView == null;
                        }
                }
            }

            /// <summary>
            /// Reference comparison against the tag and the four views the row can hold.
            /// </summary>
            public bool OwnsObject(object obj)
            {
                return TagReference == obj
                    || BlacklistView == obj
                    || TextView == obj
                    || DeleteView == obj
                    || PlaceholderView == obj;
            }
        }

        /* Variables */

        static readonly string[] listeningTagReferenceProperties = new string[] {
            nameof(TagReference.CompositeText),
            nameof(TagReference.ButtonsAreVisible),
            nameof(TagReference.BlacklistBrush),
            nameof(TagReference.TextBrush),
            nameof(TagReference.DeleteBrush),
            nameof(TagReference.BorderBrush),
            nameof(TagReference.BorderThickness) };

        /// <summary>
        /// One Binding per item, kept by BindingHelper and searched by reference in GetView, in the
        /// property handler and in every click listener; set to null on Dispose.
        /// </summary>
        List<Binding> bindings = new List<Binding>();

        Button blacklistView; //They should not be nulled as long as they are being cached
        Button deleteView; //They should not be nulled as long as they are being cached
        /// <summary>
        /// These five fields are set by Bind and cleared by Unbind.
        /// </summary>
        Activity activity;
        Context context;
        ListView listView;
        ObservableCollection<TagReference> items;
        SetTagsViewModel viewModel;

        /// <summary>
        /// Set once in Dispose; afterwards handlers return early, GetView returns a blank view and
        /// Count reports zero.
        /// </summary>
        bool disposing;

        /* Constructors */

        public SetTagsListAdapter(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        /// <summary>
        /// Parameterless constructor; the adapter is unusable until Bind is called.
        /// </summary>
        public SetTagsListAdapter() : base() { }

        ~SetTagsListAdapter()
        {
        }

        /* Getters and Setters */

        public bool IsBound { get; set; }

        /* Functions */

        /// <summary>
        ///     Bind the adapter to an ObservableCollection and subscribe to changes made to the collection
        ///     afterwards, updating the UI's items in Android's UI thread accordingly.
        /// </summary>
        /// <param name="activity">The activity where this adapter will populate a view with its items.</param>
        /// <param name="context">The context in which the adapter is running.</param>
        /// <param name="listView">The ListView to be updated</param>
        /// <param name="items">The observable collection of items to display in the UI.</param>
        public void Bind(Activity activity, Context context, ListView listView, ObservableCollection<TagReference> items, SetTagsViewModel viewModel)
        {
            // Marks the adapter bound before the fields and the subscription are set up.
            IsBound = true;

            this.activity = activity;
            this.context = context;
            this.listView = listView;
            this.items = items;
            this.viewModel = viewModel;

            // Subscribing before the replay below means items added later arrive through the same
            // handler.
            items.CollectionChanged += Items_CollectionChanged;

            // Replays the existing items as one synthetic Add event so BindingHelper creates their
            // bindings and property subscriptions just as it does for later additions.
            Items_CollectionChanged(this,
                new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, items));
        }

        /// <summary>
        ///     Unbind the adapter from the ObservableCollection.
        /// </summary>
        public void Unbind()
        {
            // Unsubscribing first means the synthetic Reset below is the last collection event
            // this adapter handles.
            IsBound = false;

            if (items != null)
            {
                items.CollectionChanged -= Items_CollectionChanged;

                //Removing the items properly diposes of the ones added in the bind function
                Items_CollectionChanged(this,
                    new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }

            // These are cleared only after the Reset, because the handler still reads items and
            // listView.
            activity = null;
            context = null;
            listView = null;
            items = null;
            viewModel = null;
        }

        /// <summary>
        /// Order matters: disposing is set before Unbind, so its Reset still tears down the
        /// bindings but skips NotifyDataSetChanged and the height update; bindings is cleared only
        /// after that.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            this.disposing = true;

            Unbind();

            bindings = null;

            if (blacklistView != null)
            {
                // Overwrites the shared cache entry with null whenever this adapter holds the
                // button, so a later adapter builds a new button instead of picking up one
                // disposed here.
                ElementCache<Button>.StoreSharedElement("blacklistView", default);
            }

            GCHelper.DisposeAndSetNull(ref blacklistView);

            if (deleteView != null)
            {
                ElementCache<Button>.StoreSharedElement("deleteView", default);
            }

            GCHelper.DisposeAndSetNull(ref deleteView);
        }

        /// <summary>
        /// Handles every collection change and also the synthetic Add and Reset events from Bind
        /// and Unbind.
        /// </summary>
        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Bindings are updated even while disposing so that the Reset from Dispose still
            // detaches every tag.
            BindingHelper.UpdateBindingsFor(items, e, bindings, TagReference_PropertyChanged, null);

            if (disposing)
            {
                return;
            }

            // Any exception from the notification is swallowed and the height update still runs.
            try
            {
                (this as BaseAdapter).NotifyDataSetChanged();
            }
            catch (Exception) { }

            // Resizes listView so its height fits all current rows after each change.
            PlatformUtils.UI.SetListViewHeightBasedOnItems(listView);
        }

        /// <summary>
        /// Property changes for tags whose row has not been built yet are dropped; GetView applies
        /// the full current state when it builds the row, so nothing is lost.
        /// </summary>
        private void TagReference_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (disposing)
            {
                return;
            }

            var binding = bindings.Find(x => x.TagReference == sender as TagReference);

            if (binding != null && binding.CanBeUsed())
            {
                // The UI update runs inside the task handed to Marshaller with the activity; the
                // binding is captured here and its tag is read again when the task runs.
                Marshaller.MarshalTask(() => TagReference_UpdateUI(binding, e.PropertyName), activity);
            }
        }

        /// <summary>
        /// Applies one property of a tag to its row. GetView calls it directly for every name in
        /// listeningTagReferenceProperties, and property changes reach it through the marshalled
        /// task.
        /// </summary>
        private void TagReference_UpdateUI(Binding binding, string propertyName)
        {
            if (disposing)
            {
                return;
            }

            // A null binding or tag falls into the null case and changes nothing.
            switch (binding?.TagReference?.TagHighlight)
            {
                case null:
                    {
                        break;
                    }

                case TagHighlight.Separator:
                    {
                        switch (propertyName)
                        {
                            case nameof(TagReference.CompositeText):
                                {
                                    // A separator shows only its CompositeText; all other
                                    // properties are ignored for it.
                                    binding.PlaceholderView.Text = binding.TagReference.CompositeText;
                                    break;
                                }
                        }
                        break;
                    }

                default:
                    {
                        switch (propertyName)
                        {
                            case nameof(TagReference.Type):
                                {
                                    // A type change alters no view here; it asks the tag
                                    // identifier to insert any separators missing from the view
                                    // model's ViewingTags.
                                    State.TagIdentifier.AddMissingSeparators(viewModel.ViewingTags);
                                    break;
                                }

                            case nameof(TagReference.CompositeText):
                            // A FontWeight change only sets the text again from CompositeText.
                            case nameof(TagReference.FontWeight):
                                {
                                    binding.TextView.Text = binding.TagReference.CompositeText;
                                    break;
                                }

                            case nameof(TagReference.ButtonsAreVisible):
                                {
                                    if (binding.TagReference.ButtonsAreVisible)
                                    {
                                        // The tag gets the adapter's one shared blacklist and
                                        // delete buttons, each with a fresh drawable built from
                                        // the tag's colors and border.
                                        binding.BlacklistView = GetBlacklistButton();

                                        binding.BlacklistDrawable = GetDrawable(binding.TagReference.BlacklistColor,
                                            binding.TagReference.BorderThickness,
                                            binding.TagReference.BorderColor,
                                            true);
                                        binding.BlacklistView.Background = binding.BlacklistDrawable;

                                        binding.DeleteView = GetDeleteButton();

                                        binding.DeleteDrawable = GetDrawable(binding.TagReference.DeleteColor,
                                            binding.TagReference.BorderThickness,
                                            binding.TagReference.BorderColor,
                                            true);
                                        binding.DeleteView.Background = binding.DeleteDrawable;

                                        // A view can have only one parent, so the shared buttons
                                        // are detached from whichever row showed them last before
                                        // being added here; this also makes them disappear from
                                        // that row.
                                        if (binding.BlacklistView.Parent != null)
                                        {
                                            (binding.BlacklistView.Parent as LinearLayout).RemoveView(binding.BlacklistView);
                                        }

                                        if (binding.DeleteView.Parent != null)
                                        {
                                            (binding.DeleteView.Parent as LinearLayout).RemoveView(binding.DeleteView);
                                        }

                                        // Read-only tags keep the button references but never show
                                        // the buttons.
                                        if (!binding.TagReference.IsReadOnly)
                                        {
                                            // Blacklist goes at index 0, left of the text button,
                                            // and delete is appended on the right.
                                            binding.Layout.AddView(binding.BlacklistView, 0);
                                            binding.Layout.AddView(binding.DeleteView);
                                        }
                                    }
                                    else
                                    {
                                        // Hiding removes the buttons from this row's layout and
                                        // drops the row's references, so later brush or border
                                        // changes skip them.
                                        if (binding.BlacklistView != null)
                                        {
                                            binding.Layout.RemoveView(binding.BlacklistView);
                                        }

                                        if (binding.DeleteView != null)
                                        {
                                            binding.Layout.RemoveView(binding.DeleteView);
                                        }

                                        binding.BlacklistView = binding.DeleteView = null;

                                        binding.BlacklistDrawable = binding.DeleteDrawable = null;
                                    }

                                    break;
                                }

                            case nameof(TagReference.BlacklistBrush):
                                {
                                    if (binding.BlacklistView != null)
                                    {
                                        // A new drawable is built instead of recoloring, so the
                                        // current blacklist color, border thickness and border
                                        // color are all applied together.
                                        binding.BlacklistView.Background = GetDrawable(binding.TagReference.BlacklistColor,
                                            binding.TagReference.BorderThickness,
                                            binding.TagReference.BorderColor,
                                            true);
                                    }

                                    break;
                                }

                            case nameof(TagReference.TextBrush):
                                {
                                    // The text drawable belongs to this row alone, so it is
                                    // recolored in place.
                                    binding.TextDrawable.SetColor(binding.TagReference.TextColor);
                                    break;
                                }

                            case nameof(TagReference.DeleteBrush):
                                {
                                    if (binding.DeleteView != null)
                                    {
                                        // Rebuilds the delete button's background from the tag's
                                        // current delete color and border.
                                        binding.DeleteView.Background = GetDrawable(binding.TagReference.DeleteColor,
                                            binding.TagReference.BorderThickness,
                                            binding.TagReference.BorderColor,
                                            true);
                                    }
                                    break;
                                }

                            case nameof(TagReference.BorderBrush):
                            case nameof(TagReference.BorderThickness):
                                {
                                    // Border changes reach all three parts: new drawables for the
                                    // shared buttons, if shown, and an in-place stroke change on
                                    // the row's own text drawable.
                                    if (binding.BlacklistView != null)
                                    {
                                        binding.BlacklistView.Background = GetDrawable(binding.TagReference.BlacklistColor,
                                            binding.TagReference.BorderThickness,
                                            binding.TagReference.BorderColor,
                                            true);
                                    }

                                    binding.TextDrawable.SetStroke(binding.TagReference.BorderThickness,
                                        binding.TagReference.BorderColor);

                                    if (binding.DeleteView != null)
                                    {
                                        binding.DeleteView.Background = GetDrawable(binding.TagReference.DeleteColor,
                                            binding.TagReference.BorderThickness,
                                            binding.TagReference.BorderColor,
                                            true);
                                    }

                                    break;
                                }
                        }

                        break;
                    }
            }
        }

        /// <summary>
        /// Returns the position itself, not the tag; callers that need the tag must index items.
        /// </summary>
        public override Java.Lang.Object GetItem(int position)
        {
            return position;
        }

        /// <summary>
        /// Ids equal positions, so they change when items move.
        /// </summary>
        public override long GetItemId(int position)
        {
            return position;
        }

        /// <summary>
        /// Looks first in this adapter's field, then in the shared cache, and builds a button only
        /// when both are empty; the new button is stored in the cache for later calls.
        /// </summary>
        public Button GetBlacklistButton()
        {
            blacklistView = blacklistView ?? ElementCache<Button>.GetSharedElement("blacklistView");

            if (blacklistView == null)
            {
                blacklistView = new Button(context);
                blacklistView.LayoutParameters = GetTagButtonLayoutParams(blacklistView);
                blacklistView.SetPadding(0, 0, 0, 0);
                blacklistView.Background = GetTextDrawable(true);
                blacklistView.SetTextColor(Color.White);
                blacklistView.SetTextSize(global::Android.Util.ComplexUnitType.Sp, (float)15);
                blacklistView.Text = "-";
                // The click listener also comes from the shared cache, and BindTo(this) points it
                // at this adapter so OnClick searches this adapter's bindings.
                blacklistView.SetOnClickListener((ElementCache<BlacklistClickListener>.GetSharedElement() ??
                    ElementCache<BlacklistClickListener>.StoreSharedElement(new BlacklistClickListener()))?.BindTo(this));

                ElementCache<Button>.StoreSharedElement("blacklistView", blacklistView);
            }

            return blacklistView;
        }

        /// <summary>
        /// Same lookup order as GetBlacklistButton, for the "X" button that removes a tag.
        /// </summary>
        public Button GetDeleteButton()
        {
            deleteView = deleteView ?? ElementCache<Button>.GetSharedElement("deleteView");

            if (deleteView == null)
            {
                deleteView = new Button(context);
                deleteView.LayoutParameters = GetTagButtonLayoutParams(deleteView);
                deleteView.SetPadding(0, 0, 0, 0);
                deleteView.Background = GetTextDrawable(true);
                deleteView.SetTextColor(Color.White);
                deleteView.SetTextSize(global::Android.Util.ComplexUnitType.Sp, (float)15);
                deleteView.Text = "X";
                deleteView.SetOnClickListener((ElementCache<DeleteClickListener>.GetSharedElement() ??
                    ElementCache<DeleteClickListener>.StoreSharedElement(new DeleteClickListener()))?.BindTo(this));

                ElementCache<Button>.StoreSharedElement("deleteView", deleteView);
            }

            return deleteView;
        }

        /// <summary>
        /// One LayoutParams object is shared by every button; it is built on the first call and
        /// returned unchanged afterwards.
        /// </summary>
        public LinearLayout.LayoutParams GetTagButtonLayoutParams(Button tagButton)
        {
            var tagButtonLayoutParams = ElementCache<LinearLayout.LayoutParams>.GetSharedElement("tagButtonLayoutParams");

            if (tagButtonLayoutParams == null)
            {
                // Width comes from the MinHeight of the first button passed in, giving a square
                // button; -1 is MATCH_PARENT, so the button takes the row's full height.
                tagButtonLayoutParams = new LinearLayout.LayoutParams(tagButton.MinHeight, -1);
                tagButtonLayoutParams.Gravity = GravityFlags.NoGravity;
                tagButtonLayoutParams.SetMargins(-1, 0, 0, 0);
                tagButtonLayoutParams.Weight = 1f;

                ElementCache<LinearLayout.LayoutParams>.StoreSharedElement("tagButtonLayoutParams", tagButtonLayoutParams);
            }

            return tagButtonLayoutParams;
        }

        /// <summary>
        /// Builds a new drawable with the given fill and stroke on each call; when isButton is true
        /// it also stores it in ElementCache under the tuple of name, fill color, thickness and
        /// border color.
        /// </summary>
        public GradientDrawable GetDrawable(Color color, int borderThickness, Color borderColor, bool isButton = false)
        {
            GradientDrawable textDrawable = null;

            var t = (t: "TextDrawable", color, borderThickness, borderColor);

            if (isButton)
            {
                ElementCache<GradientDrawable>.GetSharedElement(t);
            }

            if (textDrawable == null)
            {
                textDrawable = new GradientDrawable();
                textDrawable.SetColor(color);
                textDrawable.SetStroke(borderThickness, borderColor);

                if (isButton)
                {
                    ElementCache<GradientDrawable>.StoreSharedElement(t, textDrawable);
                }
            }

            return textDrawable;
        }

        /// <summary>
        /// Transparent fill with a 2 px gray border; GetView passes false, so each text button gets
        /// its own drawable, while the shared buttons pass true.
        /// </summary>
        public GradientDrawable GetTextDrawable(bool isButton = false)
        {
            return GetDrawable(Color.Argb(0, 0, 0, 0), 2, Color.Gray, isButton);
        }

        /// <summary>
        /// Each tag's row is built once and kept in its Binding; convertView is ignored, and later
        /// calls return the stored layout.
        /// </summary>
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            if (disposing)
            {
                // After Dispose no tag is read and a blank view is returned.
                return UIHelper.GetBlankView(context);
            }

            // position must be below Count, which is items.Count while bound.
            var tagReference = items[position];
            var binding = bindings.Find(x => x.TagReference == tagReference);

            // A row is built only for a tag with a binding whose views do not exist yet.
            if (binding != null && binding.NeedsView())
            {
                var layout = new LinearLayout(context);
                // All row layouts share one cached AbsListView.LayoutParams with wrap-content
                // width and height.
                layout.LayoutParameters = ElementCache<AbsListView.LayoutParams>.GetSharedElement("tagLayout.LayoutParameters") ??
                    ElementCache<AbsListView.LayoutParams>.StoreSharedElement(
                        "tagLayout.LayoutParameters",
                        new AbsListView.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent));
                layout.SetPadding(0, 10, 0, 10);
                layout.Orientation = Orientation.Horizontal;

                if (binding.TagReference.TagHighlight == TagHighlight.Separator)
                {
                    var placeholderView = new TextView(context);
                    placeholderView.SetTextSize(global::Android.Util.ComplexUnitType.Sp, (float)15);

                    // The same cached text LayoutParams serve both separator text and tag buttons;
                    // weight 1000 against the side buttons' weight 1 lets the text take almost all
                    // spare width.
                    var textLayoutParams = ElementCache<LinearLayout.LayoutParams>.GetSharedElement("TextLayoutParams");

                    if (textLayoutParams == null)
                    {
                        textLayoutParams = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
                        textLayoutParams.Gravity = GravityFlags.NoGravity;
                        textLayoutParams.SetMargins(-1, 0, -1, 0);
                        textLayoutParams.Weight = 1000f;

                        ElementCache<LinearLayout.LayoutParams>.StoreSharedElement("TextLayoutParams", textLayoutParams);
                    }

                    placeholderView.LayoutParameters = textLayoutParams;

                    placeholderView.SetTextColor(Color.Gray);
                    placeholderView.SetTextSize(global::Android.Util.ComplexUnitType.Sp, (float)15);

                    layout.AddView(placeholderView);

                    binding.Layout = layout;
                    binding.PlaceholderView = placeholderView;

                    // Applies the tag's current state now, since property changes made before the
                    // row existed were dropped by TagReference_PropertyChanged.
                    foreach (var propertyName in listeningTagReferenceProperties)
                    {
                        TagReference_UpdateUI(binding, propertyName);
                    }
                }
                else
                {
                    // Not stored in the cache, so TextBrush and border changes can modify it in
                    // place for this row only.
                    var textDrawable = GetTextDrawable();

                    var textView = new Button(context);
                    // Unlimited lines and no ellipsis let long tag text wrap instead of being cut
                    // off.
                    textView.SetMaxLines(int.MaxValue);
                    textView.Ellipsize = null;

                    var textLayoutParams = ElementCache<LinearLayout.LayoutParams>.GetSharedElement("TextLayoutParams");

                    if (textLayoutParams == null)
                    {
                        textLayoutParams = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
                        textLayoutParams.Gravity = GravityFlags.NoGravity;
                        textLayoutParams.SetMargins(-1, 0, -1, 0);
                        textLayoutParams.Weight = 1000f;

                        ElementCache<LinearLayout.LayoutParams>.StoreSharedElement("TextLayoutParams", textLayoutParams);
                    }

                    textView.LayoutParameters = textLayoutParams;

                    // Horizontal padding is half the button's minimum height on each side; for a
                    // MinHeight of 96 px that gives 48 px left and right.
                    textView.SetPadding(textView.MinHeight / 2, 0, textView.MinHeight / 2, 0);
                    textView.SetMinHeight(textView.MinHeight);
                    textView.Background = textDrawable;
                    textView.SetTextColor(Color.White);
                    textView.SetTextSize(global::Android.Util.ComplexUnitType.Sp, (float)15);

                    layout.AddView(textView);

                    // Each text button gets its own TextClickListener, unlike the shared blacklist
                    // and delete listeners.
                    textView.SetOnClickListener((new TextClickListener())?.BindTo(this));

                    binding.Layout = layout;
                    binding.TextView = textView;
                    binding.TextDrawable = textDrawable;

                    foreach (var propertyName in listeningTagReferenceProperties)
                    {
                        // ButtonsAreVisible is among the replayed names, so a tag that already
                        // shows its buttons moves the shared buttons into this new row.
                        TagReference_UpdateUI(binding, propertyName);
                    }
                }

                return layout;
            }
            else if (binding != null)
            {
                // Row already built: the stored layout is returned as is.
                return binding.Layout;
            }
            else
            {
                // Items without a binding get a blank view.
                return UIHelper.GetBlankView(context);
            }
        }

        /// <summary>
        /// Reports zero rows once disposed or while unbound, so the ListView never calls GetView
        /// with a position into a missing collection.
        /// </summary>
        public override int Count
        {
            get
            {
                if (disposing || items == null)
                {
                    return 0;
                }

                return items.Count;
            }
        }
    }
}
