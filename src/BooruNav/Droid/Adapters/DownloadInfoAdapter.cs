/*
 * Shows the download list of a DownloadsViewModel in a RecyclerView, one row per DownloadInfo.
 * BindTo stores the activity, context, view model and its Items collection, and hands them to a
 * CollectionBinder. From then on RecyclerView calls OnCreateViewHolder to inflate and theme a row
 * and OnBindViewHolder to attach the item at a position. Each row is a DownloadInfoBinding that
 * copies DownloadInfo property changes into its views and turns clicks into view model commands or
 * navigation. A nested ThumbnailBinding does the same for the row's BasicImageData thumbnail,
 * through either Glide or a bitmap handed over directly. Before BindTo, and while disposing, only
 * empty placeholder rows are created; Unbind and Dispose drop every stored reference again.
 */
using Android.Content;
using Android.Media.Effect;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using BooruNav.Droid.Binders;
using BooruNav.Droid.Views;
using BooruNav.Enums;
using BooruNav.Helpers;
using BooruNav.Models;
using BooruNav.Services;
using BooruNav.ViewModels;
using Bumptech.Glide;
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Models;
using DalbeNia.Emvvm;
using DalbeNia.Emvvm.Binding;
using DalbeNia.Emvvm.CollectionBinders;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Linq;
using DalbeNia.Helpers;
using Android.App;
using System.Collections.ObjectModel;

namespace BooruNav.Droid.Adapters
{
    /// <summary>
    /// ItemCount is taken straight from the bound collection, so it is 0 before BindTo and again
    /// after Unbind, since both leave items null.
    /// </summary>
    class DownloadInfoAdapter : RecyclerView.Adapter
    {
        #region Collection
        /// <summary>
        /// The items to list.
        /// </summary>
        ObservableCollection<DownloadInfo> items;
        /// <summary>
        /// Gets the items to list.
        /// </summary>
        public ObservableCollection<DownloadInfo> Items { get => items; }
        #endregion

        #region Lifecycle
        /// <summary>
        /// Whether this binding has been bound.
        /// </summary>
        public bool IsBound { get; private set; } = false;
        /// <summary>
        /// Whether the adapter is currently being disposed.
        /// </summary>
        public bool IsDisposing { get; set; } = false;
        /// <inheritdoc />
        /// <remarks>Obtains the size of <see cref="Items"/> as count.</remarks>
        public override int ItemCount => items?.Count ?? 0;
        #endregion

        #region Fields
        /// <summary>
        /// UI Context.
        /// </summary>
        Context context;
        /// <summary>
        /// Activity hosting the list.
        /// </summary>
        Activity activity;
        /// <summary>
        /// Bound view model.
        /// </summary>
        DownloadsViewModel viewModel;
        /// <summary>
        /// Binder that generated this binding.
        /// </summary>
        DownloadsViewModelBinder viewModelBinder;
        /// <summary>
        /// Collection binder.
        /// </summary>
        CollectionBinder collectionBinder = new CollectionBinder();
        #endregion

        /// <summary>
        /// This constructor enables Xamarin's shenigans. Do not use.
        /// </summary>
        public DownloadInfoAdapter(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
        /// <summary>
        /// Creates a new adapter.
        /// </summary>
        public DownloadInfoAdapter() { }
        /// <summary>
        /// The finalizer goes through the same Unbind path as an explicit unbind, clearing the
        /// stored references and the collection binder's binding.
        /// </summary>
        ~DownloadInfoAdapter() => Unbind();

        #region Methods

        #region Binding
        /// <summary>
        /// Binds the adapter to a <see cref="DownloadsViewModel"/>.
        /// </summary>
        /// <param name="activity">UI Context.</param>
        /// <param name="context">UI Context.</param>
        /// <param name="viewModel"><see cref="DownloadsViewModel"/> to bind.</param>
        /// <param name="viewModelBinder"><see cref="DownloadsViewModelBinder"/> that was used to generate this binding.</param>
        public void BindTo(Activity activity, Context context, DownloadsViewModel viewModel,
            DownloadsViewModelBinder viewModelBinder)
        {
            // Don't allow binding twice.
            // Unbind first if this has happened.
            if (IsBound &&
                items != viewModel.Items)
            {
                // A second BindTo only tears down the existing binding when the view model brings
                // a different Items collection. If the collection is the same instance, the
                // binding is kept and only the references below are refreshed, so the collection
                // binder is not rebound twice.
                Unbind();
            }

            // Save references
            this.activity = activity;
            // These references are overwritten on every call, even when already bound, so later
            // rows are created with the newest activity and context. The collection binder only
            // receives them in its own BindTo, which runs on the first binding.
            this.context = context;
            this.viewModel = viewModel;
            this.viewModelBinder = viewModelBinder;

            // Process if it's not already bound.
            if (!IsBound)
            {
                // Mark as bound.
                IsBound = true;

                // Update reference to items.
                items = viewModel.Items;

                // Perform binding of the collection.
                collectionBinder.BindTo(activity, context, viewModel, viewModelBinder, this, items);
            }
        }
        /// <summary>
        /// Unbinds the adapter from its collection and <see cref="DownloadsViewModel"/>.
        /// </summary>
        public void Unbind()
        {
            // Mark as unbound
            IsBound = false;

            // Clear cached stuff
            activity = null;
            context = null;
            viewModel = null;
            viewModelBinder = null;
            // With items null, ItemCount drops to 0 and GetSourceItem and OnBindViewHolder have no
            // collection to read from until the next BindTo.
            items = null;

            // Unbind, and clear stuff
            collectionBinder.Unbind();
        }
        #endregion

        #region Inherited
        /// <summary>
        /// IsDisposing is set before anything else, so any OnCreateViewHolder call made during
        /// teardown falls into the placeholder branch instead of inflating a real row.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Mark as disposing
            IsDisposing = true;

            // Unbind and call base class.
            base.Dispose(disposing);
            // Unbind runs after the base dispose. It only clears managed fields and unbinds the
            // collection binder, which is disposed right after.
            Unbind();

            // Dispose binder
            GCHelper.DisposeAndSetNull(ref collectionBinder);

            // Clear stuff
            items = null;
        }
        public override void OnViewRecycled(Java.Lang.Object holder)
        {
            // Only holders that still show an item are unbound and passed on to the base recycle
            // handling. A holder with no bound item, such as one that was never bound, is skipped
            // entirely. The cast assumes every holder came from OnCreateViewHolder.
            if ((holder as DownloadInfoBinding).BoundItem is not null)
            {
                // Mark as unbound.
                (holder as DownloadInfoBinding).Unbind(true);

                base.OnViewRecycled(holder);
            }
        }

        /// <summary>
        /// Obtains the source <see cref="DownloadInfo"/> the <see cref="RecyclerView.Adapter"/> means to show at <paramref name="position"/> in the adapter.
        /// </summary>
        /// <param name="position">Adapter position of the target <see cref="DownloadInfo"/>.</param>
        /// <returns>The <see cref="DownloadInfo"/> at <paramref name="position"/>.</returns>
        public DownloadInfo GetSourceItem(int position) => items.ElementAtOrDefault(position);

        /// <summary>
        /// The id is just the position, so ids are not stable when the list changes: an item moving
        /// from position 3 to 2 is reported with id 2 afterwards.
        /// </summary>
        public override long GetItemId(int position) => position;

        public override bool OnFailedToRecycleView(Java.Lang.Object holder)
        {
            return base.OnFailedToRecycleView(holder);
        }

        /// <summary>
        /// ElementAtOrDefault returns null instead of throwing for a position outside the
        /// collection, so with 5 items position 5 binds the holder to null.
        /// </summary>
        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            // If it's already bound, unbind it first
            if ((holder as DownloadInfoBinding).BoundItem is not null)
            {
                // A holder can arrive here still attached to its previous item. Running the
                // recycle path first releases the old item's handlers and thumbnail before the new
                // item is attached.
                OnViewRecycled(holder);
            }

            (holder as DownloadInfoBinding).BindTo(items.ElementAtOrDefault(position));
        }
        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            // Without a binding or while disposing there is no view model to show. A bare
            // RelativeLayout is wrapped instead, and none of the component fields are linked, so
            // they stay null in that holder.
            if (IsDisposing ||
                !IsBound)
            {
                // Let it create a dummy item - we won't be using it.
                return new DownloadInfoBinding(activity, context, viewModel, collectionBinder, new RelativeLayout(context));
            }
            else
            {
                // Create binding and inflate layout
                LayoutInflater inflater = context.GetSystemService(Context.LayoutInflaterService).JavaCast<LayoutInflater>();
                // Inflating with the parent but attachToRoot false gives the row the parent's
                // layout parameters while leaving it to RecyclerView to add the view itself.
                RelativeLayout layout = inflater.Inflate (Resource.Layout.download_info_item_layout, parent, false).JavaCast<RelativeLayout>();
                // The binding is built before its component fields are filled in. This works
                // because the ThumbnailBinding it creates reads tsivThumbnail through a property
                // each time, not at construction.
                DownloadInfoBinding binding = new DownloadInfoBinding(activity, context, viewModel, collectionBinder, layout);

                // Link in components
                binding.ivCancelDownload = layout.FindViewById<ImageView>(Resource.Id.ivCancelDownload);
                binding.ivContentType = layout.FindViewById<ImageView>(Resource.Id.ivContentType);
                binding.ivDownloadStatusError = layout.FindViewById<ImageView>(Resource.Id.ivDownloadStatusError);
                binding.ivDownloadStatusInformation = layout.FindViewById<ImageView>(Resource.Id.ivDownloadStatusInformation);
                binding.ivPriority = layout.FindViewById<ImageView>(Resource.Id.ivPriority);
                binding.ivRetryDownload = layout.FindViewById<ImageView>(Resource.Id.ivRetryDownload);
                binding.pbDownloadProgress = layout.FindViewById<ProgressBar>(Resource.Id.pbDownloadProgress);
                // tsivThumbnail has to be set here, before any bind, because every thumbnail load
                // or clear in ThumbnailBinding reaches it through the ivThumbnail property.
                binding.tsivThumbnail = layout.FindViewById<ThreadSafeImageView>(Resource.Id.tsivThumbnail);
                binding.tvContentType = layout.FindViewById<TextView>(Resource.Id.tvContentType);
                binding.tvDownloadProgress = layout.FindViewById<TextView>(Resource.Id.tvDownloadProgress);
                binding.tvSizeProgress = layout.FindViewById<TextView>(Resource.Id.tvSizeProgress);
                binding.vDownloadSeparator = layout.FindViewById<View>(Resource.Id.vDownloadSeparator);

                // Apply theme
                ThemeHelper.ApplyThemeTo(activity,
                    progressBars: new[] { binding.pbDownloadProgress });
                // Colors are read from the current theme only when a row is created, so rows
                // created earlier keep the colors they were given. The thumbnail gets the
                // separator color rather than the item background.
                layout.SetBackgroundColor(ThemeManager.CurrentTheme.DownloadItemBackgroundColor);
                binding.tsivThumbnail.SetBackgroundColor(ThemeManager.CurrentTheme.DownloadItemSeparatorColor);
                binding.vDownloadSeparator.SetBackgroundColor(ThemeManager.CurrentTheme.DownloadItemSeparatorColor);

                // Return it
                return binding;
            }
        }

        /// <summary>
        /// Contains a list of Android <see cref="PropertyChangedEventArgs"/> 
        /// related to <see cref="DownloadInfo"/> object properties
        /// that concern this binding.
        /// </summary>
        static readonly PropertyChangedEventArgs[] listeningDownloadInfoProperties
            = (new[] { nameof(DownloadInfo.DownloadProgress),
                nameof(DownloadInfo.DownloadProgressText),
                nameof(DownloadInfo.CanCancel),
                nameof(DownloadInfo.CanRetry),
                nameof(DownloadInfo.HasError),
                nameof(DownloadInfo.HasInformation),
                nameof(DownloadInfo.ContentType),
                nameof(DownloadInfo.ContentTypeText),
                nameof(DownloadInfo.DownloadSizeProgressText),
                nameof(DownloadInfo.ImageDataItem),
            }).Select(
                x => new PropertyChangedEventArgs(x))
            .ToArray();
        /// <summary>
        /// Contains a list of Android <see cref="PropertyChangedEventArgs"/> 
        /// related to <see cref="BasicImageData"/> object properties
        /// that concern this binding.
        /// </summary>
        static readonly PropertyChangedEventArgs[] listeningThumbnailProperties
            = (new[] { nameof(BasicImageData.BitmapEnabled),
                nameof(BasicImageData.Bitmap) }).Select(
                x => new PropertyChangedEventArgs(x))
            .ToArray();
        #endregion
        #endregion

        /// <summary>
        /// An empty subclass that fixes the generic arguments of RecyclerViewCollectionBinder for
        /// this list, so the adapter and its rows share one concrete binder type.
        /// </summary>
        class CollectionBinder : RecyclerViewCollectionBinder<DownloadsViewModel, DownloadsViewModelBinder, DownloadInfo, DownloadInfoBinding> { }
        /// <summary>
        /// The row view holder. The base class tracks BoundItem and calls DoBind, DoUnbind and
        /// DoItem_PropertyChanged, which this class overrides to drive the row's views.
        /// </summary>
        class DownloadInfoBinding : RecyclerViewItemBinding<DownloadsViewModel, DownloadsViewModelBinder, CollectionBinder, DownloadInfo, DownloadInfoBinding, RelativeLayout>
        {
            #region Strongly-typed components
            /// <summary>
            /// Thumbnail.
            /// </summary>
            internal ThreadSafeImageView tsivThumbnail;
            /// <summary>
            /// Download progress bar.
            /// </summary>
            internal ProgressBar pbDownloadProgress;
            /// <summary>
            /// Download progress text.
            /// </summary>
            internal TextView tvDownloadProgress;
            /// <summary>
            /// Retry download.
            /// </summary>
            internal ImageView ivRetryDownload;
            /// <summary>
            /// Cancel download.
            /// </summary>
            internal ImageView ivCancelDownload;
            /// <summary>
            /// Progress.
            /// </summary>
            internal TextView tvSizeProgress;
            /// <summary>
            /// Content type.
            /// </summary>
            internal ImageView ivContentType;
            /// <summary>
            /// Content type name.
            /// </summary>
            internal TextView tvContentType;
            /// <summary>
            /// Error message.
            /// </summary>
            internal ImageView ivDownloadStatusError;
            /// <summary>
            /// Information message (not an error).
            /// </summary>
            internal ImageView ivDownloadStatusInformation;
            /// <summary>
            /// Priority icon.
            /// </summary>
            internal ImageView ivPriority;
            /// <summary>
            /// Separator.
            /// </summary>
            internal View vDownloadSeparator;
            #endregion

            internal DownloadInfoBinding
                (Activity activity, Context context, DownloadsViewModel viewModel, CollectionBinder binder,
                RelativeLayout rootLayout) : base(activity, context, viewModel, binder, rootLayout)
            {
                // Each row owns exactly one ThumbnailBinding for its whole life. DoBind and
                // DoUnbind rebind that object instead of creating new ones.
                ThumbnailBinding = new ThumbnailBinding(activity, context, this);
            }
            /// <summary>
            /// Do not use, this is for Xamarin C# ↔ Java interop.
            /// </summary>
            public DownloadInfoBinding(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

            #region Bindings
            /// <summary>
            /// Created in the constructor and disposed in PostDispose. Its lifetime is tied to this
            /// row, not to the item the row is showing.
            /// </summary>
            ThumbnailBinding ThumbnailBinding;
            #endregion

            protected override void PostDispose()
            {
                // The nested thumbnail binding is released first, before the views it reaches
                // through tsivThumbnail are passed on for disposal.
                GCHelper.DisposeAndSetNull(ref ThumbnailBinding);

                // Dispose of all our components so we don't leak.
                GCHelper.DisposeAndSetNull(ref ivCancelDownload);
                GCHelper.DisposeAndSetNull(ref ivContentType);
                GCHelper.DisposeAndSetNull(ref ivDownloadStatusError);
                GCHelper.DisposeAndSetNull(ref ivDownloadStatusInformation);
                GCHelper.DisposeAndSetNull(ref ivPriority);
                GCHelper.DisposeAndSetNull(ref ivRetryDownload);
                GCHelper.DisposeAndSetNull(ref pbDownloadProgress);
                GCHelper.DisposeAndSetNull(ref tsivThumbnail);
                GCHelper.DisposeAndSetNull(ref tvContentType);
                GCHelper.DisposeAndSetNull(ref tvDownloadProgress);
                GCHelper.DisposeAndSetNull(ref tvSizeProgress);
                GCHelper.DisposeAndSetNull(ref vDownloadSeparator);
            }

            #region Binding
            private protected override void DoBind(bool wasAlreadyBound)
            {
                // Forcing a change event for every listened property runs DoItem_PropertyChanged
                // once per name. This fills every view from the new item as if each property had
                // just changed, with no separate initial-fill code.
                ForcePropertyChanged(listeningDownloadInfoProperties);
                // The thumbnail binding is attached to the new item's thumbnail image data so its
                // own forced refresh loads the picture.
                ThumbnailBinding.BindTo(BoundItem.ImageDataItem.Thumbnail);

                // Click handlers are subscribed only on a fresh bind. On a rebind the existing
                // subscriptions stay, and because every handler reads BoundItem when clicked, they
                // act on the new item without being added a second time.
                if (!wasAlreadyBound)
                {
                    RootLayout.Click += RootLayout_Click;
                    ivCancelDownload.Click += ivCancelDownload_Click;
                    ivRetryDownload.Click += ivRetryDownload_Click;
                    ivDownloadStatusError.Click += IvDownloadStatusError_Click;
                    ivDownloadStatusInformation.Click += IvDownloadStatusInformation_Click;
                }
            }
            private protected override void DoUnbind(bool willRebind)
            {
                // This mirrors DoBind: handlers are removed only when no rebind follows, so a
                // rebind never ends up with duplicate or missing subscriptions.
                if (!willRebind)
                {
                    RootLayout.Click -= RootLayout_Click;
                    ivCancelDownload.Click -= ivCancelDownload_Click;
                    ivRetryDownload.Click -= ivRetryDownload_Click;
                    ivDownloadStatusError.Click -= IvDownloadStatusError_Click;
                    ivDownloadStatusInformation.Click -= IvDownloadStatusInformation_Click;
                }

                // The thumbnail is unbound even when a rebind follows, because DoBind always binds
                // it again to the new item's thumbnail.
                ThumbnailBinding.Unbind();
            }
            #endregion

            #region Item upload handlers
            /// <summary>
            /// An item's properties have been updated.
            /// </summary>
            private protected override void DoItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                // Each listened property name is mapped to the single view it drives. Names not
                // handled here are ignored.
                switch (e.PropertyName)
                {
                    case nameof(BoundItem.DownloadProgress):
                        pbDownloadProgress.Progress = BoundItem.DownloadProgress;
                        break;
                    case nameof(BoundItem.DownloadProgressText):
                        tvDownloadProgress.Text = BoundItem.DownloadProgressText;
                        break;
                    case nameof(BoundItem.CanCancel):
                        // The four flag properties each map true to Visible and false to Gone, so
                        // a hidden button also gives up its space. Visibility is only written when
                        // it actually differs, which skips redundant updates on every forced
                        // refresh.
                        ViewStates canCancel = BoundItem.CanCancel ? ViewStates.Visible : ViewStates.Gone;
                        if (ivCancelDownload.Visibility != canCancel)
                        {
                            ivCancelDownload.Visibility = canCancel;
                        }
                        break;
                    case nameof(BoundItem.CanRetry):
                        ViewStates canRetry = BoundItem.CanRetry ? ViewStates.Visible : ViewStates.Gone;
                        if (ivRetryDownload.Visibility != canRetry)
                        {
                            ivRetryDownload.Visibility = canRetry;
                        }
                        break;
                    case nameof(BoundItem.HasError):
                        ViewStates hasError = BoundItem.HasError ? ViewStates.Visible : ViewStates.Gone;
                        if (ivDownloadStatusError.Visibility != hasError)
                        {
                            ivDownloadStatusError.Visibility = hasError;
                        }
                        break;
                    case nameof(BoundItem.HasInformation):
                        ViewStates hasInformation = BoundItem.HasInformation ? ViewStates.Visible : ViewStates.Gone;
                        if (ivDownloadStatusInformation.Visibility != hasInformation)
                        {
                            ivDownloadStatusInformation.Visibility = hasInformation;
                        }
                        break;
                    case nameof(BoundItem.ContentType):
                        // The icon is loaded through Glide from a drawable resource. Any content
                        // type other than Video, Gif or Image falls to the unknown-type icon.
                        switch (BoundItem.ContentType)
                        {
                            case SimplifiedContentType.Video:
                                Glide.With(ivContentType).Load(Resource.Drawable.video_24px).Into(ivContentType);
                                break;
                            case SimplifiedContentType.Gif:
                                Glide.With(ivContentType).Load(Resource.Drawable.gif_24px).Into(ivContentType);
                                break;
                            case SimplifiedContentType.Image:
                                Glide.With(ivContentType).Load(Resource.Drawable.image_24px).Into(ivContentType);
                                break;
                            default:
                                Glide.With(ivContentType).Load(Resource.Drawable.unknown_imagetype_24px).Into(ivContentType);
                                break;
                        }
                        break;
                    case nameof(BoundItem.ContentTypeText):
                        tvContentType.Text = BoundItem.ContentTypeText;
                        break;
                    case nameof(BoundItem.DownloadSizeProgressText):
                        tvSizeProgress.Text = BoundItem.DownloadSizeProgressText;
                        break;

                    // This does not rebind the thumbnail to the new ImageDataItem. It re-raises
                    // the thumbnail properties on whatever BasicImageData the thumbnail binding
                    // currently holds.
                    case nameof(BoundItem.ImageDataItem): // If thumbnail changes, update it's binding.
                        ThumbnailBinding.ForcePropertyChanged(listeningThumbnailProperties);
                        break;
                }
            }
            #endregion

            #region Event handlers
            void RootLayout_Click(object sender, EventArgs e)
            {
                // The image data item is captured now, so the activation callback below uses the
                // item this row showed at click time even if the row is rebound before activation
                // finishes.
                var idi = BoundItem.ImageDataItem;

                // We need to create a full post view model and its context, then launch it.
                State.TryActivateAndAddToStack((PostViewModel newViewModel) =>
                {
                    // After the code below acknowledged the model, this would run.
                    Intent i = new Intent(Context, typeof(PostActivity));
                    // The new view model is passed to PostActivity as an extra produced by
                    // State.MakeExtra, not as an object reference.
                    i.PutExtra("__vmr", State.MakeExtra(newViewModel));
                    Activity.StartActivity(i);
                    return true;
                },
                activate: (newViewModel, onSuccess, onFailure) =>
                    {
                        // The post view model is activated with a clone of the downloads view
                        // model's navigation context built around the captured item, and the
                        // success and failure callbacks are passed through.
                        return newViewModel.Activate(ViewModel.NavigationContext.Clone(null, idi, null), onSuccess, onFailure);
                    });
            }
            void ivCancelDownload_Click(object sender, EventArgs e)
            {
                // The command is checked before it runs, so a tap is simply ignored when the view
                // model does not allow cancelling this item.
                if (ViewModel.CancelDownloadCommand.CanExecute(BoundItem))
                {
                    ViewModel.CancelDownloadCommand.Execute(BoundItem);
                }
            }
            void ivRetryDownload_Click(object sender, EventArgs e)
            {
                // Same check-then-execute pattern as cancel: the tap does nothing when retrying
                // this item is not allowed.
                if (ViewModel.RetryDownloadCommand.CanExecute(BoundItem))
                {
                    ViewModel.RetryDownloadCommand.Execute(BoundItem);
                }
            }
            void IvDownloadStatusError_Click(object sender, EventArgs e)
            {
                // Both status icons show BoundItem.ErrorMessage. The error icon adds a prefix, and
                // the information icon shows the message as it is.
                Toast.MakeText(Context, $"An error ocurred during download: {BoundItem.ErrorMessage}", ToastLength.Long).Show();
            }
            void IvDownloadStatusInformation_Click(object sender, EventArgs e)
            {
                Toast.MakeText(Context, BoundItem.ErrorMessage, ToastLength.Long).Show();
            }
            #endregion
        }
        /// <summary>
        /// Binding for the row's thumbnail image data, nested inside a DownloadInfoBinding. It
        /// keeps a reference to that row only to reach its thumbnail view.
        /// </summary>
        class ThumbnailBinding : NestedItemBinding<DownloadsViewModel, DownloadsViewModelBinder, DownloadInfoBinding, DownloadInfo, ThumbnailBinding, BasicImageData>, IDisposable
        {
            DownloadInfoBinding _downloadInfoBinding;
            /// <summary>
            /// The view is read from the parent row on every use, so it reflects assignments made
            /// after construction. Once Dispose has cleared _downloadInfoBinding it can no longer
            /// be reached.
            /// </summary>
            ImageView ivThumbnail => _downloadInfoBinding.tsivThumbnail;
            internal ThumbnailBinding(Activity activity, Context context, DownloadInfoBinding downloadInfoBinding) : base(activity, context, downloadInfoBinding)
            {
                _downloadInfoBinding = downloadInfoBinding;
            }
            ~ThumbnailBinding()
            {
                Dispose(false);
            }
            /// <summary>
            /// Disposal, explicit or through the finalizer, only drops the reference to the parent
            /// row. No views or images are released here.
            /// </summary>
            void Dispose(bool disposing)
            {
                _downloadInfoBinding = null;
            }
            public void Dispose()
            {
                Dispose(true);
            }
            #region Binding
            private protected override void DoBind()
            {
                // Forcing BitmapEnabled and Bitmap through DoItem_PropertyChanged starts loading
                // or displaying the newly bound image without separate initial-load code.
                ForcePropertyChanged(listeningThumbnailProperties);
            }
            private protected override void DoUnbind()
            {
                // Any pending operation for the outgoing image is cancelled before the view is
                // cleared, so the old item's load is stopped before the view is reused for another
                // item.
                OperationsManager.CancelIfHasPendingOperation(BoundItem);

                // The view is cleared the same way it was filled: Glide-handled images have their
                // Glide request cleared, and other images just have their bitmap removed.
                if (BoundItem.DisplayHandler == DisplayHandler.Glide)
                {
                    Glide.With(ivThumbnail).Clear(ivThumbnail);
                }
                else
                {
                    ivThumbnail.SetImageBitmap(null);
                }
            }
            #endregion
            #region Item upload handlers
            private protected override void DoItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                switch (e.PropertyName)
                {
                    // Download thumbnail if downloading is enabled
                    case nameof(BoundItem.BitmapEnabled):
                        // Enabling or disabling the bitmap only matters for Glide. In BooruNav
                        // mode the picture arrives through the Bitmap property instead, and
                        // display handlers with no case here do nothing.
                        switch (BoundItem.DisplayHandler)
                        {
                            // Let BooruNav wrapper handle thumbnail downloading
                            case DisplayHandler.BooruNav:

                                // Ignore
                                break;
                            // Let glide handler handle thumbnail downloading
                            case DisplayHandler.Glide:

                                // If enabled, load it
                                if (BoundItem.BitmapEnabled)
                                {
                                    // The null-conditional stops the whole chain when no API
                                    // handler is set, so Into is never called and the view is left
                                    // as it was.
                                    State.BooruAPIHandler?.GetGlideImageRequestTo(BoundItem, Glide.With(ivThumbnail)).Into(ivThumbnail);
                                }
                                // If cleared, clear glide
                                else
                                {
                                    // The Glide request is cleared using the row's context here,
                                    // while DoUnbind clears it using the view itself.
                                    Glide.With(Context).Clear(ivThumbnail);
                                }
                                break;
                        }
                        break;
                    // Update if the image gets downloaded
                    case nameof(BoundItem.Bitmap):
                        // In BooruNav mode the view shows whatever Bitmap currently holds,
                        // including null. In Glide mode the loaded request updates the view
                        // itself, so the change is ignored.
                        switch (BoundItem.DisplayHandler)
                        {
                            // Let BooruNav wrapper handle thumbnail downloading
                            case DisplayHandler.BooruNav:

                                // Update bitmap
                                ivThumbnail.SetImageBitmap(BoundItem.Bitmap);
                                break;
                            // Let glide handler handle thumbnail downloading
                            case DisplayHandler.Glide:

                                // Glide handles thumbnail update on its own.
                                break;
                        }
                        break;
                }
            }
            #endregion
        }
    }
}
