/*
 * Shows the news items of a NewsViewModel as rows of a RecyclerView and keeps each row in step
 * with its item. BindTo takes the view model's Items collection and hands it, together with the
 * adapter, to a CollectionBinder. OnCreateViewHolder inflates a row layout and wraps it in a
 * NewsItemBinding that looks up its child views once. OnBindViewHolder detaches a holder from any
 * earlier item before binding the item at the requested position. From then on, property changes
 * on the item are turned into updates of the matching views. Unbind and Dispose drop the stored
 * references in the reverse direction.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using AndroidX.RecyclerView.Widget;
using Android.App;
using Android.Content;
using BooruNav.ViewModels;
using BooruNav.Droid.Binders;
using BooruNav.Models;
using BooruNav.Services;
using DalbeNia.Emvvm.CollectionBinders;
using DalbeNia.Emvvm.Binding;
using DalbeNia.Helpers;
using Android.Views;
using Android.Widget;
using System.Collections.ObjectModel;
using BooruNav.Helpers;
using System.Linq;
using System;
using DalbeNia.Models;
using Android.Content.Res;
using AndroidX.CardView.Widget;
using BooruNav.Droid.Views;
using Bumptech.Glide;

namespace BooruNav.Droid.Adapters
{
    /// <summary>
    /// An item adapter for an enumerable of <see cref="NewsItem"/>
    /// </summary>
    class NewsItemAdapter : RecyclerView.Adapter, IDisposable
    {
        /// <summary>
        /// Closed generic type with no members of its own; it fixes the view model, binder, item
        /// and binding types, and BindTo hands it the adapter and the item collection.
        /// </summary>
        private class CollectionBinder : RecyclerViewCollectionBinder<NewsViewModel, NewsViewModelBinder, NewsItem, NewsItemBinding> { }

        /// <summary>
        /// Row holder for one NewsItem: it owns the cached child views of the row and copies item
        /// properties into them.
        /// </summary>
        private class NewsItemBinding : RecyclerViewItemBinding<NewsViewModel, NewsViewModelBinder, CollectionBinder, NewsItem, NewsItemBinding, LinearLayout>, IDisposable
        {
            private LinearLayout llNewsItem;
            private TextView tvNew;
            private TextView tvTitle;
            private ThreadSafeImageView tsivThumbnail;
            private TextView tvText;
            private TextView tvDate;
            private CardView cvProfilePicture;
            private ThreadSafeImageView tsivProfilePicture;
            private TextView tvRegards;

            /// <summary>
            /// Each child view is looked up once by resource id, so later updates do not search the
            /// layout tree again; rootLayout must be the inflated news row, or these lookups return
            /// null.
            /// </summary>
            internal NewsItemBinding(Activity activity, Context context, NewsViewModel viewModel, CollectionBinder binder, LinearLayout rootLayout) : base(activity, context, viewModel, binder, rootLayout)
            {
                cvProfilePicture = rootLayout.FindViewById<CardView>(Resource.Id.cvProfilePicture);
                llNewsItem = rootLayout.FindViewById<LinearLayout>(Resource.Id.llNewsItem);
                tsivProfilePicture = rootLayout.FindViewById<ThreadSafeImageView>(Resource.Id.tsivProfilePicture);
                tsivThumbnail = rootLayout.FindViewById<ThreadSafeImageView>(Resource.Id.tsivThumbnail);
                tvDate = rootLayout.FindViewById<TextView>(Resource.Id.tvDate);
                tvNew = rootLayout.FindViewById<TextView>(Resource.Id.tvNew);
                tvRegards = rootLayout.FindViewById<TextView>(Resource.Id.tvRegards);
                tvText = rootLayout.FindViewById<TextView>(Resource.Id.tvText);
                tvTitle = rootLayout.FindViewById<TextView>(Resource.Id.tvTitle);
            }

            /// <summary>
            /// Constructor the Android runtime uses to wrap an existing Java object; it looks up no
            /// views, so every view field stays null.
            /// </summary>
            public NewsItemBinding(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
            { }

            /// <summary>
            /// Releases the cached child views and sets each field to null once the holder itself
            /// is being disposed.
            /// </summary>
            protected override void PostDispose()
            {
                GCHelper.DisposeAndSetNull(ref cvProfilePicture);
                GCHelper.DisposeAndSetNull(ref llNewsItem);
                GCHelper.DisposeAndSetNull(ref tsivProfilePicture);
                GCHelper.DisposeAndSetNull(ref tsivThumbnail);
                GCHelper.DisposeAndSetNull(ref tvDate);
                GCHelper.DisposeAndSetNull(ref tvNew);
                GCHelper.DisposeAndSetNull(ref tvRegards);
                GCHelper.DisposeAndSetNull(ref tvText);
                GCHelper.DisposeAndSetNull(ref tvTitle);
            }
            /// <summary>
            /// Built once and shared by every holder, so binding a row creates no new
            /// event-argument objects.
            /// </summary>
            private static readonly PropertyChangedEventArgs[] listeningNewsItemProperties = new[] { nameof(NewsItem.HasUser), nameof(NewsItem.HasPicture), nameof(NewsItem.HasBeenRead), nameof(NewsItem.Title), nameof(NewsItem.Text), nameof(NewsItem.Date) }.Select(x => new PropertyChangedEventArgs(x)).ToArray();
            private protected override void DoBind(bool wasAlreadyBound)
            {
                // Replays every listed name so all views are filled from the newly bound item at
                // once, not only when it next changes; ProfilePictureUrl, Regards and
                // ThumbnailPictureUrl are read inside the HasUser and HasPicture cases, so they
                // are refreshed with them.
                ForcePropertyChanged(listeningNewsItemProperties);
            }

            private protected override void DoUnbind(bool willRebind)
            {
            }
            private protected override void DoItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                // Each property name drives its own views; names not handled here fall to default
                // and change nothing.
                switch (e.PropertyName)
                {
                    case nameof(NewsItem.HasUser):
                        // The card, the picture and the regards text are shown or hidden together,
                        // and Gone rather than Invisible means a row without a user takes no space
                        // for them.
                        cvProfilePicture.Visibility = tsivProfilePicture.Visibility = tvRegards.Visibility = BoundItem.HasUser ? ViewStates.Visible : ViewStates.Gone;
                        if (BoundItem.HasUser)
                        {
                            // The profile picture is requested from Glide only while it is
                            // visible.
                            Glide.With(tsivProfilePicture).Load(BoundItem.ProfilePictureUrl).Into(tsivProfilePicture);
                            tvRegards.Text = BoundItem.Regards;
                            break;
                        }
                        break;
                    case nameof(NewsItem.HasPicture):
                        tsivThumbnail.Visibility = BoundItem.HasPicture ? ViewStates.Visible : ViewStates.Gone;
                        if (BoundItem.HasPicture)
                        {
                            Glide.With(tsivThumbnail).Load(BoundItem.ThumbnailPictureUrl).Into(tsivThumbnail);
                            break;
                        }
                        break;
                    case nameof(NewsItem.HasBeenRead):
                        // Views are only written when tvNew's visibility would actually change:
                        // for an unread item with tvNew Gone, tvNew becomes Visible and the
                        // background is repainted, while a second event for the same state writes
                        // nothing. The check reads IsUnread and BackgroundColor, not HasBeenRead
                        // itself.
                        if (tvNew.Visibility != (BoundItem.IsUnread ? ViewStates.Visible : ViewStates.Gone))
                        {
                            tvNew.Visibility = BoundItem.IsUnread ? ViewStates.Visible : ViewStates.Gone;
                            llNewsItem.SetBackgroundColor(BoundItem.BackgroundColor);
                            break;
                        }
                        break;
                    case nameof(NewsItem.Title):
                        tvTitle.Text = BoundItem.Title;
                        break;
                    case nameof(NewsItem.Text):
                        tvText.Text = BoundItem.Text;
                        break;
                    case nameof(NewsItem.Date):
                        // ToShortDateString formats the date with the current culture's short date
                        // pattern.
                        tvDate.Text = BoundItem.Date.ToShortDateString();
                        break;
                    default:
                        break;
                }
            }
        }


        /// <summary>
        /// The items the adapter will show.
        /// </summary>
        private ObservableCollection<NewsItem> items;
        /// <summary>
        /// Contextual app info
        /// </summary>
        private Context context;
        /// <summary>
        /// The activity for which this adapter is handling the main recycled view
        /// </summary>
        private Activity activity;
        /// <summary>
        /// A reference to the news view model, which provides the news items.
        /// </summary>
        private NewsViewModel viewModel;
        /// <summary>
        /// A reference to the news view model's binder.
        /// </summary>
        private NewsViewModelBinder viewModelBinder;
        /// <summary>
        /// Null while the adapter is not bound.
        /// </summary>
        public ObservableCollection<NewsItem> Items => items;
        public bool IsBound { get; private set; } = false;

        public bool IsDisposing { get; set; }
        private CollectionBinder collectionBinder = new CollectionBinder();

        /// <summary>
        /// With no bound collection the list reports zero rows instead of failing.
        /// </summary>
        public override int ItemCount => items?.Count ?? 0;

        public NewsItemAdapter(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public NewsItemAdapter() : base() { }

        /// <summary>
        /// Runs Unbind when the adapter is collected without an explicit unbind.
        /// </summary>
        ~NewsItemAdapter()
        {
            Unbind();
        }

        /// <summary>
        /// Rebinding to a view model with the same Items collection only replaces the stored
        /// references and leaves the collection binder alone; a different collection first unbinds,
        /// so IsBound is false and the new collection is bound below.
        /// </summary>
        public void BindTo(Activity activity, Context context, NewsViewModel viewModel, NewsViewModelBinder viewModelBinder)
        {
            if (IsBound && items != viewModel.Items)
            {
                Unbind();
            }
            this.activity = activity;
            this.context = context;
            this.viewModel = viewModel;
            this.viewModelBinder = viewModelBinder;
            if (!IsBound)
            {
                IsBound = true;
                items = viewModel.Items;
                collectionBinder.BindTo(activity, context, viewModel, viewModelBinder, this, items);
            }
        }

        /// <summary>
        /// Clears every stored reference, so ItemCount drops to zero and OnCreateViewHolder falls
        /// back to placeholder holders.
        /// </summary>
        public void Unbind()
        {
            IsBound = false;
            activity = null;
            context = null;
            viewModel = null;
            viewModelBinder = null;
            items = null;
            collectionBinder.Unbind();
        }

        /// <summary>
        /// IsDisposing is set first so any holder requested during teardown gets a placeholder; the
        /// collection binder is unbound before it is disposed and set to null.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            IsDisposing = true;
            base.Dispose(disposing);
            Unbind();
            GCHelper.DisposeAndSetNull(ref collectionBinder);
            items = null;
        }

        /// <summary>
        /// Holders with no bound item are left as they are and are not passed to the base class.
        /// </summary>
        public override void OnViewRecycled(Java.Lang.Object holder)
        {
            NewsItemBinding imbbh = (NewsItemBinding)holder;
            if (imbbh.BoundItem != null)
            {
                // Passing true tells the holder it is about to be rebound.
                imbbh.Unbind(true);
                base.OnViewRecycled(holder);
            }
        }
        /// <summary>
        /// Out-of-range positions give null instead of throwing, through ElementAtOrDefault.
        /// </summary>
        public NewsItem GetSourceItem(int position) => items.ElementAtOrDefault(position);

        /// <summary>
        /// The id is the row index, so the item at position 3 has id 3 and the id moves with the
        /// item when the collection shifts.
        /// </summary>
        public override long GetItemId(int position) => position;

        public override bool OnFailedToRecycleView(Java.Lang.Object holder)
        {
            return base.OnFailedToRecycleView(holder);
        }

        /// <summary>
        /// A reused holder is first detached from its old item through OnViewRecycled, so it never
        /// listens to two items at once.
        /// </summary>
        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            NewsItemBinding imbbh = (NewsItemBinding)holder;
            if (imbbh.BoundItem != null)
            {
                OnViewRecycled(holder);
            }
            // An out-of-range position binds null, because ElementAtOrDefault returns the default
            // for reference types.
            imbbh.BindTo(items.ElementAtOrDefault(position));
        }

        /// <summary>
        /// Holders created while disposing or unbound wrap a new empty LinearLayout; the row layout
        /// is not inflated and no theme is applied.
        /// </summary>
        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            if (IsDisposing || !IsBound)
            {
                return new NewsItemBinding(activity, context, viewModel, collectionBinder, new LinearLayout(context));
            }
            // Create a new View
            LayoutInflater layoutInflater = (LayoutInflater)context.GetSystemService(Context.LayoutInflaterService);
            // Passing parent with attachToRoot false gives the row the parent's layout parameters,
            // while RecyclerView does the attaching itself.
            LinearLayout rootLayout = (LinearLayout)layoutInflater.Inflate(Resource.Layout.Item_NewsItem_Layout, parent, false);

            NewsItemBinding result = new NewsItemBinding(activity, context, viewModel, collectionBinder, rootLayout);
            // The theme is applied to the activity each time a new row holder is created.
            ThemeHelper.ApplyThemeTo(activity);
            return result;
        }
    }
}
