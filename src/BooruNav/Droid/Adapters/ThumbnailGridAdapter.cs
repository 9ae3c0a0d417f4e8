/*
 * Turns a view model's observable list of image items into a grid of thumbnail cells for a
 * RecyclerView and keeps each cell in step with its item. BindTo hooks the list's change events
 * and replays the current items as an insert at index 0. Unbind reverses that and drops the
 * activity, context and view model. Cell holders are created once, kept in a list and looked up by
 * the changed item, thumbnail or clicked layout. Property changes are matched by name against
 * static tables of update actions, which run through the Marshaller with the bound activity. Taps
 * and long presses either open a post or toggle batch selection, depending on the application
 * mode.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using BooruNav.Models.Settings;
using BooruNav.Services;
using BooruNav.ViewModels;
using DalbeNia.Booru.Models;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using AndroidX.RecyclerView.Widget;
using AndroidX.ConstraintLayout.Widget;
using BooruNav.Enums;
using DalbeNia.Emvvm.Interfaces;
using BooruNav.Droid.Views;
using DalbeNia.Emvvm.Binding;
using DalbeNia.Emvvm.Helpers;
using Android.OS;
using Android.App;
using Android.Runtime;
using Bumptech.Glide;
using DalbeNia.Services;
using DalbeNia.Helpers;

namespace BooruNav.Droid.Adapters
{
    /// <summary>
    /// This is an adapter to turn <see cref="ImageDataItem"/>s into thumbnails for the MainActivity
    /// </summary>
    class ThumbnailGridAdapter<TViewModel> : RecyclerView.Adapter, IUIBinder<TViewModel> where TViewModel : GalleryViewModel
    {
        /// <summary>
        /// The mapping of bindings to their <see cref="ImageDataItem"/> properties <br/>
        /// note: currently only supports top-level properties synced through a property changed
        /// </summary>
        static Dictionary<string, System.Action<Binding>> listeningThumbnailProperties = new Dictionary<string, System.Action<Binding>>();
        /// <summary>
        /// Shared by every adapter instance and filled only once; each action takes a cell holder
        /// and redraws one aspect of its item, keyed by the item property name that triggers it.
        /// </summary>
        static Dictionary<string, System.Action<Binding>> listeningImageDataItemProperties = new Dictionary<string, System.Action<Binding>>();

        static string[] listeningBroadcastThumbnailProperties = new string[] { nameof(BasicImageData.BroadcastDisplayHeight) };

        /// <summary>
        /// Every holder made by OnCreateViewHolder is added here and none is removed, so property
        /// and click handlers can find the cell showing a given item, thumbnail or layout by
        /// scanning this list.
        /// </summary>
        List<Binding> bindings = new List<Binding>();

        /// <summary>
        /// The view model's collection that is currently subscribed; it is replaced only when
        /// BindTo receives a different collection.
        /// </summary>
        ObservableCollection<ImageDataItem> items;
        public ObservableCollection<ImageDataItem> Items
        {
            get { return items; }
        }

        Context context;
        Activity activity;

        TViewModel viewModel;

        /// <summary>
        /// Set by BindTo and cleared by Unbind; when false, ItemCount reports zero and the change
        /// handlers stop early.
        /// </summary>
        public bool IsBound
        {
            get;
            private set;
        } = false;

        public ThumbnailGridAdapter(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        /// <summary>
        /// The thumbnail tables must be registered before the item tables, because
        /// RegisterThumbnailBindingsActions only runs while the item table is still empty.
        /// </summary>
        public ThumbnailGridAdapter()
        {
            RegisterThumbnailBindingsActions();
            RegisterImageDataItemBindingsActions();
        }

        /// <summary>
        /// Unhooks the collection event if the adapter is collected without an explicit Unbind.
        /// </summary>
        ~ThumbnailGridAdapter()
        {
            Unbind();
        }

        /// <summary>
        /// The grid layout manager is accepted but not used.
        /// </summary>
        public void BindTo(Activity activity, Context context, TViewModel bindTo, GridLayoutManager gridLayoutManager) => BindTo(activity, context, bindTo);

        public void BindTo(Activity activity, Context context, TViewModel bindTo)
        {
            // Binding again to the same collection keeps the subscription and only refreshes the
            // activity, context and view model; a different collection is unbound first so the old
            // list's events stop arriving.
            if (IsBound && items != bindTo.Items)
            {
                Unbind();
            }

            this.activity = activity;
            this.context = context;
            this.viewModel = bindTo;

            if (!IsBound)
            {
                // IsBound is set before the synthetic Add below, so the replay is not cut off by
                // the IsBound check and announces every existing item to the RecyclerView,
                // starting at position 0.
                IsBound = true;

                items = bindTo.Items;
                items.CollectionChanged += Items_CollectionChanged;
                Items_CollectionChanged(null, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, items, 0));
            }
        }

        public void Unbind()
        {
            // Cleared first so the synthetic Remove below, and any marshalled updates still
            // queued, return early.
            IsBound = false;

            if (items != null)
            {
                // Sends every current item through the same handler path as a removal, the
                // counterpart of the Add replayed in BindTo.
                Items_CollectionChanged(null, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, items));

                items.CollectionChanged -= Items_CollectionChanged;
            }
            activity = null;
            context = null;
            viewModel = null;
        }

        /// <summary>
        /// Runs Unbind after the base dispose and then drops the holder list and the collection, so
        /// the adapter cannot be bound again afterwards without a new collection from BindTo.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            Unbind();

            bindings = null;
            items = null;
        }

        /// <summary>
        /// For each item in the change, the helper pairs the item with Idi_PropertyChanged and its
        /// thumbnail with both thumbnail handlers; this runs even when unbound, which is how
        /// Unbind's synthetic Remove reaches it.
        /// </summary>
        void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            BindingHelper.AddPropertyChangedEventHandlersFor<ImageDataItem, DalbeNia.Emvvm.Base.ObservableObject>(e, idi =>
                new (DalbeNia.Emvvm.Base.ObservableObject, PropertyChangedEventHandler)[] {
                    (idi, Idi_PropertyChanged),
                    (idi.Thumbnail, Thumbnail_PropertyChanged),
                    (idi.Thumbnail, BroadcastThumbnail_PropertyChanged)
                }
            );

            if (!IsBound)
                return;

            try
            {
                switch (e.Action)
                {
                    // An Add at NewStartingIndex 5 with three new items reports insertions at
                    // positions 5, 6 and 7.
                    case NotifyCollectionChangedAction.Add:
                        for (int i = 0; i < e.NewItems.Count; i++)
                        {
                            NotifyItemInserted(e.NewStartingIndex + i);
                        }
                        break;
                    case NotifyCollectionChangedAction.Remove:
                        break;
                    case NotifyCollectionChangedAction.Replace:
                        break;
                    case NotifyCollectionChangedAction.Move:
                        break;
                    case NotifyCollectionChangedAction.Reset:
                        // A reset invalidates every position, so the whole grid is redrawn.
                        NotifyDataSetChanged();
                        break;
                    default:
                        break;
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Cleanup runs only for holders that still show an item, so calling this twice, as
        /// OnBindViewHolder may, is harmless.
        /// </summary>
        public override void OnViewRecycled(Java.Lang.Object holder)
        {
            var holder1 = (Binding)holder;
            if (holder1.BoundItem != null)
            {
                base.OnViewRecycled(holder);
                // Any pending load for the old thumbnail is cancelled before the view is cleared,
                // so a late result is not drawn into a reused cell.
                OperationsManager.CancelIfHasPendingOperation(holder1.Thumbnail);

                // The image is released the same way it was set: through Glide for Glide-loaded
                // thumbnails, otherwise by removing the bitmap directly.
                if (holder1.Thumbnail.DisplayHandler == DisplayHandler.Glide)
                {
                    Glide.With(holder1.ImageView).Clear(holder1.ImageView);
                }
                else
                {
                    holder1.ImageView.SetImageBitmap(null);
                }
                // Clearing the item makes the holder report unbound, so marshalled updates already
                // queued for it are skipped.
                holder1.BoundItem = null;
            }
        }

        public override bool OnFailedToRecycleView(Java.Lang.Object holder)
        {
            return base.OnFailedToRecycleView(holder);
        }

        /// <summary>
        /// Set by RequestCalculatingNewSizes and consumed by the next recompute in
        /// EnsureSizesAreUpdated.
        /// </summary>
        bool newSizesRequested;

        /// <summary>
        /// The next <see cref="EnsureSizesAreUpdated"/> recomputes the sizes even if the shared height
        /// still matches, as it must after the column count changes.
        /// </summary>
        public void RequestCalculatingNewSizes() => newSizesRequested = true;

        /// <summary>
        /// Sizes are recomputed when a recompute was requested, when the shared height is still 0,
        /// or when it differs from the first item's thumbnail height; for example, a shared height
        /// of 0 always triggers the recompute. The first item is called with true and every other
        /// item with false, and an empty list changes nothing.
        /// </summary>
        public void EnsureSizesAreUpdated()
        {
            if (items.Count > 0)
            {
                if (newSizesRequested || BasicImageData.StaticBroadcastDisplayHeight == 0 || BasicImageData.StaticBroadcastDisplayHeight != items[0]?.Thumbnail?.DisplayHeight)
                {
                    newSizesRequested = false;
                    items[0].UpdateSizesToOrientation(true);
                    for (int i = 1; i < items.Count; i++)
                    {
                        items[i].UpdateSizesToOrientation(false);
                    }
                }
            }
        }


        #region Thumbnail Properties

        /// <summary>
        /// Reacts only to the shared display height: every created cell whose layout height differs
        /// is set to it, whether or not it currently shows an item.
        /// </summary>
        private void BroadcastThumbnail_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!IsBound) return;
            Marshaller.MarshalTask(
            () =>
            {
                // Checked again on the UI side because the adapter may have been unbound between
                // queuing and running.
                if (!IsBound) return;

                switch (e.PropertyName)
                {
                    case nameof(BasicImageData.BroadcastDisplayHeight):
                        {
                            // Read from the static shared height rather than from the thumbnail
                            // that raised the event.
                            var height = (int)BasicImageData.StaticBroadcastDisplayHeight;
                            foreach (var binding in bindings)
                            {
                                if (binding?.Layout?.LayoutParameters != null && binding.Layout.LayoutParameters.Height != height)
                                {
                                    binding.Layout.LayoutParameters.Height = height;
                                }
                            }
                        }
                        break;
                    default:
                        break;
                }
            },
            activity);
        }

        static void RegisterThumbnailBindingsActions()
        {
            // Guarded by the item table rather than the thumbnail table, so this has to run before
            // RegisterImageDataItemBindingsActions fills that table; the constructor keeps that
            // order.
            if (!listeningImageDataItemProperties.Any())
            {
                listeningThumbnailProperties.Add(nameof(BasicImageData.BitmapEnabled), binding =>
                {
                    // The BooruNav handler shows its bitmap through the Bitmap action below, so
                    // nothing is done for it here.
                    if (!binding.CanBeUsed() || !binding.IsBound) return;
                    switch (binding.Thumbnail.DisplayHandler)
                    {
                        case DisplayHandler.BooruNav:
                            break;
                        case DisplayHandler.Glide:
                            if (binding.Thumbnail.BitmapEnabled)
                            {
                                // When the thumbnail is enabled, a Glide request for it comes from
                                // the current API handler and loads into the cell; when disabled,
                                // the cell's Glide image is cleared.
                                State.BooruAPIHandler?.GetGlideImageRequestTo(binding.Thumbnail, Glide.With(binding.ImageView))
                                    .Into(binding.ImageView);
                            }
                            else
                            {
                                Glide.With(binding.ImageView).Clear(binding.ImageView);
                            }
                            break;
                        default:
                            break;
                    }
                });

                listeningThumbnailProperties.Add(nameof(BasicImageData.Bitmap), binding =>
                {
                    if (!binding.CanBeUsed() || !binding.IsBound) return;
                    switch (binding.Thumbnail.DisplayHandler)
                    {
                        case DisplayHandler.BooruNav:
                            {
                                // A null bitmap leaves whatever image the view already shows.
                                if (binding.Thumbnail.Bitmap != null)
                                {
                                    binding.ImageView.SetImageBitmap(binding.Thumbnail.Bitmap);
                                }
                                break;
                            }
                        default:
                            break;
                    }
                });
            }
        }

        /// <summary>
        /// Only property names found in the thumbnail table are handled, and only for a thumbnail
        /// that some created cell currently shows; changes to items without an on-screen cell are
        /// ignored.
        /// </summary>
        private void Thumbnail_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!IsBound) return;

            if (listeningThumbnailProperties.TryGetValue(e.PropertyName, out var updateAction))
            {
                // Matched by reference against each holder's current thumbnail, so a recycled
                // holder no longer matches the item it used to show.
                var binding = bindings.Find(x => x.Thumbnail == sender);

                if (binding != null && binding.CanBeUsed())
                {
                    Marshaller.MarshalTask(
                    () =>
                    {
                        // The holder may have been recycled before the UI task runs; its item is
                        // null then and the update is skipped.
                        if (!binding.IsBound) return;

                        updateAction(binding);
                    }, activity);
                }
            }
        }
        #endregion

        #region ImageDataItem Properties

        static void RegisterImageDataItemBindingsActions()
        {
            if (!listeningImageDataItemProperties.Any())
            {
                // Registered under a string name; when the grid settings turn background highlight
                // off, the cell stays transparent, and when the settings are missing the item's
                // colour is used.
                listeningImageDataItemProperties.Add("BackBrush", binding =>
                {
                    var color = binding.ImageDataItem.BackBrush;
                    if (State.SettingsSet?.DeviceSettings?.CurrentThumbnailGridSettings?.BackgroundHighlight == false)
                    {
                        binding.Layout.SetBackgroundColor(Color.Transparent);
                    }
                    else
                    {
                        binding.Layout.SetBackgroundColor(color);
                    }
                });

                listeningImageDataItemProperties.Add(nameof(ImageDataItem.FrontBrush), binding =>
                {
                    // The overlay colour is applied only while the holder reports IsReady, which
                    // depends on how long ago the holder was created.
                    if (binding.IsReady)
                    {
                        binding.Overlay.SetBackgroundColor(binding.ImageDataItem.FrontBrush);
                    }
                });

                // The four flags map in order to the left, top, right and bottom padding; with
                // flags (true, false, true, false) and a margin of 4 the padding becomes 4, 0, 4,
                // 0.
                listeningImageDataItemProperties.Add(nameof(ImageDataItem.MarginFlags), binding =>
                {
                    var settings = State.SettingsSet?.DeviceSettings?.CurrentThumbnailGridSettings;
                    if (settings != null)
                    {
                        binding.Layout.SetPadding(
                            binding.BoundItem.MarginFlags.Item1 ? settings.MarginBetweenItems : 0,
                            binding.BoundItem.MarginFlags.Item2 ? settings.MarginBetweenItems : 0,
                            binding.BoundItem.MarginFlags.Item3 ? settings.MarginBetweenItems : 0,
                            binding.BoundItem.MarginFlags.Item4 ? settings.MarginBetweenItems : 0
                            );
                    }
                });

                // Triggered by the item's property but uses the grid settings' strategy: Fit gives
                // FitCenter, Fill and any other value give CenterCrop, and missing settings leave
                // the view unchanged.
                listeningImageDataItemProperties.Add(nameof(ImageDataItem.ThumbnailScalingStrategy), binding =>
                {
                    var settings = State.SettingsSet?.DeviceSettings?.CurrentThumbnailGridSettings;
                    if (settings != null)
                    {
                        switch (settings.ScalingStrategy)
                        {
                            case ThumbnailScalingStrategy.Fit:
                                if (binding.ImageView.GetScaleType() != ImageView.ScaleType.FitCenter)
                                {
                                    binding.ImageView.SetScaleType(ImageView.ScaleType.FitCenter);
                                }
                                break;
                            case ThumbnailScalingStrategy.Fill:
                            default:
                                if (binding.ImageView.GetScaleType() != ImageView.ScaleType.CenterCrop)
                                {
                                    binding.ImageView.SetScaleType(ImageView.ScaleType.CenterCrop);
                                }
                                break;
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Same flow as Thumbnail_PropertyChanged, but uses the item table and matches holders by
        /// their item.
        /// </summary>
        private void Idi_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!IsBound)
                return;
            if (listeningImageDataItemProperties.TryGetValue(e.PropertyName, out var updateAction))
            {
                var binding = bindings.Find(x => x.ImageDataItem == sender);

                if (binding != null && binding.CanBeUsed())
                {
                    Marshaller.MarshalTask(
                    () =>
                    {
                        if (!binding.IsBound) return;
                        updateAction(binding);
                    }, activity);
                }
            }
        }

        #endregion


        public ImageDataItem GetSourceItem(int position)
        {
            return items[position];
        }

        /// <summary>
        /// Uses the post id as the RecyclerView item id for the given position.
        /// </summary>
        public override long GetItemId(int position)
        {
            return items[position].PostId;
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            var holder1 = (Binding)holder;
            // A holder rebound without passing through recycling is cleaned up first, so the old
            // item's pending load and image do not carry over.
            if (holder1.BoundItem != null)
            {
                OnViewRecycled(holder);
            }
            holder1.BoundItem = items[position];


            // Missing settings leave the holder's current scale type; otherwise Fit gives
            // FitCenter, and Fill or any other value gives CenterCrop.
            switch (State.SettingsSet?.DeviceSettings?.CurrentThumbnailGridSettings?.ScalingStrategy)
            {
                case null:
                    break;
                case ThumbnailScalingStrategy.Fit:
                    if (holder1.ImageView.GetScaleType() != ImageView.ScaleType.FitCenter)
                    {
                        holder1.ImageView.SetScaleType(ImageView.ScaleType.FitCenter);
                    }
                    break;
                case ThumbnailScalingStrategy.Fill:
                default:
                    if (holder1.ImageView.GetScaleType() != ImageView.ScaleType.CenterCrop)
                    {
                        holder1.ImageView.SetScaleType(ImageView.ScaleType.CenterCrop);
                    }
                    break;
            }

            // Every action in both tables runs once so the new cell shows the item's full current
            // state; the property handlers only react to later changes.
            foreach (var keyValuePair in listeningImageDataItemProperties)
            {
                keyValuePair.Value(holder1);
            }

            foreach (var keyValuePair in listeningThumbnailProperties)
            {
                keyValuePair.Value(holder1);
            }

            // Binding the first position also checks the shared height, since the first item is
            // the one the check compares against.
            if (position == 0)
            {
                EnsureSizesAreUpdated();
            }
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            // Sizes are brought up to date before the shared height is read for the new cell's
            // layout height.
            EnsureSizesAreUpdated();

            var layout = new ConstraintLayout(context)
            {
                LayoutParameters = new AbsListView.LayoutParams(ViewGroup.LayoutParams.MatchParent, (int)BasicImageData.StaticBroadcastDisplayHeight)
            };
            layout.SetPadding(0, 0, 0, 0);

            var image = new ThreadSafeImageView(context);
            // Generated ids need API 17 or later; older devices fall back to fixed ids, which is
            // enough because each cell holds its own two children.
            image.Id = Build.VERSION.SdkInt >= BuildVersionCodes.JellyBeanMr1 ? View.GenerateViewId() : 1138;
            image.LayoutParameters = new ConstraintLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
            image.SetScaleType(ImageView.ScaleType.CenterCrop);
            image.SetPadding(0, 0, 0, 0);
            layout.AddView(image);

            // An overlay view above the image that FrontBrush later colours.
            var transparentforeground = new View(context);
            transparentforeground.Id = Build.VERSION.SdkInt >= BuildVersionCodes.JellyBeanMr1 ? View.GenerateViewId() : 1139;
            transparentforeground.LayoutParameters = new ConstraintLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
            transparentforeground.SetPadding(0, 0, 0, 0);
            layout.AddView(transparentforeground);


            // The constraint set is cloned from the layout after both children are added, then
            // applied back with both children's default width and height constraints set.
            var c = new AndroidX.ConstraintLayout.Widget.ConstraintSet();
            c.Clone(layout);
            c.ConstrainDefaultHeight(image.Id, 0);
            c.ConstrainDefaultWidth(image.Id, 0);
            c.ConstrainDefaultHeight(transparentforeground.Id, 0);
            c.ConstrainDefaultWidth(transparentforeground.Id, 0);
            c.ApplyTo(layout);

            // Listeners come from ElementCache and are bound to this adapter; they find the tapped
            // cell by matching its layout against the holder list.
            layout.SetOnClickListener(ElementCache.GetSharedOrStoreNewElement<ClickListener>().BindTo(this));
            layout.SetOnLongClickListener(ElementCache.GetSharedOrStoreNewElement<LongClickListener>().BindTo(this));

            // The holder is created without an item; OnBindViewHolder assigns one.
            var vh = new Binding(this, layout, image, transparentforeground);
            bindings.Add(vh);
            return vh;
        }

        public override int ItemCount
        {
            get
            {
                // Reports an empty grid while unbound so the RecyclerView asks for no positions.
                if (!IsBound) return 0;
                return items.Count;
            }
        }

        /// <summary>
        /// Handles a tap on a cell by reading the activity, context, view model and holder list
        /// from the adapter it is bound to.
        /// </summary>
        public class ClickListener : JavaSimpleBinder<ThumbnailGridAdapter<TViewModel>, ClickListener>, View.IOnClickListener
        {
            public ClickListener()
            {
            }

            public ClickListener(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

            public void OnClick(View v)
            {
                var holder = boundItem;
                var activity = holder.activity;
                var context = holder.context;
                var viewModel = holder.viewModel;
                var binding = holder.bindings.Find(x => x.Layout == v);

                if (binding != null)
                {
                    var idi = binding.ImageDataItem;

                    // In standard mode a PostViewModel is activated with the grid's navigation
                    // context cloned for the tapped item, and on success PostActivity is started
                    // with that view model passed as an intent extra.
                    if (State.ApplicationEngine.ApplicationMode == ApplicationMode.StandardMode)
                    {
                        DalbeNia.Emvvm.State.TryActivateAndAddToStack<PostViewModel>(newViewModel =>
                        {
                            var intent = new Intent(context, typeof(PostActivity));
                            intent.PutExtra("__vmr", DalbeNia.Emvvm.State.MakeExtra(newViewModel));
                            activity.StartActivity(intent);
                            return true;
                        }, null, (newViewModel, onSuccess, onFail) =>
                        {
                            return newViewModel.Activate(viewModel.NavigationContext.Clone(null, idi, null), onSuccess, onFail);
                        });
                    }
                    else if (State.ApplicationEngine.ApplicationMode == ApplicationMode.BatchDownloadMode)
                    {
                        // In batch download mode the tap queues the item's selection toggle and
                        // then applies it.
                        viewModel.QueueToggleSelectionFor(idi);
                        viewModel.ToggleSelection();
                    }
                }
            }
        }

        public class LongClickListener : JavaSimpleBinder<ThumbnailGridAdapter<TViewModel>, LongClickListener>, View.IOnLongClickListener
        {
            public LongClickListener()
            {
            }

            public LongClickListener(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
            { }

            /// <summary>
            /// When not already in batch download mode, the view model is first switched to it, and
            /// the pressed item is then handled by the mode that is current after that switch; in
            /// batch mode nothing is done. The press is always reported as handled.
            /// </summary>
            public bool OnLongClick(View v)
            {
                var holder = boundItem;
                var activity = holder.activity;
                var context = holder.context;
                var viewModel = holder.viewModel;

                if (State.ApplicationEngine.ApplicationMode != ApplicationMode.BatchDownloadMode)
                {
                    viewModel.ChangeToMode(ApplicationMode.BatchDownloadMode);
                    var binding = holder.bindings.Find(x => x.Layout == v);

                    if (binding != null)
                    {
                        var idi = binding.ImageDataItem;

                        if (State.ApplicationEngine.ApplicationMode == ApplicationMode.StandardMode)
                        {
                            DalbeNia.Emvvm.State.TryActivateAndAddToStack<PostViewModel>(newViewModel =>
                            {
                                var intent = new Intent(context, typeof(PostActivity));
                                intent.PutExtra("__vmr", DalbeNia.Emvvm.State.MakeExtra(newViewModel));
                                activity.StartActivity(intent);
                                return true;
                            }, null, (newViewModel, onSuccess, onFailure) =>
                            {
                                return newViewModel.Activate(viewModel.NavigationContext.Clone(null, idi, null), onSuccess, onFailure);
                            });
                        }
                        else if (State.ApplicationEngine.ApplicationMode == ApplicationMode.BatchDownloadMode)
                        {
                            viewModel.QueueToggleSelectionFor(idi);
                            viewModel.ToggleSelection();
                        }
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// A ViewHolder to hold a <see cref="ThumbnailGridAdapter"/> bound <see cref="ImageDataItem"/>
        /// </summary>
        public class Binding : RecyclerView.ViewHolder, IUIBinding<ImageDataItem>
        {
            /// <summary>
            /// Once IsReady has returned true, it stays true for the rest of the holder's life.
            /// </summary>
            bool isReady = false;
            public bool IsReady
            {
                get
                {
                    // True only when the property is read within three seconds of the holder's
                    // creation; reads after that keep it false unless an earlier read already set
                    // it.
                    if (!isReady && creationDate.AddSeconds(3) > DateTime.Now)
                    {
                        isReady = true;
                    }
                    return isReady;
                }
            }

            public ThumbnailGridAdapter<TViewModel> Adapter;
            /// <summary>
            /// The only storage for the shown item; BoundItem reads and writes this same field.
            /// </summary>
            public ImageDataItem ImageDataItem;


            public ConstraintLayout Layout;
            public ThreadSafeImageView ImageView;
            public View Overlay;

            /// <summary>
            /// Null while the holder shows no item, which CanBeUsed treats as unusable.
            /// </summary>
            public BasicImageData Thumbnail
            {
                get
                {
                    return ImageDataItem?.Thumbnail;
                }
            }

            private DateTime creationDate = DateTime.Now;

            public Binding(ThumbnailGridAdapter<TViewModel> adapter, ConstraintLayout layout, ThreadSafeImageView imageView, View overlay) : base(layout)
            {
                Adapter = adapter;

                Layout = layout;
                ImageView = imageView;
                Overlay = overlay;
            }

            /// <summary>
            /// Cancels any pending load for the current thumbnail and clears Glide's hold on the
            /// view, ignoring failures, before dropping the item and adapter and disposing the
            /// three views.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (ImageView != null)
                {
                    OperationsManager.CancelIfHasPendingOperation(Thumbnail);
                    try
                    {
                        Glide.With(ImageView).Clear(ImageView);
                    }
                    catch (System.Exception)
                    {
                    }
                }
                ImageDataItem = null;
                Adapter = null;

                GCHelper.DisposeAndSetNull(ref Layout);
                GCHelper.DisposeAndSetNull(ref ImageView);
                GCHelper.DisposeAndSetNull(ref Overlay);

                base.Dispose(disposing);
            }

            public ImageDataItem BoundItem
            {
                get
                {
                    return ImageDataItem;
                }
                set
                {
                    ImageDataItem = value;
                }
            }
            /// <summary>
            /// True only while an item is assigned; OnViewRecycled clears it.
            /// </summary>
            public bool IsBound
            {
                get { return BoundItem != null; }
            }

            /// <summary>
            /// True only when the item, its thumbnail and all three views are present; property
            /// handlers skip holders for which this is false.
            /// </summary>
            public bool CanBeUsed()
            {
                return
                    ImageDataItem != null &&
                    Thumbnail != null &&
                    Layout != null &&
                    ImageView != null &&
                    Overlay != null
                    ;
            }

            /// <summary>
            /// True when an item and its thumbnail are present but none of the three views is.
            /// </summary>
            public bool NeedsView()
            {
                return
                    ImageDataItem != null &&
                    Thumbnail != null &&
                    (
                    Layout == null &&
                    ImageView == null &&
                    Overlay == null
                    )
                    ;
            }

            /// <summary>
            /// Compares by reference against the item, its thumbnail and the three views.
            /// </summary>
            public bool OwnsObject(object obj)
            {
                return
                    ImageDataItem == obj ||
                    Thumbnail == obj ||
                    Layout == obj ||
                    ImageView == obj ||
                    Overlay == obj
                    ;
            }
        }
    }
}
