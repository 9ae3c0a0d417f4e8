/*
 * Supplies tag suggestions to an Android dropdown and builds each row in code as a coloured marker
 * followed by the tag text. After BindTo, a nested CollectionBinder owns the items, bindings,
 * activity, context and view model, and the adapter reads them through forwarding properties. When
 * the item collection changes, the binder rebuilds the bindings under locks on items and then
 * bindings. It publishes a new count only when bindings and items agree, so GetView is not asked
 * for a position that lacks a binding. Filtering goes through TagReferencesFilter, and Dispose
 * unbinds before releasing the Java peer.
 */
using Android.Content;
using Android.Graphics;
using Android.Widget;
using BooruNav.Droid.Binders;
using BooruNav.Droid.Filters;
using BooruNav.ViewModels;
using DalbeNia.Booru.Models;
using DalbeNia.Booru.Enums;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Binding;
using DalbeNia.Emvvm.Helpers;
using DalbeNia.Emvvm.Interfaces;
using DalbeNia.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Android.App;
using Xamarin.Essentials;
using Android.Views;
using Android.Runtime;

namespace BooruNav.Droid.Adapters
{
    [Register("boorunav.Droid.Adapters.TagSuggestionsAdapter")]
    internal class TagSuggestionsAdapter : ArrayAdapter, IBindable, ICollectionBindable<SetTagsViewModel,
        SetTagsViewModelBinder, TagReference>
    {

        private class CollectionBinder : SimpleCollectionBinder<SetTagsViewModel, SetTagsViewModelBinder, TagReference,
            TagSuggestionsAdapter.Binding>
        {
            /// <summary>
            /// The adapter is looked up on the view-model binder rather than stored here, which is
            /// why the collection handler checks it for null.
            /// </summary>
            public TagSuggestionsAdapter adapter { get => ViewModelBinder.TagSuggestionsAdapter; }

            /// <summary>
            /// Locks are taken items first, then bindings; GetView also locks bindings while
            /// detaching recycled rows.
            /// </summary>
            internal override void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
            {
                lock (Items)
                {
                    lock (Bindings)
                    {
                        BindingHelper.UpdateBindingsFor(Items, e, Bindings, TagReference_PropertyChanged);

                        // Bindings are still updated while the adapter is unbound or disposing;
                        // only the refresh notification is skipped.
                        if (!IsBound || adapter == null || adapter.IsDisposing)
                            return;

                        try
                        {
                            // A count is published only when the two lists match, for example 5
                            // items and 5 bindings; while they differ, the adapter keeps reporting
                            // the previous count.
                            if (Bindings.Count == Items.Count)
                            {
                                adapter.SynchronizedItemsCount = Bindings.Count;
                                adapter.NotifyDataSetChanged();
                            }
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
            }

            private void TagReference_PropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                CheckIsBoundAndMarshallForItem(sender, e, TagReference_UpdateUI);
            }
        }

        /// <summary>
        /// Set at the start of Dispose and hides the base member; the binder, GetItem and GetView
        /// read it to stop work on an adapter that is being disposed.
        /// </summary>
        public new bool IsDisposing { get; set; }


        public TagSuggestionsAdapter(IntPtr a, JniHandleOwnership b) : base(a, b)
        {
        }

        /// <summary>
        /// The resource id is 0 because rows are never inflated from a layout; GetView builds them
        /// in code.
        /// </summary>
        public TagSuggestionsAdapter(Context context) : base(context, 0)
        {

        }


        private CollectionBinder collectionBinder = new CollectionBinder();

        private List<Binding> bindings => collectionBinder.Bindings;
        private Activity activity => collectionBinder.Activity;
        private Context context => collectionBinder.Context;
        private SetTagsViewModel viewModel => collectionBinder.ViewModel;
        private ObservableCollection<TagReference> items => collectionBinder.Items;
        public bool IsBound => collectionBinder.IsBound;

        /// <summary>
        /// Links one TagReference to the row views currently showing it; GetView clears those views
        /// when the row is handed to another binding.
        /// </summary>
        private class Binding : IUIBinding
        {
            private static int nextId = 0;

            private int id;

            public TagSuggestionsAdapter Adapter;

            public LinearLayout Layout;
            public TextView ColorPlaceholderView;
            public TextView TextView;
            public TagReference TagReference { get; set; }
            public ObservableObject BoundItem { get => TagReference; set => TagReference = (TagReference)value; }

            public bool IsBound => BoundItem != null;

            public bool CanBeUsed()
            {
                return Adapter != null && TagReference != null && Layout != null && ColorPlaceholderView != null && TextView != null;
            }

            /// <summary>
            /// True only when the item and adapter are attached and no row view is held.
            /// </summary>
            public bool NeedsView()
            {
                return Adapter != null && TagReference != null && (Layout == null && ColorPlaceholderView == null && TextView == null);
            }

            public bool OwnsObject(object obj)
            {
                return Adapter == obj || TagReference == obj || Layout == obj || ColorPlaceholderView == obj || TextView == obj;
            }

            /// <summary>
            /// Drops the adapter and the item as well as the views, so CanBeUsed and IsBound are
            /// false afterwards.
            /// </summary>
            public void Dispose()
            {
                Adapter = null;
                TagReference = null;
                GCHelper.DisposeAndSetNull(ref Layout);
                GCHelper.DisposeAndSetNull(ref ColorPlaceholderView);
                GCHelper.DisposeAndSetNull(ref TextView);
            }


            public Binding()
            {
                id = Binding.nextId++;
            }
        }


        /// <summary>
        /// Properties that EnforceUpdateUI replays to refresh a whole row.
        /// </summary>
        private static readonly string[] listeningTagReferenceProperties = new[] {
            nameof(TagReference.CompositeText),
            nameof(TagReference.BorderBrush)
        };
        /// <summary>
        /// Per instance, so each adapter keeps its own last synchronized count.
        /// </summary>
        private int SynchronizedItemsCount = 0;
        /// <summary>
        /// Until this runs, IsBound is false, Count is 0 and GetView returns only blank views.
        /// </summary>
        public void BindTo(Activity activity, Context context, SetTagsViewModel viewModel, SetTagsViewModelBinder viewModelBinder,
            ObservableCollection<TagReference> items)
        {
            collectionBinder.BindTo(activity, context, viewModel, viewModelBinder, items);
        }

        public void Unbind()
        {
            collectionBinder.Unbind();
        }


        /// <summary>
        /// The IsDisposing guard makes repeated calls return at once, and Unbind runs while the
        /// adapter's Java peer is still alive.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (IsDisposing)
                return;

            IsDisposing = true;

            if (IsBound)
                Unbind();

            base.Dispose(disposing);
        }

        private static void TagReference_UpdateUI(Binding binding, TagReference item, PropertyChangedEventArgs e)
        {
            // Skips bindings that were released or now hold another item, so a late event does not
            // overwrite a row that was recycled.
            if (!binding.IsBound || binding.BoundItem != item || !binding.CanBeUsed())
                return;

            switch (e.PropertyName)
            {
                case nameof(TagReference.CompositeText):
                    binding.TextView.Text = item.CompositeText;
                    break;
                // Type and BorderBrush both repaint the marker, which uses BackgroundColor for
                // both its text and background, so the dash appears as a solid block.
                case nameof(TagReference.Type):
                case nameof(TagReference.BorderBrush):
                    binding.ColorPlaceholderView.SetTextColor(item.BackgroundColor);
                    binding.ColorPlaceholderView.SetBackgroundColor(item.BackgroundColor);
                    break;
            }
        }


        /// <summary>
        /// A new filter is created on each read and given this adapter and the current view model.
        /// </summary>
        public override Filter Filter => new TagReferencesFilter(this, viewModel);


        public override int Count
        {
            get
            {
                // Reports the count the binder last published rather than items.Count, so the
                // widget only sees positions that have bindings.
                if(!IsBound || items == null || bindings == null)
                    return 0;

                return SynchronizedItemsCount;
            }
        }

        /// <summary>
        /// Valid positions yield the tag's CompositeText, which the dropdown can use as the chosen
        /// text; any other position is returned as is.
        /// </summary>
        public override Java.Lang.Object GetItem(int position)
        {
            if(!IsBound || IsDisposing)
                return position;

            if (position >= 0 && position < items.Count)
                return items[position].CompositeText;

            return position;
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        public override Android.Views.View GetView(int position, Android.Views.View convertView, Android.Views.ViewGroup parent)
        {
            // Any mismatch between items, bindings and the published count means a change is still
            // being applied, so a hidden blank row is returned instead.
            if (IsDisposing || !IsBound || items.Count <= position || bindings.Count <= position || 
                items.Count != bindings.Count || bindings.Count != SynchronizedItemsCount) 
                return GetBlankView();

            try
            {
                var binding = bindings[position];
                var item = binding.TagReference;
                LinearLayout convView = null;
                TextView colorPlaceholderView = null;
                TextView textView = null;
                
                // A recycled row is taken to be one built by this method, with the marker at child
                // 0 and the text at child 1.
                if (convertView != null && convertView is LinearLayout)
                {
                    convView = (LinearLayout)convertView;
                    colorPlaceholderView = (TextView)convView.GetChildAt(0);
                    textView = (TextView)convView.GetChildAt(1);
                    lock (bindings)
                    {
                        // Another binding may still hold this recycled layout; its view fields are
                        // cleared so its later property updates stop writing into a row that now
                        // shows a different tag.
                        foreach (var other in bindings)
                        {
                            if (other != binding && other.Layout == convView)
                            {
                                other.Layout = null;
                                other.ColorPlaceholderView = null;
                                other.TextView = null;
                            }
                        }
                    }
                }
                else
                {

                    // A new row is a horizontal layout holding a bold dash with small margins as
                    // the colour marker, followed by text at 18sp.
                    convView = new LinearLayout(context);
                    convView.LayoutParameters = new AbsListView.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
                    convView.SetPadding(0, 10, 0, 10);
                    convView.Orientation = Android.Widget.Orientation.Horizontal;

                    colorPlaceholderView = new TextView(context);
                    var colorPlaceholderViewParams = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
                    colorPlaceholderViewParams.SetMargins(8, 0, 8, 0);
                    colorPlaceholderView.LayoutParameters = colorPlaceholderViewParams;
                    colorPlaceholderView.SetPadding(0, 0, 0, 0);
                    colorPlaceholderView.Text = "-";
                    colorPlaceholderView.SetTypeface(colorPlaceholderView.Typeface, Android.Graphics.TypefaceStyle.Bold);
                    ((ViewGroup)convView).AddView(colorPlaceholderView);

                    textView = new TextView(context);
                    textView.SetTextSize(Android.Util.ComplexUnitType.Sp, 18);
                    ((ViewGroup)convView).AddView(textView);
                }
                colorPlaceholderView.SetTextColor(item.BackgroundColor);
                colorPlaceholderView.SetBackgroundColor(item.BackgroundColor);
                // The text colour marks the kind of highlight: favourites get a blend with amber,
                // both suggestion kinds get the same translucent-white blend, and history or any
                // other value gets plain white.
                switch (item.TagHighlight)
                {
                    case TagHighlight.Favorite:
                        textView.SetTextColor((Color)ColorHelper.BlendColors(Color.White, Color.Argb(255, 255, 200, 30), 0.7));
                        break;
                    case TagHighlight.OptimalSuggestion:
                        textView.SetTextColor((Color)ColorHelper.BlendColors(Color.White, Color.Argb(180, 255, 255, 255), 0.5));
                        break;
                    case TagHighlight.Suggestion:
                        textView.SetTextColor((Color)ColorHelper.BlendColors(Color.White, Color.Argb(180, 255, 255, 255), 0.5));
                        break;
                    case TagHighlight.History:
                    default:
                        textView.SetTextColor(Color.White);
                        break;
                }

                textView.Text = item.CompositeText;

                // The binding claims the views only after they are filled, so update events reach
                // this row from here on.
                binding.Adapter = this;
                binding.Layout = convView;
                binding.ColorPlaceholderView = colorPlaceholderView;
                binding.TextView = textView;

                return convView;
            }
            catch (Exception)
            {

            }

            // Reached when building the row throws.
            return GetBlankView();
        }

        /// <summary>
        /// Gone visibility keeps a placeholder row from taking any space in the list.
        /// </summary>
        public Android.Views.View GetBlankView()
        {
            View v = new TextView(context);
            v.Visibility = ViewStates.Gone;
            return v;
        }


        /// <summary>
        /// The dropdown uses the same rows as the main view.
        /// </summary>
        public override View GetDropDownView(int position, View convertView, ViewGroup parent)
        {
            return GetView(position, convertView, parent);
        }

        /// <summary>
        /// Refreshes the text and marker colour of a bound row by replaying each listened property
        /// through TagReference_UpdateUI.
        /// </summary>
        private void EnforceUpdateUI(Binding binding)
        {
            foreach (var listeningProperty in listeningTagReferenceProperties)
                TagReference_UpdateUI(binding, binding.TagReference, new PropertyChangedEventArgs(listeningProperty));
        }
    }
}
