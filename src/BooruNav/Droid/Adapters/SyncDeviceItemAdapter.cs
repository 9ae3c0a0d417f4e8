/*
 * Lists DeviceInformation entries of a SettingsSyncSetupViewModel in a RecyclerView and turns a
 * tap on a row into the view model's SelectDeviceCommand. BindTo passes the view model's Items
 * collection and the adapter to a CollectionBinder. OnCreateViewHolder inflates a device row,
 * fills the holder's view fields through an object initializer, applies the theme and makes the
 * row background transparent. OnBindViewHolder detaches a reused holder from its previous device
 * and binds the device at the position. The holder then mirrors property changes of that device
 * into its text views, colours and hint icon.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using AndroidX.RecyclerView.Widget;
using Android.App;
using Android.Content;
using BooruNav.ViewModels;
using BooruNav.Droid.Binders;
using BooruNav.Models;
using BooruNav.Models.ApiService;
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
using AndroidX.Core.Graphics.Drawable;
using Android.Graphics;
using Android.Graphics.Drawables;

namespace BooruNav.Droid.Adapters
{
    /// <summary>
    /// An item adapter for an enumerable of <see cref="DeviceInformation"/>
    /// </summary>
    class SyncDeviceItemAdapter : RecyclerView.Adapter, IDisposable
    {
        /// <summary>
        /// Closed generic type with no members of its own; it fixes the view model, binder, device
        /// and binding types, and BindTo hands it the adapter and the device collection.
        /// </summary>
        private class CollectionBinder : RecyclerViewCollectionBinder<SettingsSyncSetupViewModel, SyncSetupViewModelBinder, DeviceInformation, DeviceInformationBinding> { }

        /// <summary>
        /// Row holder for one DeviceInformation; its view fields are internal because the adapter
        /// fills them when it creates the holder.
        /// </summary>
        private class DeviceInformationBinding : RecyclerViewItemBinding<SettingsSyncSetupViewModel, SyncSetupViewModelBinder, CollectionBinder, DeviceInformation, DeviceInformationBinding, LinearLayout>, IDisposable
        {
            /// <summary>
            /// Set only by OnCreateViewHolder's object initializer, so holders built any other way
            /// keep these fields null.
            /// </summary>
            internal TextView tvName;
            internal TextView tvManufacturerAndModel;
            internal TextView tvOperatingSystemAndVersion;
            internal LinearLayout llHint;
            internal ImageView ivHint;
            internal TextView tvMatchKind;
            internal TextView tvHint;
            internal TextView tvLastTimeSync;

            internal DeviceInformationBinding(Activity activity, Context context, SettingsSyncSetupViewModel viewModel, CollectionBinder binder, LinearLayout rootLayout) : base(activity, context, viewModel, binder, rootLayout)
            { }

            public DeviceInformationBinding(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
            { }

            /// <summary>
            /// Releases the child views handed in by the adapter and sets each field to null when
            /// the holder is disposed.
            /// </summary>
            protected override void PostDispose()
            {
                GCHelper.DisposeAndSetNull(ref tvName);
                GCHelper.DisposeAndSetNull(ref tvManufacturerAndModel);
                GCHelper.DisposeAndSetNull(ref tvOperatingSystemAndVersion);
                GCHelper.DisposeAndSetNull(ref llHint);
                GCHelper.DisposeAndSetNull(ref ivHint);
                GCHelper.DisposeAndSetNull(ref tvMatchKind);
                GCHelper.DisposeAndSetNull(ref tvHint);
                GCHelper.DisposeAndSetNull(ref tvLastTimeSync);
            }
            /// <summary>
            /// Built once and shared by all holders; replaying these names on bind sets every view
            /// from the new device.
            /// </summary>
            private static readonly PropertyChangedEventArgs[] listeningDownloadInfoProperties = new[] { nameof(DeviceInformation.Name), nameof(DeviceInformation.ManufacturerAndModel), nameof(DeviceInformation.OperatingSystemAndVersion), nameof(DeviceInformation.HasHint), nameof(DeviceInformation.HasPin), nameof(DeviceInformation.MatchKind), nameof(DeviceInformation.HintString), nameof(DeviceInformation.LastTimeSync) }.Select(x => new PropertyChangedEventArgs(x)).ToArray();
            private protected override void DoBind(bool wasAlreadyBound)
            {
                // Every view is refreshed from the newly bound device before any later change
                // events arrive.
                ForcePropertyChanged(listeningDownloadInfoProperties);
                // The click handler is attached only on a first bind; a holder that is rebound
                // keeps its single subscription rather than gaining one more per rebind.
                if (!wasAlreadyBound)
                {
                    RootLayout.Click += RootLayout_Click;
                }
            }

            private protected override void DoUnbind(bool willRebind)
            {
                // The handler is removed only when no rebind follows, matching the single attach
                // in DoBind.
                if (!willRebind)
                {
                    RootLayout.Click -= RootLayout_Click;
                }
            }
            private protected override void DoItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                switch (e.PropertyName)
                {
                    case nameof(DeviceInformation.Name):
                        tvName.Text = BoundItem.Name;
                        break;
                    case nameof(DeviceInformation.ManufacturerAndModel):
                        tvManufacturerAndModel.Text = BoundItem.ManufacturerAndModel;
                        break;
                    case nameof(DeviceInformation.OperatingSystemAndVersion):
                        // The text colour follows the operating system kind and is set together
                        // with the text.
                        tvOperatingSystemAndVersion.SetTextColor(BoundItem.OperatingSystemKindColor);
                        tvOperatingSystemAndVersion.Text = BoundItem.OperatingSystemAndVersion;
                        break;
                    case nameof(DeviceInformation.HasHint):
                        // The whole hint block is hidden with Gone, so devices without a hint use
                        // no space for it.
                        llHint.Visibility = BoundItem.HasHint ? ViewStates.Visible : ViewStates.Gone;
                        break;
                    case nameof(DeviceInformation.MatchKind):
                        // Mutate gives this image its own drawable state, so the tint below does
                        // not spread to other views that share the same drawable.
                        Drawable unwrappedDrawable = ivHint.Drawable.Mutate(); ;
                        // Icon, match text and hint text all take the same HintColor, so one match
                        // kind gives one colour across the hint block.
                        DrawableCompat.SetTint(unwrappedDrawable, BoundItem.HintColor.ToArgb());
                        ivHint.SetImageDrawable(unwrappedDrawable);
                        tvMatchKind.SetTextColor(BoundItem.HintColor);
                        tvMatchKind.Text = BoundItem.MatchString;
                        tvHint.SetTextColor(BoundItem.HintColor);
                        tvHint.Text = BoundItem.HintString;
                        break;
                    case nameof(DeviceInformation.LastTimeSync):
                        // Uses the preformatted LastTimeSyncString, not a raw time value.
                        tvLastTimeSync.Text = BoundItem.LastTimeSyncString;
                        break;
                    default:
                        break;
                }
            }

            /// <summary>
            /// Reads BoundItem when the tap happens, so a recycled row selects the device it shows
            /// now; the command runs only if CanExecute accepts that device.
            /// </summary>
            private void RootLayout_Click(object sender, EventArgs e)
            {
                DeviceInformation item = BoundItem;
                if (ViewModel.SelectDeviceCommand.CanExecute(item))
                {
                    ViewModel.SelectDeviceCommand.Execute(item);
                }
            }
        }

        /// <summary>
        /// The items the adapter will show.
        /// </summary>
        private ObservableCollection<DeviceInformation> items;
        /// <summary>
        /// Contextual app info
        /// </summary>
        private Context context;
        /// <summary>
        /// The activity for which this adapter is handling the main recycled view
        /// </summary>
        private Activity activity;
        /// <summary>
        /// A reference to the sync setup view model, which provides the devices.
        /// </summary>
        private SettingsSyncSetupViewModel viewModel;
        /// <summary>
        /// A reference to the sync setup view model's binder.
        /// </summary>
        private SyncSetupViewModelBinder viewModelBinder;
        public ObservableCollection<DeviceInformation> Items => items;
        public bool IsBound { get; private set; } = false;

        public bool IsDisposing { get; set; }
        private CollectionBinder collectionBinder = new CollectionBinder();

        /// <summary>
        /// Zero rows while no collection is bound.
        /// </summary>
        public override int ItemCount => items?.Count ?? 0;

        public SyncDeviceItemAdapter(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public SyncDeviceItemAdapter() : base() { }

        /// <summary>
        /// Runs Unbind when the adapter is collected without an explicit unbind.
        /// </summary>
        ~SyncDeviceItemAdapter()
        {
            Unbind();
        }

        /// <summary>
        /// With the same Items collection only the stored references are replaced; a different
        /// collection unbinds first, and the new one is then handed to the collection binder.
        /// </summary>
        public void BindTo(Activity activity, Context context, SettingsSyncSetupViewModel viewModel, SyncSetupViewModelBinder viewModelBinder)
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
        /// Clears all references, so ItemCount becomes zero and new holders are placeholders until
        /// the next BindTo.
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
        /// IsDisposing is set before anything else so holders requested during teardown are
        /// placeholders; the collection binder is unbound and then disposed and set to null.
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
        /// Only holders with a bound device are unbound, with true signalling an upcoming rebind,
        /// and passed to the base class.
        /// </summary>
        public override void OnViewRecycled(Java.Lang.Object holder)
        {
            DeviceInformationBinding imbbh = (DeviceInformationBinding)holder;
            if (imbbh.BoundItem != null)
            {
                imbbh.Unbind(true);
                base.OnViewRecycled(holder);
            }
        }
        /// <summary>
        /// Returns null for positions outside the collection instead of throwing.
        /// </summary>
        public DeviceInformation GetSourceItem(int position) => items.ElementAtOrDefault(position);

        /// <summary>
        /// The row index doubles as the item id, so position 2 has id 2 whichever device is there.
        /// </summary>
        public override long GetItemId(int position) => position;

        public override bool OnFailedToRecycleView(Java.Lang.Object holder)
        {
            return base.OnFailedToRecycleView(holder);
        }

        /// <summary>
        /// A reused holder is detached from its old device first, so it never reacts to two devices
        /// at once.
        /// </summary>
        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            DeviceInformationBinding imbbh = (DeviceInformationBinding)holder;
            if (imbbh.BoundItem != null)
            {
                OnViewRecycled(holder);
            }
            imbbh.BindTo(items.ElementAtOrDefault(position));
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            // The placeholder over an empty LinearLayout gets no view fields from the initializer,
            // so every one of them stays null.
            if (IsDisposing || !IsBound)
            {
                return new DeviceInformationBinding(activity, context, viewModel, collectionBinder, new LinearLayout(context));
            }
            // Create a new View
            LayoutInflater layoutInflater = (LayoutInflater)context.GetSystemService(Context.LayoutInflaterService);
            // attachToRoot false lets RecyclerView attach the row while the row still takes the
            // parent's layout parameters.
            LinearLayout rootLayout = (LinearLayout)layoutInflater.Inflate(Resource.Layout.Item_SyncDevice_Layout, parent, false);

            // The view fields are assigned here instead of in the constructor, after the
            // constructor has run.
            DeviceInformationBinding result = new DeviceInformationBinding(activity, context, viewModel, collectionBinder, rootLayout)
            {
                tvName = rootLayout.FindViewById<TextView>(Resource.Id.tvName),
                tvManufacturerAndModel = rootLayout.FindViewById<TextView>(Resource.Id.tvManufacturerAndModel),
                tvOperatingSystemAndVersion = rootLayout.FindViewById<TextView>(Resource.Id.tvOperatingSystemAndVersion),
                llHint = rootLayout.FindViewById<LinearLayout>(Resource.Id.llHint),
                ivHint = rootLayout.FindViewById<ImageView>(Resource.Id.ivHint),
                tvMatchKind = rootLayout.FindViewById<TextView>(Resource.Id.tvMatchKind),
                tvHint = rootLayout.FindViewById<TextView>(Resource.Id.tvHint),
                tvLastTimeSync = rootLayout.FindViewById<TextView>(Resource.Id.tvLastTimeSync),
            };
            // The theme is applied to the activity with an extra array of resource ids.
            ThemeHelper.ApplyThemeTo(activity,
                new int[] { 2131231119 }
                );
            // The row background is set after theming to the current theme's transparent colour.
            rootLayout.SetBackgroundColor(ThemeManager.CurrentTheme.TransparentColor);
            return result;
        }
    }
}
