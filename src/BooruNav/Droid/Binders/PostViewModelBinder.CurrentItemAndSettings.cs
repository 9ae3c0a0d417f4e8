/*
 * Exposes the item and adapter binding at the view model's selected index, and reacts to settings
 * changes. CurrentIsOSCompatibleVideoItem reads CurrentImageDataItem, so both follow
 * SelectedIndex. SettingsChanged, a PropertyChanged handler on State.SettingsSet, turns the mute
 * setting into the playback state and the share setting into the share button's visibility, which
 * is set on the UI thread through Marshaller. A RelativeLayout subclass that only adds
 * constructors is declared alongside.
 */
using Android.Animation;
using Android.Content.Res;
using DalbeNia.Emvvm.Base;
using DalbeNia.Emvvm.Binding;
using DalbeNia.Emvvm.Helpers;
using DalbeNia.Emvvm.Interfaces;
using DalbeNia.Helpers;
using DalbeNia.Services;
using BooruNav.Droid.Adapters;
using BooruNav.Enums;
using BooruNav.Models.Settings;
using BooruNav.Services;
using BooruNav.ViewModels;
using Refractored.Fab;
using System;
using System.ComponentModel;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.DrawerLayout.Widget;
using AndroidX.ViewPager.Widget;
using BooruNav.Droid.Views;
using Bumptech.Glide;
using Com.Google.Android.Exoplayer2;
using Com.Google.Android.Exoplayer2.Source;
using Com.Google.Android.Exoplayer2.Upstream;
using Google.Android.Material.Internal;
using DalbeNia.Booru.Models;

namespace BooruNav.Droid.Binders
{
    partial class PostViewModelBinder
    {
        public ImageDataItem CurrentImageDataItem
        {
            get
            {
                // The view model's SelectedIndex is read as given; an empty list yields null.
                if (postViewModel == null || postViewModel.Items.Count == 0)
                    return null;
                return postViewModel.Items[postViewModel.SelectedIndex];
            }
        }

        public PostsFlipViewerAdapter.Binding CurrentBinding
        {
            get
            {
                // With no adapter there is no binding, so null comes back; otherwise the adapter
                // is asked for the binding at the same SelectedIndex that CurrentImageDataItem
                // uses.
                if (postsFlipViewerAdapter == null)
                    return null;
                else
                    return postsFlipViewerAdapter.GetBinding(postViewModel.SelectedIndex);
            }
        }

        public bool CurrentIsOSCompatibleVideoItem
        {
            get
            {
                var current = CurrentImageDataItem;
                // True only when there is a current item, it has a MediumImage, and that image
                // reports IsOSCompatibleVideo; a missing item or image gives false rather than
                // throwing.
                return
                    current != null &&
                    current.MediumImage != null &&
                    current.MediumImage.IsOSCompatibleVideo;
            }
        }

        #region Settings Changed

        /// <summary>
        /// No layout has this button, so it stays null; SettingsChanged, the only caller, is never subscribed.
        /// </summary>
        private View shareGroupButton;

        public void UpdateShareGroupButtonEnabled()
        {
            // Marshaller runs the change at once on the UI thread or posts it there, and swallows
            // exceptions thrown by the work.
            Marshaller.MarshalTask(() =>
            {
                // Only an explicit false hides the button; a null SettingsSet, CloudSettings or
                // setting leaves it visible.
                shareGroupButton.Visibility = State.SettingsSet?.CloudSettings?.ShareImagesOnBoorus != false
                    ? ViewStates.Visible
                    : ViewStates.Gone;
            });
        }

        private void SettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            // Every exception in the handler is caught here, so the code raising PropertyChanged
            // never sees it.
            try
            {
                // Once unbound, the handler unsubscribes itself the next time any setting changes,
                // since no other unhook is shown here.
                if (postViewModel == null)
                {
                    State.SettingsSet.PropertyChanged -= SettingsChanged;
                    return;
                }

                // nameof yields only the member name, such as "IsMuted", not the path through
                // DeviceSettings or CloudSettings.
                switch (e.PropertyName)
                {
                    // With IsMuted true the Muted bit is set; with false or null it is cleared;
                    // the other bits of _playbackState are kept either way.
                    case nameof(State.SettingsSet.DeviceSettings.IsMuted):
                        // The mute bit of the current state is replaced by the setting's value.
                        SetPlaybackState((_playbackState & ~PlaybackState.Muted) |
                                            (State.SettingsSet?.DeviceSettings?.IsMuted == true
                                                ? PlaybackState.Muted : 0));
                        break;

                    case nameof(State.SettingsSet.CloudSettings.ShareImagesOnBoorus):
                        UpdateShareGroupButtonEnabled();
                        break;
                }
            }
            catch (Exception) { }
        }
        #endregion
    }
    /// <summary>
    /// It adds nothing over RelativeLayout; the extra constructors let layout inflation and JNI
    /// create it.
    /// </summary>
    class DetectableRelativeLayout : RelativeLayout
    {
        public DetectableRelativeLayout(Context context) : base(context) { }

        public DetectableRelativeLayout(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }

        public DetectableRelativeLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public DetectableRelativeLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
    }
}
