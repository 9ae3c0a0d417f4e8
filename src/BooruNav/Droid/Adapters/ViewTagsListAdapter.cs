/*
 * Feeds an Android ListView with one row per TagReference from an observable collection, building
 * each row once and keeping it in a per-tag Binding instead of recycling convertView. Bind must be
 * called before the list shows anything: it stores the activity, context, list and view model,
 * subscribes to collection changes and replays the current items as an Add, while Unbind and
 * Dispose undo this. Collection changes update the binding list, refresh the adapter and resize
 * the ListView, and property changes on a tag are routed to TagReference_UpdateUI to patch only
 * the affected view. A single blacklist button and a single delete button are shared through
 * ElementCache and moved into whichever row shows its buttons, and clicks are mapped back to a tag
 * to run the view model's commands.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Java.Lang;
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Models;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Binding;
using DalbeNia.Emvvm.Helpers;
using DalbeNia.Emvvm.Interfaces;
using DalbeNia.Helpers;
using DalbeNia.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Object = Java.Lang.Object;
using ObservableObject = DalbeNia.Emvvm.Base.ObservableObject;

namespace BooruNav.Droid.Adapters
{
    /// <summary>
    /// Fixes the name of the Java peer class that the Android runtime uses for this adapter.
    /// </summary>
    [Register("boorunav.Droid.Adapters.ViewTagsListAdapter")]
    internal class ViewTagsListAdapter : BaseAdapter, IBindable
    {
        // Not worth using an Infrastructure duet for.
        // (it likely uses too much memory)

        public ViewTagsListAdapter(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {

        }

        /// <summary>
        /// The adapter holds nothing until Bind supplies the collection and views, so Count stays 0
        /// before then.
        /// </summary>
        public ViewTagsListAdapter()
        {

        }

        /// <summary>
        /// The finalizer does no work; cleanup happens in Dispose.
        /// </summary>
        ~ViewTagsListAdapter()
        {

        }

        // Reference: https://stackoverflow.com/questions/34444971/xamarin-bindings-editable-objects-in-a-listview

        private Button blacklistView;
        /// <summary>
        /// Adapter-wide delete button, like blacklistView: one instance shared by all rows and also
        /// published in ElementCache under "deleteView".
        /// </summary>
        private Button deleteView;

        /// <summary>
        /// Set by Bind and cleared by Unbind; Count and GetView do not read it and check items and
        /// disposing instead.
        /// </summary>
        public bool IsBound { get; set; }
        /// <summary>
        /// Passed to the marshaller with each property-change update.
        /// </summary>
        private Activity activity;
        /// <summary>
        /// Used to create every row view and the shared buttons, so Bind must set it before GetView
        /// or the button getters run.
        /// </summary>
        private Context context;
        /// <summary>
        /// Only used to recompute the list height after each collection change.
        /// </summary>
        private ListView listView;
        /// <summary>
        /// Target of the blacklist, select and remove commands run by the click listeners.
        /// </summary>
        private BooruNav.ViewModels.ViewTagsViewModel viewModel;
        private ObservableCollection<TagReference> items;

        public void Bind(
            Activity activity, Context context, ListView listView,
            ObservableCollection<TagReference> items, BooruNav.ViewModels.ViewTagsViewModel viewModel)
        {
            IsBound = true;

            this.activity = activity;
            this.context = context;
            this.listView = listView;
            this.items = items;
            this.viewModel = viewModel;

            // Subscribe first, then replay the existing contents as one Add of the whole
            // collection, so that bindings exist for items already present when Bind runs.
            this.items.CollectionChanged += Items_CollectionChanged;
            Items_CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, items));
        }

        public void Unbind()
        {
            IsBound = false;
            // Guards against Unbind before any Bind. The Reset is raised through the normal
            // handler while items and listView are still set, so the bindings are updated and the
            // list refreshed before the fields below are cleared.
            if (items != null)
            {
                items.CollectionChanged -= Items_CollectionChanged;
                Items_CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }

            activity = null;
            context = null;
            listView = null;
            items = null;
            viewModel = null;
        }

        /// <summary>
        /// Set once Dispose starts. The handlers and GetView check it, so callbacks that arrive
        /// after disposal do nothing or return blank views, and Count reports 0.
        /// </summary>
        private bool disposing = false;
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // Flagged before Unbind so that the Reset it raises skips NotifyDataSetChanged and the
            // height update on a disposed adapter.
            this.disposing = true;
            Unbind();
            bindings = null;

            // Clears the shared cache entry before disposing the button, so a later adapter builds
            // a fresh button instead of fetching this disposed one.
            if (blacklistView != null) ElementCache<Button>.StoreSharedElement("blacklistView", null);
            GCHelper.DisposeAndSetNull(ref blacklistView);

            if (deleteView != null) ElementCache<Button>.StoreSharedElement("deleteView", null);
            GCHelper.DisposeAndSetNull(ref deleteView);
        }

        /// <summary>
        /// Per-tag record of the row views created for one TagReference; the list of these is the
        /// adapter's only map from tags to their views and from clicked views back to tags.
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

            /// <summary>
            /// The setter casts, so assigning any ObservableObject other than a TagReference or
            /// null throws InvalidCastException.
            /// </summary>
            public ObservableObject BoundItem { get => TagReference; set => TagReference = (TagReference)value; }
            public bool IsBound => BoundItem != null;

            /// <summary>
            /// Only the row's own views and text drawable are disposed; the buttons and their
            /// drawables come from the adapter's shared instances and cache, so they are just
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
            /// True when the views this tag's kind needs exist: the placeholder for a separator,
            /// otherwise both the layout and the text button. A binding with no tag is never
            /// usable.
            /// </summary>
            public bool CanBeUsed() => TagReference?.TagHighlight switch
            {
                null => false,
                TagHighlight.Separator => PlaceholderView != null,
                _ => TextView != null && Layout != null
            };

            /// <summary>
            /// True when GetView still has to build the row. For non-separators both Layout and
            /// TextView must be missing, so a half-built binding reports false here and also false
            /// in CanBeUsed.
            /// </summary>
            public bool NeedsView() => TagReference?.TagHighlight switch
            {
                null => false,
                TagHighlight.Separator => PlaceholderView == null,
                _ => Layout == null && TextView == null
            };

            /// <summary>
            /// Matches by reference against the tag and each view it holds; Layout and the
            /// drawables are not checked.
            /// </summary>
            public bool OwnsObject(object obj)
            {
                return TagReference == obj || BlacklistView == obj
                    || TextView == obj || DeleteView == obj || PlaceholderView == obj;
            }
        }

        // Reference: https://blog.xamarin.com/creating-a-better-user-experience-with-tag-entries/

        List<Binding> bindings = new List<Binding>();

        /// <summary>
        /// Runs for real collection changes and for the synthetic Add and Reset raised by Bind and
        /// Unbind. Bindings are updated before the disposing check so they stay in step with the
        /// collection even during Dispose; the adapter refresh and list resize only happen while
        /// the adapter is alive.
        /// </summary>
        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            BindingHelper.UpdateBindingsFor(items, e, bindings, TagReference_PropertyChanged);

            if (disposing) return;
            try
            {
                NotifyDataSetChanged();
            }
            catch (System.Exception)
            {
                // NotifyDataSetChanged seems to be not working often :/
            }
            // Resized after every change so the list's height follows the number of rows.
            PlatformUtils.UI.SetListViewHeightBasedOnItems(listView);
        }

        /// <summary>
        /// Properties that TagReference_UpdateUI reacts to and that GetView replays on a new row to
        /// set its initial state. The brush names are string literals, so the compiler does not
        /// catch a rename of those properties on TagReference. "FontWeight" is handled in
        /// TagReference_UpdateUI but is not replayed from here.
        /// </summary>
        readonly static string[] listeningTagReferenceProperties =
            new string[] { nameof(TagReference.CompositeText), nameof(TagReference.ButtonsAreVisible),
            "BlacklistBrush", "TextBrush",
            "DeleteBrush", "BorderBrush",
            nameof(TagReference.BorderThickness) };

        /// <summary>
        /// Finds the row by reference to the sender. Changes for tags whose row has not been built
        /// yet are dropped, which is harmless because GetView replays every listed property when it
        /// builds the row.
        /// </summary>
        private void TagReference_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (disposing) return;

            Binding binding = bindings.Find(x => x.TagReference == sender);
            // The view update is handed to Marshaller.MarshalTask along with the activity rather
            // than being applied here.
            if (binding != null && binding.CanBeUsed()) BooruNav.Services.Marshaller.MarshalTask(() => TagReference_UpdateUI(binding, e.PropertyName), activity);
        }

        /// <summary>
        /// Applies one property of the tag to its row. Separators only mirror CompositeText into
        /// the placeholder; other rows handle the text, the visibility of the side buttons, and
        /// each colour or border change.
        /// </summary>
        private void TagReference_UpdateUI(Binding binding, string propertyName)
        {
            if (disposing) return;

            switch (binding?.TagReference?.TagHighlight)
            {
                case null:
                    break;
                case TagHighlight.Separator:
                    if (propertyName == nameof(TagReference.CompositeText))
                    {
                        binding.PlaceholderView.Text = binding.TagReference.CompositeText;
                    }
                    break;
                default:
                    switch (propertyName)
                    {
                        case nameof(TagReference.CompositeText):
                        case "FontWeight":
                            binding.TextView.Text = binding.TagReference.CompositeText;
                            break;

                        case nameof(TagReference.ButtonsAreVisible):
                            if (binding.TagReference.ButtonsAreVisible)
                            {
                                // Create buttons, drawables, and insert them into the layout
                                binding.BlacklistView = GetBlacklistButton();
                                // Button backgrounds are requested with isButton set, so rows with
                                // the same colours and border can share one cached drawable. The
                                // brush cases below replace these drawables and never mutate them.
                                binding.BlacklistDrawable = GetDrawable(binding.TagReference.BlacklistColor, binding.TagReference.BorderThickness, binding.TagReference.BorderColor, true);
                                binding.BlacklistView.Background = binding.BlacklistDrawable;

                                binding.DeleteView = GetDeleteButton();
                                binding.DeleteDrawable = GetDrawable(binding.TagReference.DeleteColor, binding.TagReference.BorderThickness, binding.TagReference.BorderColor, true);
                                binding.DeleteView.Background = binding.DeleteDrawable;

                                // The blacklist and delete buttons are single shared instances, so
                                // showing them here first detaches them from whichever row held
                                // them. As a result, at most one row has them at a time.
                                if (binding.BlacklistView.Parent != null) ((LinearLayout)binding.BlacklistView.Parent).RemoveView(binding.BlacklistView);
                                if (binding.DeleteView.Parent != null) ((LinearLayout)binding.DeleteView.Parent).RemoveView(binding.DeleteView);

                                // A read-only tag still takes the buttons away from their previous
                                // row but does not add them, so no row shows them afterwards.
                                if (!binding.TagReference.IsReadOnly)
                                {
                                    // Index 0 puts the blacklist button to the left of the text
                                    // button; the delete button is appended on the right.
                                    binding.Layout.AddView(binding.BlacklistView, 0);
                                    binding.Layout.AddView(binding.DeleteView);
                                }
                            }
                            else
                            {
                                // Remove the buttons from the layout
                                if (binding.BlacklistView != null) binding.Layout.RemoveView(binding.BlacklistView);
                                if (binding.DeleteView != null) binding.Layout.RemoveView(binding.DeleteView);
                                // Clearing the references stops the click listeners and OwnsObject
                                // from matching this row against buttons that may now be shown in
                                // another row.
                                binding.BlacklistView = binding.DeleteView = null;
                                binding.BlacklistDrawable = binding.DeleteDrawable = null;
                            }
                            break;

                        case "BlacklistBrush":
                            if (binding.BlacklistView != null) binding.BlacklistView.Background = GetDrawable(binding.TagReference.BlacklistColor, binding.TagReference.BorderThickness, binding.TagReference.BorderColor, true);
                            break;

                        case "TextBrush":
                            // TextDrawable is mutated in place. It is created without isButton, so
                            // each row has its own instance and the colour change does not leak
                            // into other rows.
                            binding.TextDrawable.SetColor(binding.TagReference.TextColor);
                            break;

                        case "DeleteBrush":
                            if (binding.DeleteView != null) binding.DeleteView.Background = GetDrawable(binding.TagReference.DeleteColor, binding.TagReference.BorderThickness, binding.TagReference.BorderColor, true);
                            break;

                        case "BorderBrush":
                        // A border change rebuilds both button backgrounds and restrokes the text
                        // drawable, because all three use the tag's border colour and thickness.
                        case nameof(TagReference.BorderThickness):
                            if (binding.BlacklistView != null) binding.BlacklistView.Background = GetDrawable(binding.TagReference.BlacklistColor, binding.TagReference.BorderThickness, binding.TagReference.BorderColor, true);
                            binding.TextDrawable.SetStroke((int)binding.TagReference.BorderThickness, binding.TagReference.BorderColor);
                            if (binding.DeleteView != null) binding.DeleteView.Background = GetDrawable(binding.TagReference.DeleteColor, binding.TagReference.BorderThickness, binding.TagReference.BorderColor, true);
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns the position itself, not the tag; callers that need the TagReference must index
        /// items.
        /// </summary>
        public override Object GetItem(int position)
        {
            return position;
        }

        /// <summary>
        /// Ids are positions, so they change when items are inserted or removed ahead of a row.
        /// </summary>
        public override long GetItemId(int position)
        {
            return position;
        }

        /// <summary>
        /// Zero while unbound or disposing, so the ListView asks for no rows then.
        /// </summary>
        public override int Count => disposing || items == null ? 0 : items.Count;

        /// <summary>A Button showing a "-" that blacklists the tag.</summary>
        public Button GetBlacklistButton()
        {
            // Reuse order: this adapter's field, then the shared cache entry, and only then a new
            // button. For example, a second adapter whose field is null picks up the button the
            // first one cached.
            blacklistView ??= ElementCache<Button>.GetSharedElement("blacklistView");
            if (blacklistView == null)
            {
                // Needs the context set by Bind.
                blacklistView = new Button(context);
                LinearLayout.LayoutParams layoutParams = GetTagButtonLayoutParams(blacklistView);
                blacklistView.LayoutParameters = layoutParams;

                blacklistView.SetPadding(0, 0, 0, 0);
                blacklistView.Background = GetTextDrawable(true);
                blacklistView.SetTextColor(Color.White);
                blacklistView.SetTextSize(Android.Util.ComplexUnitType.Sp, 15);
                blacklistView.Text = "-";

                // One BlacklistClickListener is shared through the cache and bound to this
                // adapter; its OnClick finds the row from the clicked button.
                blacklistView.SetOnClickListener((ElementCache<BlacklistClickListener>.GetSharedElement() ?? ElementCache<BlacklistClickListener>.StoreSharedElement(new BlacklistClickListener()))?.BindTo(this));

                ElementCache<Button>.StoreSharedElement("blacklistView", blacklistView);
            }
            return blacklistView;
        }

        /// <summary>A Button showing a white X to show that the tag can be deleted.</summary>
        public Button GetDeleteButton()
        {
            // Same reuse order and construction as GetBlacklistButton, under the "deleteView" key
            // and with the delete listener.
            deleteView ??= ElementCache<Button>.GetSharedElement("deleteView");
            if (deleteView == null)
            {
                deleteView = new Button(context);
                LinearLayout.LayoutParams layoutParams = GetTagButtonLayoutParams(deleteView);
                deleteView.LayoutParameters = layoutParams;

                deleteView.SetPadding(0, 0, 0, 0);
                deleteView.Background = GetTextDrawable(true);
                deleteView.SetTextColor(Color.White);
                deleteView.SetTextSize(Android.Util.ComplexUnitType.Sp, 15);
                deleteView.Text = "X";

                deleteView.SetOnClickListener((ElementCache<DeleteClickListener>.GetSharedElement() ?? ElementCache<DeleteClickListener>.StoreSharedElement(new DeleteClickListener()))?.BindTo(this));

                ElementCache<Button>.StoreSharedElement("deleteView", deleteView);
            }
            return deleteView;
        }

        /// <summary>A LinearLayout.LayoutParams object that is used for the delete and blacklist buttons next to each tag.</summary>
        public LinearLayout.LayoutParams GetTagButtonLayoutParams(Android.Widget.Button tagButton)
        {
            // One LayoutParams object is cached and shared by both buttons in every row. The given
            // button's MinHeight sets the width only on the first call; later calls ignore the
            // argument.
            LinearLayout.LayoutParams returnValue = ElementCache<LinearLayout.LayoutParams>.GetSharedElement("tagButtonLayoutParams");
            if (returnValue == null)
            {
                // The width is tied to the button's minimum height. A weight of 1 against the text
                // button's 1000 leaves nearly all spare width to the text, for example 1000 of
                // every 1002 parts when both buttons are shown. The -1 left margin overlaps
                // neighbouring borders by one pixel.
                returnValue = new LinearLayout.LayoutParams(tagButton.MinHeight, ViewGroup.LayoutParams.MatchParent)
                {
                    Gravity = GravityFlags.NoGravity,
                    Weight = 1f
                };
                returnValue.SetMargins(-1, 0, 0, 0);
                ElementCache<LinearLayout.LayoutParams>.StoreSharedElement("tagButtonLayoutParams", returnValue);
            }
            return returnValue;
        }

        /// <summary>
        /// Returns a GradientDrawable with the given fill colour and border.
        /// </summary>
        public GradientDrawable GetDrawable(Color color, int borderThickness, Color borderColor, bool isButton = false)
        {
            GradientDrawable returnValue = null;
            if (isButton) ElementCache<GradientDrawable>.GetSharedElement(new { key = nameof(Binding.TextDrawable), color, borderThickness, borderColor });
            if (returnValue == null)
            {
                returnValue = new GradientDrawable();
                returnValue.SetColor(color);
                // SetStroke takes the width in pixels.
                returnValue.SetStroke((int)borderThickness, borderColor);

                // The cache key is an anonymous object. Anonymous types compare all their members
                // by value, so calls with the same colour, thickness and border colour produce
                // equal keys. Drawables made without isButton are never cached, which gives each
                // text button its own instance to mutate.
                if (isButton) ElementCache<GradientDrawable>.StoreSharedElement(new { key = nameof(Binding.TextDrawable), color, borderThickness, borderColor }, returnValue);
            }

            return returnValue;
        }

        /// <summary>
        /// Returns a GradientDrawable object with a transparent colour, a gray border and 2 as its border thickness.
        /// </summary>
        public GradientDrawable GetTextDrawable(bool isButton = false)
        {
            // Fully transparent fill, so only the 2-pixel gray outline is visible.
            return GetDrawable(Color.Argb(0, 0, 0, 0), 2, Color.Gray, isButton);
        }

        /// <summary>
        /// convertView is never used: each tag's row is built once, stored in its Binding, and
        /// returned again on later calls for that tag.
        /// </summary>
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            if (disposing) return UIHelper.GetBlankView(context);

            // position indexes items directly, so this relies on Count having matched items.Count
            // when the ListView asked.
            TagReference tagReference = items[position];
            Binding binding;
            binding = bindings.Find(x => x.TagReference == tagReference);
            // A row is built only when a binding exists and still lacks its views. An existing row
            // is returned unchanged below, and a tag with no binding gets a blank view.
            if (binding != null && binding.NeedsView())
            {
                LinearLayout layout = new LinearLayout(context);
                layout.LayoutParameters = ElementCache<AbsListView.LayoutParams>.GetSharedElement("tagLayout.LayoutParameters") ?? ElementCache<AbsListView.LayoutParams>.StoreSharedElement("tagLayout.LayoutParameters", new AbsListView.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent));
                // Padding is in pixels: 10 above and 10 below each row.
                layout.SetPadding(0, 10, 0, 10);
                layout.Orientation = Orientation.Horizontal;

                if (binding.TagReference.TagHighlight == TagHighlight.Separator)
                {
                    TextView textView = new TextView(context);
                    textView.SetTextSize(Android.Util.ComplexUnitType.Sp, 15);

                    // Both branches share the "TextLayoutParams" entry, so whichever kind of row
                    // is built first creates it. The weight of 1000 against the side buttons' 1
                    // lets the text take almost all spare width, and -1 margins on both sides
                    // overlap neighbouring borders.
                    LinearLayout.LayoutParams layoutParams = ElementCache<LinearLayout.LayoutParams>.GetSharedElement("TextLayoutParams");
                    if (layoutParams == null)
                    {
                        layoutParams = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent)
                        {
                            Gravity = GravityFlags.NoGravity,
                            Weight = 1000
                        };
                        layoutParams.SetMargins(-1, 0, -1, 0);
                        ElementCache<LinearLayout.LayoutParams>.StoreSharedElement("TextLayoutParams", layoutParams);
                    }
                    textView.LayoutParameters = layoutParams;

                    textView.SetTextColor(Color.Gray);
                    textView.SetTextSize(Android.Util.ComplexUnitType.Sp, 15);
                    layout.AddView(textView);

                    binding.Layout = layout;
                    binding.PlaceholderView = textView;
                    // Replays every listened property so the new row gets its current text. For
                    // non-separators this also sets up the buttons and colours, because changes
                    // raised before the row existed were dropped.
                    foreach (var i in listeningTagReferenceProperties)
                    {
                        TagReference_UpdateUI(binding, i);
                    }
                }
                else
                {
                    GradientDrawable drawable = GetTextDrawable();

                    Button button = new Button(context);
                    // Unlimited lines and no ellipsizing let long tag text wrap instead of being
                    // cut off.
                    button.SetMaxLines(int.MaxValue);
                    button.Ellipsize = default;

                    LinearLayout.LayoutParams layoutParams = ElementCache<LinearLayout.LayoutParams>.GetSharedElement("TextLayoutParams");
                    if (layoutParams == null)
                    {
                        layoutParams = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent)
                        {
                            Gravity = GravityFlags.NoGravity,
                            Weight = 1000
                        };
                        layoutParams.SetMargins(-1, 0, -1, 0);
                        ElementCache<LinearLayout.LayoutParams>.StoreSharedElement("TextLayoutParams", layoutParams);
                    }
                    button.LayoutParameters = layoutParams;

                    // Horizontal padding is half the minimum height, for example 48 pixels on each
                    // side when MinHeight is 96.
                    button.SetPadding(button.MinHeight / 2, 0, button.MinHeight / 2, 0);
                    button.SetMinHeight(button.MinHeight);
                    button.Background = drawable;
                    button.SetTextColor(Color.White);
                    button.SetTextSize(Android.Util.ComplexUnitType.Sp, 15);
                    layout.AddView(button);

                    // Unlike the side buttons, each text button gets its own TextClickListener
                    // instead of a cached one.
                    button.SetOnClickListener(new TextClickListener().BindTo(this));

                    binding.Layout = layout;
                    binding.TextView = button;
                    binding.TextDrawable = drawable;
                    foreach (var i in listeningTagReferenceProperties)
                    {
                        TagReference_UpdateUI(binding, i);
                    }
                }
                return layout;
            }
            return binding != null ? binding.Layout : /* Fail-safe */ UIHelper.GetBlankView(context);
        }

        /// <summary>
        /// The listeners need named Java peer classes because Android calls OnClick through Java.
        /// </summary>
        [Register("boorunav.Droid.Adapters.ViewTagsListAdapter_BlacklistClickListener")]
        public class BlacklistClickListener : JavaSimpleBinder<ViewTagsListAdapter, BlacklistClickListener>, View.IOnClickListener
        {
            public BlacklistClickListener() : base()
            {

            }

            public BlacklistClickListener(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
            {

            }

            /// <summary>
            /// Finds the row whose BlacklistView is the clicked button and runs BlacklistTagCommand
            /// for its tag, but only when the row is usable and the command allows it. A click on a
            /// button that no row claims does nothing.
            /// </summary>
            public void OnClick(View v)
            {
                var binder = boundItem;
                Binding binding = binder.bindings.Find(x => x.BlacklistView == (Button)v);
                if (binding != null && binding.CanBeUsed() && binder.viewModel.BlacklistTagCommand.CanExecute(binding.TagReference))
                {
                    binder.viewModel.BlacklistTagCommand.Execute(binding.TagReference);
                }
            }
        }
        [Register("boorunav.Droid.Adapters.ViewTagsListAdapter_TextClickListener")]
        public class TextClickListener : JavaSimpleBinder<ViewTagsListAdapter, TextClickListener>, View.IOnClickListener
        {
            public TextClickListener() : base()
            {

            }

            public TextClickListener(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
            {

            }

            /// <summary>
            /// Same lookup through TextView, but runs SelectTagCommand.
            /// </summary>
            public void OnClick(View v)
            {
                var binder = boundItem;
                Binding binding = binder.bindings.Find(x => x.TextView == (Button)v);
                if (binding != null && binding.CanBeUsed() && binder.viewModel.SelectTagCommand.CanExecute(binding.TagReference))
                {
                    binder.viewModel.SelectTagCommand.Execute(binding.TagReference);
                }
            }
        }
        [Register("boorunav.Droid.Adapters.ViewTagsListAdapter_DeleteClickListener")]
        public class DeleteClickListener : JavaSimpleBinder<ViewTagsListAdapter, DeleteClickListener>, View.IOnClickListener
        {
            public DeleteClickListener() : base()
            {

            }

            public DeleteClickListener(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
            {

            }

            /// <summary>
            /// Same lookup through DeleteView, but runs RemoveTagCommand.
            /// </summary>
            public void OnClick(View v)
            {
                var binder = boundItem;
                Binding binding = binder.bindings.Find(x => x.DeleteView == (Button)v);
                if (binding != null && binding.CanBeUsed() && binder.viewModel.RemoveTagCommand.CanExecute(binding.TagReference))
                {
                    binder.viewModel.RemoveTagCommand.Execute(binding.TagReference);
                }
            }
        }
    }
}
