/*
 * Shows an observable collection of tag references as RecyclerView rows and keeps each row in step
 * with its tag's property changes. Each row is a horizontal layout holding a tag text button. Bind
 * attaches the adapter to the activity, the list and the view model. It routes collection changes
 * and per-tag PropertyChanged events into TagReference_UpdateUI, which restyles whichever holder
 * currently shows that tag, and OnBindViewHolder replays every watched property when a row is
 * bound. The blacklist and delete buttons are single adapter-wide instances that move between
 * rows, and three nested click listeners map a clicked view back to its holder's tag to run a view
 * model command.
 */
using Android.App;
using Android.Content;
using Android.Util;
using Android.Views.Animations;
using Android.Widget;
using BooruNav.Droid.Adapters.Holders;
using BooruNav.Helpers;
using BooruNav.Interfaces;
using BooruNav.Services;
using BooruNav.ViewModels;
using DalbeNia.Booru;
using DalbeNia.Booru.Models;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Binding;
using DalbeNia.Emvvm.Helpers;
using DalbeNia.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

using Android.Views;
using AndroidX.RecyclerView.Widget;
using Android.Graphics;
using Java.Lang;
using Android.Text;
using Android.Graphics.Drawables;
using Android.Telecom;
using Android.Hardware.Lights;
using static AndroidX.RecyclerView.Widget.RecyclerView;
using Java.Interop;

namespace BooruNav.Droid.Adapters
{
    /// <summary>
    /// Registers the class under a fixed Java name so the Android runtime can create and find the
    /// peer type.
    /// </summary>
    [Android.Runtime.Register("boorunav.Droid.Adapters.ViewTagsListAdapterV2")]
    class ViewTagsListAdapterV2 : RecyclerView.Adapter
    {
        /// <summary>
        /// These property names are replayed for every row in OnBindViewHolder, so a recycled
        /// holder picks up the new tag's full state, including FontWeight.
        /// </summary>
        private static readonly string[] listeningTagReferenceProperties =
            new string[] { "CompositeText", "FontWeight", "ButtonsAreVisible", "BlacklistBrush", "TextBrush", "DeleteBrush", "BorderBrush", "BorderThickness" };

        /// <summary>
        /// There is one blacklist button and one delete button per adapter. TagReference_UpdateUI
        /// detaches them from any earlier row before adding them, so they appear in only one row at
        /// a time.
        /// </summary>
        private Button
            blacklistView,
            deleteView;

        /// <summary>
        /// Passed to Marshaller.MarshalTask with every UI update raised by a tag property change.
        /// </summary>
        private Activity activity;

        /// <summary>
        /// Used to construct every view this adapter creates, so Bind must set it before rows or
        /// buttons are built.
        /// </summary>
        private Context context;

        private RecyclerView recyclerView;

        /// <summary>
        /// Supplies the select, blacklist and remove commands run by the click listeners.
        /// </summary>
        private ViewTagsViewModel viewModel;

        // Adapter
        private ObservableCollection<TagReference> items;

        /// <summary>
        /// Holds every holder created by OnCreateViewHolder. Property events and clicks find their
        /// row by searching this list for a matching tag or view, so a holder missing from it never
        /// updates or reacts.
        /// </summary>
        private List<Binding> bindings = new List<Binding>();

        /// <summary>
        /// Used by the Android runtime to wrap an existing Java object; every field stays unset
        /// until Bind.
        /// </summary>
        public ViewTagsListAdapterV2(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer)
            : base(javaReference, transfer)
        {
        }

        public ViewTagsListAdapterV2()
        {
        }

        /// <summary>
        /// Must run before the RecyclerView asks for rows, because ItemCount reads the collection
        /// and OnCreateViewHolder reads the context set here.
        /// </summary>
        public void Bind(Activity activity, Context context, RecyclerView recyclerView, ObservableCollection<TagReference> items, ViewTagsViewModel viewModel)
        {
            this.activity = activity;
            this.context = context;
            this.recyclerView = recyclerView;
            this.items = items;
            this.viewModel = viewModel;

            this.items.CollectionChanged += Items_CollectionChanged;
            // Items already in the collection never raise CollectionChanged. A synthetic Add
            // carrying the whole list sends them through the same path as new items and triggers
            // the first refresh.
            Items_CollectionChanged(default(object), new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, items));
        }

        public void Unbind()
        {
            // Guards repeated calls, such as Dispose after an explicit Unbind, because items is
            // cleared at the end.
            if (items is object)
            {
                // Disposing each holder releases its text view, layout and text drawable.
                foreach (Binding b in bindings)
                    b.Dispose();

                items.CollectionChanged -= Items_CollectionChanged;
                // The whole list is reported as removed through the same handler used for real
                // changes, which also refreshes the view. Because the adapter unsubscribes first,
                // no later collection events reach it.
                Items_CollectionChanged(default(object), new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, this.items));
            }

            // After this the adapter no longer holds the activity, context, view, list or view
            // model.
            activity = default(Activity);
            context = default(Context);
            recyclerView = default(RecyclerView);
            items = default(ObservableCollection<TagReference>);
            viewModel = default(ViewTagsViewModel);
        }

        /// <summary>
        /// Unbind runs first so that handlers come off before the views they update are disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            Unbind();

            // The shared cache entry is overwritten with null before disposal. A later
            // GetBlacklistButton call then finds default and builds a new button instead of
            // receiving this disposed one.
            if (blacklistView is object) ElementCache<Button>.StoreSharedElement("blacklistView", default);
            blacklistView?.Dispose();

            if (deleteView is object) ElementCache<Button>.StoreSharedElement("deleteView", default);
            deleteView?.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// Runs for real collection changes and for the synthetic Add and Remove raised by Bind and
        /// Unbind.
        /// </summary>
        void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Bind all new items added to the items list
            BindingHelper.AddPropertyChangedEventHandlersFor<TagReference>(e, TagReference_PropertyChanged);

                // Any exception thrown by the refresh is swallowed, so the collection change that
                // raised this handler still completes.
                try
                {
                    NotifyDataSetChanged();
                }
                catch (System.Exception)
                {
                }
        }

        /// <summary>
        /// Handles TagReference PropertyChanged event.
        /// This event handler needs to be outside of the 
        /// other one because destroyed tag referneces still
        /// need to be unbound.
        /// </summary>
        void TagReference_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Grab bound TagReference
            TagReference thisTagReference = (TagReference)sender;
            // A tag shown by no holder, or detached from its old holder in OnBindViewHolder, finds
            // no binding and its change is dropped. The next OnBindViewHolder for that tag replays
            // its full state anyway.
            Binding thisBinding = bindings.Find(x => x.TagReference == thisTagReference);

            if (thisBinding is object)
                Marshaller.MarshalTask(() => TagReference_UpdateUI(thisBinding, e.PropertyName), activity);
        }

        /// <summary>
        /// Applies one property change to one holder, and property names not listed in the switch
        /// are ignored. OnBindViewHolder also calls it directly for each name in
        /// listeningTagReferenceProperties.
        /// </summary>
        void TagReference_UpdateUI(Binding binding, string propertyName)
        {
            switch (propertyName)
            {
                case nameof(TagReference.CompositeText):
                    ((TextView)binding.TextView).Text = binding.TagReference.CompositeText;
                    break;

                case nameof(TagReference.FontWeight):
                    // Only the Normal and Bold weights are mapped, keeping the current typeface
                    // family; any other weight leaves the style unchanged.
                    if (binding.TagReference.FontWeight == (int)FontWeight.Normal)
                        ((TextView)binding.TextView).SetTypeface(((TextView)binding.TextView).Typeface, TypefaceStyle.Normal);
                    else if (binding.TagReference.FontWeight == (int)FontWeight.Bold)
                        ((TextView)binding.TextView).SetTypeface(((TextView)binding.TextView).Typeface, TypefaceStyle.Bold);
                    break;

                case nameof(TagReference.ButtonsAreVisible):
                    // Showing the buttons fetches the adapter's single blacklist and delete
                    // buttons and gives each a fresh background built from the tag's colour,
                    // border thickness and border colour.
                    if (binding.TagReference.ButtonsAreVisible)
                    {
                        binding.BlacklistView = GetBlacklistButton();
                        binding.BlacklistDrawable = GetDrawable(binding.TagReference.BlacklistColor, binding.TagReference.BorderThickness, binding.TagReference.BorderColor, true);
                        ((View)binding.BlacklistView).Background = binding.BlacklistDrawable;

                        binding.DeleteView = GetDeleteButton();
                        binding.DeleteDrawable = GetDrawable(binding.TagReference.DeleteColor, binding.TagReference.BorderThickness, binding.TagReference.BorderColor, true);
                        ((View)binding.DeleteView).Background = binding.DeleteDrawable;

                        // A view may have only one parent, so each button is first removed from
                        // whichever row held it. Showing buttons on tag B therefore takes them
                        // away from tag A's row. The blacklist button then goes at index 0, left
                        // of the text, and the delete button is appended at the right end.
                        if (((View)binding.BlacklistView).Parent is object) ((ViewGroup)((View)binding.BlacklistView).Parent).RemoveView((View)binding.BlacklistView);
                        if (((View)binding.DeleteView).Parent is object) ((ViewGroup)((View)binding.DeleteView).Parent).RemoveView((View)binding.DeleteView);

                        ((ViewGroup)binding.Layout).AddView((View)binding.BlacklistView, 0);
                        ((ViewGroup)binding.Layout).AddView((View)binding.DeleteView);
                    }
                    else
                    {
                        // Null-conditional access covers rows whose buttons were never shown,
                        // where both views are still null.
                        if (((View)binding.BlacklistView)?.Parent is object) ((ViewGroup)((View)binding.BlacklistView).Parent).RemoveView((View)binding.BlacklistView);
                        if (((View)binding.DeleteView)?.Parent is object) ((ViewGroup)((View)binding.DeleteView).Parent).RemoveView((View)binding.DeleteView);

                        // Clearing the references stops this holder's brush and border cases from
                        // restyling buttons that now sit in another row. It also stops click
                        // lookups from matching this holder.
                        binding.BlacklistView = binding.DeleteView = default;
                        binding.BlacklistDrawable = binding.DeleteDrawable = default;
                    }
                    break;

                case nameof(TagReference.BlacklistBrush):
                    // A brush change only restyles a button currently attached to this holder.
                    if (binding.BlacklistView is object)
                        ((View)binding.BlacklistView).Background = GetDrawable(binding.TagReference.BlacklistColor, binding.TagReference.BorderThickness, binding.TagReference.BorderColor, true);
                    break;

                case nameof(TagReference.TextBrush):
                    // Recolours this row's own text drawable in place. GetTextDrawable(false)
                    // builds a new drawable per row, so other rows keep their colour.
                    binding.TextDrawable.SetColor(binding.TagReference.TextColor);
                    break;

                case nameof(TagReference.DeleteBrush):
                    if (binding.DeleteView is object)
                        ((View)binding.DeleteView).Background = GetDrawable(binding.TagReference.DeleteColor, binding.TagReference.BorderThickness, binding.TagReference.BorderColor, true);
                    break;

                // Border width and colour affect all three parts of the row, so both names share
                // one case. It restyles the text drawable and any attached buttons.
                case nameof(TagReference.BorderBrush):
                case nameof(TagReference.BorderThickness):
                    if (binding.BlacklistView is object)
                        ((View)binding.BlacklistView).Background = GetDrawable(binding.TagReference.BlacklistColor, binding.TagReference.BorderThickness, binding.TagReference.BorderColor, true);

                    binding.TextDrawable.SetStroke(binding.TagReference.BorderThickness, binding.TagReference.BorderColor);

                    if (binding.DeleteView is object)
                        ((View)binding.DeleteView).Background = GetDrawable(binding.TagReference.DeleteColor, binding.TagReference.BorderThickness, binding.TagReference.BorderColor, true);

                    break;
            }
        }

        /// <summary>
        /// Reads the live collection, so the count reflects changes even before
        /// NotifyDataSetChanged runs.
        /// </summary>
        public override int ItemCount => items.Count;

        /// <summary>
        /// RecyclerView calls this for new holders and when reusing a holder for another position.
        /// The cast below holds because OnCreateViewHolder only creates Binding holders.
        /// </summary>
        public override void OnBindViewHolder(ViewHolder holder, int position)
        {
            // Assert binding exists, .BindViewHolder will only get called
            // once for new and once for recyled holding items, no vc memory leaks hopefully!

            // Attempt to bind
            Binding binding = (Binding)holder;
            // Any other holder still referencing this tag is detached, so property events reach
            // only the row that now shows it.
            foreach (Binding other in bindings)
                if (other != binding && other.TagReference == items[position])
                    other.TagReference = default;
            // Example: tag T moves from holder A to holder B. A's TagReference was cleared above,
            // so T's later PropertyChanged events reach only B.
            binding.BoundItem = items[position];

            foreach (string prop in listeningTagReferenceProperties)
                // Simulate PropertyChanged event call
                TagReference_UpdateUI(binding, prop);
        }


        /// <summary>
        /// Returns the adapter's blacklist button. It takes the button from the field, then from
        /// the shared cache, and builds a new one only when both are empty.
        /// </summary>
        public Button GetBlacklistButton()
        {
            blacklistView ??= ElementCache<Button>.GetSharedElement("blacklistView");

            if (blacklistView == default)
            {
                #region View Configuration
                // Depends on the context set by Bind.
                blacklistView = new Button(context);

                // Configure quick access button views.
                LinearLayout.LayoutParams layoutParameters = GetTagButtonLayoutParams(blacklistView);

                blacklistView.LayoutParameters = layoutParameters;

                blacklistView.SetPadding(0, 0, 0, 0);
                // This transparent, gray-bordered background is replaced by a per-tag drawable
                // when TagReference_UpdateUI shows the button.
                blacklistView.Background = GetTextDrawable(true);

                // Blacklist specific properties.
                blacklistView.SetTextColor(Color.White);
                blacklistView.SetTextSize(ComplexUnitType.Sp, 15);
                blacklistView.Text = "-";
                #endregion

                // One shared BlacklistClickListener serves the button. It is handed this adapter
                // through BindTo, and its OnClick reads the adapter back as boundItem to search
                // this adapter's holders.
                blacklistView.SetOnClickListener((ElementCache<BlacklistClickListener>.GetSharedElement() ?? ElementCache<BlacklistClickListener>.StoreSharedElement(new BlacklistClickListener()))?.BindTo(this));
                // Storing the button under a fixed key lets later lookups reuse it instead of
                // building another.
                ElementCache<Button>.StoreSharedElement("blacklistView", blacklistView);
            }

            return blacklistView;
        }

        public Button GetDeleteButton()
        {
            // Uses the same lookup order as GetBlacklistButton: the field, then the shared cache,
            // then a new button whose text is "X".
            deleteView ??= ElementCache<Button>.GetSharedElement("deleteView");

            if (deleteView == default)
            {
                #region View Configuration
                deleteView = new Button(context);

                // Configure quick access button views.
                LinearLayout.LayoutParams layoutParameters = GetTagButtonLayoutParams(deleteView);

                deleteView.LayoutParameters = layoutParameters;

                deleteView.SetPadding(0, 0, 0, 0);
                deleteView.Background = GetTextDrawable(true);

                // Delete specific properties.
                deleteView.SetTextColor(Color.White);
                deleteView.SetTextSize(ComplexUnitType.Sp, 15);
                deleteView.Text = "X";
                #endregion
                
                // The delete listener is shared and bound to this adapter in the same way as the
                // blacklist listener.
                deleteView.SetOnClickListener((ElementCache<DeleteClickListener>.GetSharedElement() ?? ElementCache<DeleteClickListener>.StoreSharedElement(new DeleteClickListener()))?.BindTo(this));
                ElementCache<Button>.StoreSharedElement("deleteView", deleteView);
            }

            return deleteView;
        }

        /// <summary>
        /// The parameters are built once and cached, so both buttons share one instance. Its width
        /// comes from the MinHeight of the first button passed in.
        /// </summary>
        public LinearLayout.LayoutParams GetTagButtonLayoutParams(Button tagButton)
        {
            var layoutParameters = ElementCache<LinearLayout.LayoutParams>.GetSharedElement("tagButtonLayoutParams");

            if (layoutParameters == default)
            {
                // Width equals the button's minimum height, and height fills the row.
                layoutParameters = new LinearLayout.LayoutParams(tagButton.MinHeight, ViewGroup.LayoutParams.MatchParent);
                layoutParameters.Gravity = GravityFlags.NoGravity;
                // The -1 left margin shifts each button one pixel onto its left neighbour.
                layoutParameters.SetMargins(-1, 0, 0, 0);
                // A weight of 1 against the text's 1000 splits spare width in that ratio. With
                // 1002 spare pixels across the text and both buttons, the text takes 1000 and each
                // button takes 1.
                layoutParameters.Weight = 1;

                ElementCache<LinearLayout.LayoutParams>.StoreSharedElement("tagButtonLayoutParams", layoutParameters);
            }

            return layoutParameters;
        }

        /// <summary>
        /// Creates a gradient drawable with the given fill and stroke. For buttons it is also
        /// recorded in the shared cache under a key that combines a fixed label with the colour,
        /// thickness and border colour.
        /// </summary>
        public GradientDrawable GetDrawable(Color color, int borderThickness, Color borderColor, bool isButton = false)
        {
            GradientDrawable drawable = default;

            if (isButton)
                ElementCache<GradientDrawable>.GetSharedElement((text: "TextDrawable", color: color, borderThickness: borderThickness, borderColor: borderColor));

            if (drawable == default)
            {
                drawable = new GradientDrawable();
                drawable.SetColor(color);
                // The stroke width is in pixels.
                drawable.SetStroke(borderThickness, borderColor);

                if (isButton)
                    ElementCache<GradientDrawable>.StoreSharedElement((text: "TextDrawable", color: color, borderThickness: borderThickness, borderColor: borderColor), drawable);
            }

            return drawable;
        }

        public GradientDrawable GetTextDrawable(bool isButton = false)
        {
            // A fully transparent fill (alpha 0) with a 2-pixel gray stroke, so only the outline
            // shows.
            return GetDrawable(Color.Argb(0, 0, 0, 0), 2, Color.Gray, isButton);
        }

        /// <summary>
        /// Builds one row: a horizontal LinearLayout with 10-pixel top and bottom padding that
        /// holds the tag text button. The blacklist and delete buttons are added later by
        /// TagReference_UpdateUI.
        /// </summary>
        public override ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            LinearLayout tagLayout = new LinearLayout(context);
            // One AbsListView.LayoutParams instance, cached under a fixed key, is shared by every
            // row layout.
            tagLayout.LayoutParameters = ElementCache<AbsListView.LayoutParams>.GetSharedElement("tagLayout.LayoutParameters") ?? ElementCache<AbsListView.LayoutParams>.StoreSharedElement("tagLayout.LayoutParameters", new AbsListView.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent));

            tagLayout.SetPadding(0, 10, 0, 10);
            tagLayout.Orientation = Orientation.Horizontal;

            #region Button Configuration
            // Passing isButton false gives each row its own drawable, which TextBrush and border
            // changes later mutate in place.
            GradientDrawable textDrawable = GetTextDrawable(false);

            Button text = new Button(context);
            
            // Allow infinite lines
            text.SetMaxLines(int.MaxValue);
            // Together with unlimited lines, a null ellipsize lets long tags wrap instead of being
            // cut off.
            text.Ellipsize = null;

            // Tag text specific settings
            LinearLayout.LayoutParams layoutParameters = ElementCache<LinearLayout.LayoutParams>.GetSharedElement("TextLayoutParams");

            if (layoutParameters == default)
            {
                layoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent ,ViewGroup.LayoutParams.WrapContent);
                layoutParameters.Gravity = GravityFlags.NoGravity;
                // Margins of -1 on both sides overlap the text's border with each neighbouring
                // button's by one pixel.
                layoutParameters.SetMargins(-1, 0, -1, 0);
                layoutParameters.Weight = 1000;

                ElementCache<LinearLayout.LayoutParams>.StoreSharedElement("TextLayoutParams", layoutParameters);
            }

            text.LayoutParameters = layoutParameters;

            // Horizontal padding totals the button's minimum height, half on each side, and
            // vertical padding is removed.
            text.SetPadding(text.MinHeight / 2, 0, text.MinHeight / 2, 0);
            text.SetMinHeight(text.MinHeight);
            text.Background = textDrawable;

            text.SetTextColor(Color.White);
            text.SetTextSize(ComplexUnitType.Sp, 15);

            // Add button views to the holder.
            tagLayout.AddView(text);
            #endregion

            // Unlike the buttons, each row's text gets its own listener instance.
            text.SetOnClickListener(new TextClickListener().BindTo(this));

            // The holder keeps the layout, text view and drawable so that TagReference_UpdateUI
            // can restyle them later.
            Binding holder = new Binding(
                layout: tagLayout,
                TextView: text,
                TextDrawable: textDrawable);

            // Registering the holder is what lets property events and clicks find it.
            bindings.Add(holder);

            return holder;
        }

        #region Booru Binding
        /// <summary>
        /// Registered Java peer for the blacklist button's click handler.
        /// </summary>
        [Android.Runtime.Register("boorunav.Droid.Adapters.ViewTagsListAdapterV2_BlacklistClickListener")]
        public class BlacklistClickListener : JavaSimpleBinder<ViewTagsListAdapterV2, BlacklistClickListener>, View.IOnClickListener
        {
            public BlacklistClickListener()
            : base()
            {
            }

            public BlacklistClickListener(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer)
                : base(javaReference, transfer)
            {
            }

            public void OnClick(View v)
            {
                // boundItem is the adapter handed over through BindTo.
                ViewTagsListAdapterV2 thisAdapter = boundItem; // Work around for Object dispose exception. Maybe it's a false positive.
                // The clicked view is matched against each holder's blacklist button, and the
                // first holder holding it supplies the tag.
                Binding thisBinding = thisAdapter.bindings.Find(x => x.BlacklistView == (Button)v);

                // Nothing runs when no holder matches. Otherwise the command runs only when its
                // CanExecute accepts the tag.
                if (thisBinding is object)
                    if (thisAdapter.viewModel.BlacklistTagCommand.CanExecute(thisBinding.TagReference))
                        thisAdapter.viewModel.BlacklistTagCommand.Execute(thisBinding.TagReference);
            }
        }

        [Android.Runtime.Register("boorunav.Droid.Adapters.ViewTagsListAdapterV2_TextClickListener")]
        public class TextClickListener : JavaSimpleBinder<ViewTagsListAdapterV2, TextClickListener>, View.IOnClickListener
        {
            public TextClickListener()
            : base()
            {
            }

            public TextClickListener(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer)
                : base(javaReference, transfer)
            {
            }

            public void OnClick(View v)
            {
                // The row's text view identifies the holder, and SelectTagCommand receives its tag
                // when CanExecute allows it.
                ViewTagsListAdapterV2 thisAdapter = boundItem; // Work around for Object dispose exception. Maybe it's a false positive.
                Binding thisBinding = thisAdapter.bindings.Find(x => x.TextView == (Button)v);

                if (thisBinding is object)
                    if (thisAdapter.viewModel.SelectTagCommand.CanExecute(thisBinding.TagReference))
                        thisAdapter.viewModel.SelectTagCommand.Execute(thisBinding.TagReference);
            }
        }

        [Android.Runtime.Register("boorunav.Droid.Adapters.ViewTagsListAdapterV2_DeleteClickListener")]
        public class DeleteClickListener : JavaSimpleBinder<ViewTagsListAdapterV2, DeleteClickListener>, View.IOnClickListener
        {
            public DeleteClickListener()
            : base()
            {
            }

            public DeleteClickListener(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer)
                : base(javaReference, transfer)
            {
            }

            public void OnClick(View v)
            {
                ViewTagsListAdapterV2 thisAdapter = boundItem; // Work around for Object dispose exception. Maybe it's a false positive.
                // The delete button identifies the holder, and RemoveTagCommand receives its tag
                // when CanExecute allows it.
                Binding thisBinding = thisAdapter.bindings.Find(x => x.DeleteView == (Button)v);

                if (thisBinding is object)
                    if (thisAdapter.viewModel.RemoveTagCommand.CanExecute(thisBinding.TagReference))
                        thisAdapter.viewModel.RemoveTagCommand.Execute(thisBinding.TagReference);
            }
        }

        /// <summary>
        /// Row holder that pairs one TagReference with the views and drawables showing it.
        /// </summary>
        [Android.Runtime.Register("boorunav.Droid.Adapters.ViewTagsListAdapterV2_Binding")]
        public class Binding : ViewHolder, DalbeNia.Emvvm.Interfaces.IBinding
        {
            /// <summary>
            /// OnBindViewHolder clears this when another holder takes over the same tag, which cuts
            /// this holder off from the tag's property events.
            /// </summary>
            public TagReference TagReference;

            public ObservableObject BoundItem
            {
                get => TagReference;
                // Assigning a non-null value that is not a TagReference throws
                // InvalidCastException.
                set => TagReference = (TagReference)value;
            }

            /// <summary>
            /// Becomes false once the holder is detached from its tag or disposed.
            /// </summary>
            public bool IsBound => BoundItem is object;

            public GradientDrawable BlacklistDrawable { get; set; }
            public GradientDrawable TextDrawable { get; set; }
            public GradientDrawable DeleteDrawable { get; set; }

            public Button BlacklistView { get; set; }
            public Button DeleteView { get; set; }
            public Button TextView { get; set; }
            public LinearLayout Layout { get; set; }

            public Binding(LinearLayout layout, Button TextView, GradientDrawable TextDrawable)
                : base(layout)
            {
                Layout = layout; this.TextView = TextView; this.TextDrawable = TextDrawable;
            }

            /// <summary>
            /// Only the row's own text view, layout and text drawable are disposed. The blacklist
            /// and delete buttons are adapter-wide and disposed by the adapter, so they and their
            /// drawables are only dereferenced here.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                TextView?.Dispose(); Layout?.Dispose(); TextDrawable?.Dispose();
                TagReference = default;
                BlacklistView = DeleteView = TextView = default;
                Layout = default;
                BlacklistDrawable = TextDrawable = DeleteDrawable = default;
                base.Dispose(disposing);
            }

            /// <summary>
            /// Compares by reference against the tag, the two buttons and the layout; the text view
            /// is not checked.
            /// </summary>
            public bool OwnsObject(object obj)
            {
                return BoundItem == obj || BlacklistView == obj || DeleteView == obj || Layout == obj;
            }
        }
        #endregion
    }
}
