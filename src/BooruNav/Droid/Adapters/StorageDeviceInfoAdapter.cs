/*
 * Shows a settings list of storage devices, where each row has a name, a path, a usage bar, usage
 * text and a radio button for choosing the default. The adapter keeps one Binding per
 * StorageDeviceInfo in the items collection, and BindingHelper updates these bindings whenever the
 * collection changes. GetView inflates a row once per binding, then fills it by replaying a
 * property change for every listened property. Later PropertyChanged events from a device are
 * routed to its binding and written to that row's views. Clicking a row or its radio button runs
 * the view model's SetDefaultStoragePathCommand for that row's device.
 */
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using BooruNav.Helpers;
using BooruNav.ViewModels;
using BooruNav.Services;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Binding;
using DalbeNia.Emvvm.Helpers;
using DalbeNia.Emvvm.Interfaces;
using DalbeNia.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Android.App;
using Android.Runtime;
using DalbeNia.Models;

namespace BooruNav.Droid.Adapters
{
	[Register("boorunav.Droid.Adapters.StorageDeviceInfoAdapter")]
	internal class StorageDeviceInfoAdapter : BaseAdapter, DalbeNia.Emvvm.Interfaces.IBindable
    {
        /// <summary>
        /// Click handler shared by rows and radio buttons and bound to the adapter; it finds the
        /// row by comparing the clicked view with each binding's layout and radio button, so a
        /// click on a view that no binding holds does nothing.
        /// </summary>
        [Register("boorunav.Droid.Adapters.StorageDeviceInfoAdapter_SetDefaultClickListener")]
        public class SetDefaultClickListener : JavaSimpleBinder<StorageDeviceInfoAdapter, SetDefaultClickListener>, View.IOnClickListener
        {
            public SetDefaultClickListener() : base()
            {
                
            }
            
            /// <summary>
            /// JNI constructor used by the Android runtime when it wraps an existing Java instance.
            /// </summary>
            public SetDefaultClickListener(IntPtr j, Android.Runtime.JniHandleOwnership k) : base(j, k)
            {
            }

            public void OnClick(View v)
            {
                var adapter = boundItem;
                var binding = adapter.bindings.Find(x => x.Layout == v || x.IsDefaultRadioButton == v);
                if(binding != null)
                {
                    // The command receives the device itself; CanExecute is checked first, so a
                    // refused command is skipped without any feedback.
                    if (adapter.viewModel.SetDefaultStoragePathCommand.CanExecute(binding.StorageDeviceInfo))
                        adapter.viewModel.SetDefaultStoragePathCommand.Execute(binding.StorageDeviceInfo);
                }
            }
        }

        private Android.App.Activity activity;
        private Context context;
        private ObservableCollection<StorageDeviceInfo> items;
        private SettingsViewModel viewModel;

        /// <summary>
        /// True once an items collection has been supplied; the JNI constructor leaves it false.
        /// </summary>
        public bool IsBound { get { return items != null; } }
        /// <summary>
        /// Holds one device and the views of its row; the view fields stay null until GetView
        /// inflates the row.
        /// </summary>
        private class Binding : IUIBinding
        {
            public StorageDeviceInfo StorageDeviceInfo;

            public ProgressBar ProgressBar;
            public TextView UsagePercentageTextView;
            public TextView UsageBytesTextView;
            public TextView NameTextView;
            public TextView PathTextView;
            public RadioButton IsDefaultRadioButton;
            public LinearLayout Layout;

            public ObservableObject BoundItem { get { return StorageDeviceInfo; } set { StorageDeviceInfo = (StorageDeviceInfo)value; } }

            public bool IsBound => BoundItem != null;

            /// <summary>
            /// All fields are set, meaning the row is inflated and the device is attached, so its
            /// views may be written.
            /// </summary>
            public bool CanBeUsed()
            {
                return StorageDeviceInfo != null && ProgressBar != null &&
                    UsagePercentageTextView != null && UsageBytesTextView != null &&
                    NameTextView != null && PathTextView != null && IsDefaultRadioButton != null &&
                    Layout != null;
            }

            /// <summary>
            /// A device with no views at all; a partly filled binding is neither usable nor in need
            /// of a view.
            /// </summary>
            public bool NeedsView()
            {
                return StorageDeviceInfo != null && (ProgressBar == null &&
                    UsagePercentageTextView == null && UsageBytesTextView == null &&
                    NameTextView == null && PathTextView == null && IsDefaultRadioButton == null &&
                    Layout == null);
            }

            /// <summary>
            /// Lets a PropertyChanged sender be matched to its binding, whether the sender is the
            /// device or one of the row's views.
            /// </summary>
            public bool OwnsObject(object obj)
            {
                return StorageDeviceInfo == obj || ProgressBar == obj || UsagePercentageTextView == obj ||
                    UsageBytesTextView == obj || NameTextView == obj || PathTextView == obj ||
                    IsDefaultRadioButton == obj || Layout == obj;
            }

            /// <summary>
            /// Releases the row's views but leaves StorageDeviceInfo set, so NeedsView returns true
            /// afterwards.
            /// </summary>
            public void Dispose()
            {
                GCHelper.DisposeAndSetNull(ref ProgressBar);
                GCHelper.DisposeAndSetNull(ref UsagePercentageTextView);
                GCHelper.DisposeAndSetNull(ref UsageBytesTextView);
                GCHelper.DisposeAndSetNull(ref NameTextView);
                GCHelper.DisposeAndSetNull(ref PathTextView);
                GCHelper.DisposeAndSetNull(ref IsDefaultRadioButton);
                GCHelper.DisposeAndSetNull(ref Layout);
                Layout = null;
            }
        }

        /// <summary>
        /// Properties that drive a row; GetView replays each of them once to fill a newly inflated
        /// row.
        /// </summary>
        private static readonly string[] listeningStorageDeviceInfoProperties = {
            nameof(StorageDeviceInfo.Name),
            nameof(StorageDeviceInfo.Path),
            nameof(StorageDeviceInfo.UsagePercentage),
            nameof(StorageDeviceInfo.UsedSpaceBytes),
            nameof(StorageDeviceInfo.TotalSpaceBytes),
            nameof(StorageDeviceInfo.IsDefault)
        };

        private List<Binding> bindings = new List<Binding>();

        public StorageDeviceInfoAdapter(IntPtr j, Android.Runtime.JniHandleOwnership k) : base(j, k)
        {
        }

        public StorageDeviceInfoAdapter(Android.App.Activity activity, Context context, ObservableCollection<StorageDeviceInfo> items, SettingsViewModel viewModel)
        {
            this.activity = activity;
            this.context = context;
            this.items = items;
            this.viewModel = viewModel;

            items.CollectionChanged += Items_CollectionChanged;
            // Replays the existing contents as one Add, so bindings are created for devices
            // already present and not only for later changes.
            Items_CollectionChanged(null, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, items));
        }
        
        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Brings the bindings in line with the change and hooks each item's property changes
            // to the handler below.
            BindingHelper.UpdateBindingsFor(items, e, bindings, StorageDeviceInfo_PropertyChanged);

            try
            {
                NotifyDataSetChanged();
            }
            catch(Exception)
            {

            }
        }

        private void StorageDeviceInfo_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // GetView passes the Binding itself as the sender when filling a row; real device
            // events send the device, which OwnsObject then matches.
            var b = sender as Binding;

            var binding = b ?? bindings.Find(x => x.OwnsObject(sender));

            if (binding == null || !binding.CanBeUsed())
                return;
            
            // The UI work is handed to Marshaller together with the activity; CanBeUsed is checked
            // again inside because the binding may lose its views before the task runs.
            Marshaller.MarshalTask(() => {
                if (!binding.CanBeUsed())
                    return;

                switch (e.PropertyName)
                {
                    case nameof(StorageDeviceInfo.Name):
                        binding.NameTextView.Text = binding.StorageDeviceInfo.Name;
                        break;
                    case nameof(StorageDeviceInfo.Path):
                        binding.PathTextView.Text = binding.StorageDeviceInfo.DisplayPath;
                        break;
                    case nameof(StorageDeviceInfo.UsagePercentage):
                        int mappedProgress = 0;
                        // UsagePercentage is scaled by 100, so 0.425 gives 42 because the cast
                        // truncates; a negative value shows as 0%.
                        if (binding.StorageDeviceInfo.UsagePercentage >= 0)
                            mappedProgress = (int)(binding.StorageDeviceInfo.UsagePercentage * 100);
                        binding.ProgressBar.Progress = mappedProgress;
                        binding.UsagePercentageTextView.Text = mappedProgress.ToString() + "%";
                       // Bytes are shown in decimal gigabytes with up to two decimals, so
                       // 2,500,000,000 used of 64,000,000,000 reads "2.5 GB/ 64 GB"; this text is
                       // refreshed only when UsagePercentage changes.
                       binding.UsageBytesTextView.Text =
                         ((decimal)binding.StorageDeviceInfo.UsedSpaceBytes / 1000 / 1000 / 1000).ToString("0.##")
                         + " GB/ "
                         + ((decimal)binding.StorageDeviceInfo.TotalSpaceBytes / 1000 / 1000 / 1000).ToString("0.##")
                         + " GB";
                        break;
                    case nameof(StorageDeviceInfo.IsDefault):
                        binding.IsDefaultRadioButton.Checked = binding.StorageDeviceInfo.IsDefault;
                        break;
                }

            }, activity);
        }
        
        /// <summary>
        /// Returns the position rather than the device; GetSourceItem gives the device.
        /// </summary>
        public override Java.Lang.Object GetItem(int position)
        {
            return position;
        }
        public StorageDeviceInfo GetSourceItem(int position)
        {
            return items[position];
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        /// <summary>
        /// convertView is ignored: each binding inflates its own row once and returns that same
        /// view afterwards, and a position without a binding gets a blank view from UIHelper.
        /// </summary>
        public override Android.Views.View GetView(int position, Android.Views.View convertView, Android.Views.ViewGroup parent)
        {
            var downloadInfo = items[position];
            var binding = bindings.Find(x => x.StorageDeviceInfo == downloadInfo);

            if (binding != null && binding.NeedsView())
            {
                LayoutInflater inflater = (LayoutInflater)context.GetSystemService(Context.LayoutInflaterService);
                LinearLayout convView = (LinearLayout)inflater.Inflate(Resource.Layout.listing_storage_device, parent, false);

                binding.Layout = convView;

                binding.NameTextView = convView.FindViewById<TextView>(Resource.Id.listing_storage_device_name_txt_view);
                binding.UsagePercentageTextView = convView.FindViewById<TextView>(Resource.Id.listing_storage_device_usage_proc_txt_view);
                binding.UsageBytesTextView = convView.FindViewById<TextView>(Resource.Id.listing_storage_device_usage_byte_txt_view);
                binding.PathTextView = convView.FindViewById<TextView>(Resource.Id.listing_storage_device_path_txt_view);
                binding.ProgressBar = convView.FindViewById<ProgressBar>(Resource.Id.listing_storage_device_usage_progress);
                binding.IsDefaultRadioButton = convView.FindViewById<RadioButton>(Resource.Id.listing_storage_device_is_default);

                // Each view gets its own listener bound to the adapter, and OnClick works out the
                // row from the clicked view.
                binding.Layout.SetOnClickListener(new SetDefaultClickListener().BindTo(this));
                binding.IsDefaultRadioButton.SetOnClickListener(new SetDefaultClickListener().BindTo(this));

                foreach (var listeningProperty in listeningStorageDeviceInfoProperties)
                    StorageDeviceInfo_PropertyChanged(binding, new PropertyChangedEventArgs(listeningProperty));

                // The theme is applied after filling, to the freshly inflated bar and radio button
                // only.
                ThemeHelper.ApplyThemeTo(activity, progressBars: new ProgressBar[] { binding.ProgressBar }, radioButtons: new RadioButton[] { binding.IsDefaultRadioButton });

                return convView;
            }
            else if (binding != null)
            {
                return binding.Layout;
            }

            return UIHelper.GetBlankView(context);
        }

        public override int Count => items.Count;
    }
}
