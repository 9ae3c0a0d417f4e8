/*
 * Holds one post in the image grid: its identifying data, tags and sources, plus up to five image
 * variants (thumbnail, medium, large, full and zoom) linked back to this item. Each variant setter
 * detaches the old image and attaches the new one, subscribing to its PropertyChanged. When any
 * variant's BitmapLoaded changes, the two loading-text flags are recalculated. Display properties
 * read colours from ThemeManager.CurrentTheme and scaling from State settings, and
 * UpdateSizesToOrientation re-raises them when the layout changes. Serialization is opt-in with
 * short JSON keys.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Android.Graphics;
using DalbeNia.Emvvm.Base;
using Android.Content;
using Android.OS;
using DalbeNia.BooruClient.Models;
using Newtonsoft.Json;
using BooruNav;
using DalbeNia.Enums;
using DalbeNia.Booru.Enums;
using DalbeNia.BooruClient.Models.Settings;
using static BooruNav.Services.ThemeManager;
using BooruNav.Services;
using BooruNav.Models.Settings;

namespace DalbeNia.Booru.Models
{
    [JsonObject(MemberSerialization.OptIn)]
    [global::Android.Runtime.Register("boorunav.Models.ImageDataItem")]
    public class ImageDataItem : ObservableObject
    {
        /// <summary>
        /// Stays null until NotifyFoundAsDownloadedOrQueued sets it to true; nothing here sets it
        /// back or to false.
        /// </summary>
        internal bool? HadAlreadyBeenDownloadedOrQueued { get; private set; }

        internal void NotifyFoundAsDownloadedOrQueued()
        {
            HadAlreadyBeenDownloadedOrQueued = true;
        }

        /// <summary>
        /// How many thumbnails one screen shows; fetching ahead is measured in screens of it.
        /// </summary>
        internal static int OnScreenAmount { get; set; } = 30;

        /// <summary>
        /// Neither this nor BooruProfile has a JsonProperty, so neither is part of the serialized
        /// form.
        /// </summary>
        internal BooruReference BooruReference { get; set; }

        internal BooruProfile BooruProfile { get; set; }

        /// <summary>
        /// The short JSON keys are the stored names; changing one means previously saved items no
        /// longer fill that property when read back.
        /// </summary>
        [JsonProperty("pg")]
        public int PageNumber { get; set; }

        [JsonProperty("pid")]
        public long PostId { get; set; }

        [JsonProperty("pl")]
        public string PostLink { get; set; }

        [JsonProperty("r")]
        internal Rating Rating { get; set; }

        [JsonProperty("t")]
        public List<TagReference> Tags { get; set; }

        [JsonProperty("SL")]
        internal string SourceLink { get; set; }

        internal bool P { get; set; }
        internal bool F { get; set; }

        /// <summary>
        /// Only the first item refreshes its thumbnail sizes. Every item re-raises the three
        /// layout-dependent properties so bindings reread them for the new orientation.
        /// </summary>
        internal void UpdateSizesToOrientation(bool isFirstItem = false)
        {
            if (isFirstItem)
            {
                Thumbnail?.UpdateSizes();
            }

            OnPropertyChanged(nameof(BackHighlight));
            OnPropertyChanged(nameof(MarginFlags));
            OnPropertyChanged(nameof(ThumbnailScalingStrategy));
        }

        /// <summary>
        /// Chooses between the two checkered background colours. A change notifies BackBrush, the
        /// derived colour, rather than BackHighlight itself.
        /// </summary>
        private bool backHighlight;
        public bool BackHighlight
        {
            get => backHighlight;
            set
            {
                if (backHighlight.Equals(value) == false)
                {
                    backHighlight = value;
                    OnPropertyChanged(nameof(BackBrush));
                }
            }
        }

        /// <summary>
        /// Switches the overlay between the unselected colour and transparent; the constructor sets
        /// it from the application mode.
        /// </summary>
        private bool frontShadow;
        public bool FrontShadow
        {
            get => frontShadow;
            set
            {
                if (frontShadow.Equals(value) == false)
                {
                    frontShadow = value;
                    OnPropertyChanged(nameof(FrontBrush));
                }
            }
        }

        /// <summary>
        /// Both colours are read from the current theme on every access, so a theme change shows
        /// once these names are notified again.
        /// </summary>
        public Color BackBrush => backHighlight ? ThemeManager.CurrentTheme.CheckeredBackground1Color : ThemeManager.CurrentTheme.CheckeredBackground2Color;
        public Color FrontBrush => frontShadow ? ThemeManager.CurrentTheme.UnselectedOverlayColor : ThemeManager.CurrentTheme.TransparentColor;

        #region Image Properties        
        /// <summary>
        /// All five image setters follow the same steps. The old image loses this item's handler
        /// and, when IsAutoUnlinkingEnabled, its back-link. The new image gets the back-link and
        /// the handler. SetProperty is called after the if block in every case.
        /// </summary>
        private BasicImageData fullImage;
        [JsonProperty("fi")]
        public BasicImageData FullImage
        {
            get => fullImage;
            set
            {
                if (fullImage != value)
                {
                    if (fullImage != null)
                    {
                        RemoveOnBitmapLoadedHandler(fullImage);

                        // With auto-unlinking off, the replaced image keeps pointing at this item
                        // even though this item no longer holds it.
                        if (IsAutoUnlinkingEnabled)
                        {
                            fullImage.ImageDataItem = null;
                        }
                    }

                    if (value != null)
                    {
                        value.ImageDataItem = this;
                        AddOnBitmapLoadedHandler(value);
                    }
                }
                SetProperty(ref fullImage, value);
            }
        }

        public int ItemId
        {
            get; set;
        }

        private BasicImageData largeImage;
        [JsonProperty("li")]
        public BasicImageData LargeImage
        {
            get => largeImage; set
            {
                if (largeImage != value)
                {
                    if (largeImage != null)
                    {
                        RemoveOnBitmapLoadedHandler(largeImage);

                        if (IsAutoUnlinkingEnabled)
                        {
                            largeImage.ImageDataItem = null;
                        }
                    }

                    if (value != null)
                    {
                        value.ImageDataItem = this;
                        AddOnBitmapLoadedHandler(value);
                    }
                }
                SetProperty(ref largeImage, value);
            }
        }

        private bool _loadingTextIsVisible;
        public bool LoadingTextIsVisible
        {
            get => _loadingTextIsVisible;
            set => SetProperty(ref _loadingTextIsVisible, value);
        }

        private bool _loadingTextIsVisibleOnZoom;
        public bool LoadingTextIsVisibleOnZoom
        {
            get => _loadingTextIsVisibleOnZoom;
            set => SetProperty(ref _loadingTextIsVisibleOnZoom, value);
        }

        /// <summary>
        /// The thumbnail text depends only on the medium image; the zoom text hides once any of the
        /// medium, large or zoom images has loaded. All three are read without null checks, so they
        /// must be set before any variant raises BitmapLoaded.
        /// </summary>
        private void UpdateLoadingTextVisibility()
        {
            LoadingTextIsVisible = !MediumImage.BitmapLoaded;
            LoadingTextIsVisibleOnZoom = !(MediumImage.BitmapLoaded || LargeImage.BitmapLoaded || ZoomImage.BitmapLoaded);
        }

        private BasicImageData mediumImage;
        [JsonProperty("mi")]
        public BasicImageData MediumImage
        {
            get => mediumImage; set
            {
                if (mediumImage != value)
                {
                    if (mediumImage != null)
                    {
                        RemoveOnBitmapLoadedHandler(mediumImage);

                        if (IsAutoUnlinkingEnabled)
                        {
                            mediumImage.ImageDataItem = null;
                        }
                    }

                    if (value != null)
                    {
                        value.ImageDataItem = this;
                        AddOnBitmapLoadedHandler(value);
                    }
                }
                SetProperty(ref mediumImage, value);
            }
        }

        private BasicImageData thumbnail;
        [JsonProperty("ti")]
        public BasicImageData Thumbnail
        {
            get => thumbnail;
            set
            {
                if (thumbnail != value)
                {
                    if (thumbnail != null)
                    {
                        RemoveOnBitmapLoadedHandler(thumbnail);

                        if (IsAutoUnlinkingEnabled)
                        {
                            thumbnail.ImageDataItem = null;
                        }
                    }

                    if (value != null)
                    {
                        value.ImageDataItem = this;
                        AddOnBitmapLoadedHandler(value);
                    }
                }
                SetProperty(ref thumbnail, value);
            }
        }

        /// <summary>
        /// If any link in the settings chain is missing, the enum's default value is returned.
        /// </summary>
        internal ThumbnailScalingStrategy ThumbnailScalingStrategy => State.SettingsSet?.DeviceSettings?.CurrentThumbnailGridSettings?.ScalingStrategy ?? default;

        private BasicImageData zoomImage;
        [JsonProperty("zi")]
        public BasicImageData ZoomImage
        {
            get => zoomImage; set
            {
                if (zoomImage != value)
                {
                    if (zoomImage != null)
                    {
                        RemoveOnBitmapLoadedHandler(zoomImage);

                        if (IsAutoUnlinkingEnabled)
                        {
                            zoomImage.ImageDataItem = null;
                        }
                    }

                    if (value != null)
                    {
                        value.ImageDataItem = this;
                        AddOnBitmapLoadedHandler(value);
                    }
                }
                SetProperty(ref zoomImage, value);
            }
        }

        /// <summary>
        /// True when any present variant has BitmapEnabled set; missing variants count as not in
        /// use.
        /// </summary>
        public bool IsInUse => (Thumbnail?.BitmapEnabled == true) || (MediumImage?.BitmapEnabled == true) || (LargeImage?.BitmapEnabled == true) || (FullImage?.BitmapEnabled == true) || (ZoomImage?.BitmapEnabled == true);

        /// <summary>
        /// Serialized under the key a; new items start active.
        /// </summary>
        [JsonProperty("a")]
        public bool Active { get; set; } = true;

        internal bool UseIDAsFilename { get; set; } = false;
        /// <summary>
        /// Decides whether replacing an image clears the old image's ImageDataItem back-link; it is
        /// on by default.
        /// </summary>
        internal bool IsAutoUnlinkingEnabled { get; set; } = true;
        #endregion

        /// <summary>
        /// Batch download mode starts items with the shadow overlay on and standard mode with it
        /// off. Any other mode, or no engine yet, leaves it false.
        /// </summary>
        public ImageDataItem() : base()
        {
            if (State.ApplicationEngine != null)
            {
                switch (State.ApplicationEngine.ApplicationMode)
                {
                    case ApplicationMode.StandardMode:
                        FrontShadow = false;
                        break;
                    case ApplicationMode.BatchDownloadMode:
                        FrontShadow = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Subscribing with the single named method lets RemoveOnBitmapLoadedHandler detach exactly
        /// the delegate added here.
        /// </summary>
        private void AddOnBitmapLoadedHandler(BasicImageData basicImageData)
        {
            basicImageData.PropertyChanged += BitmapLoaded_PropertyChanged;
        }

        private void RemoveOnBitmapLoadedHandler(BasicImageData basicImageData)
        {
            basicImageData.PropertyChanged -= BitmapLoaded_PropertyChanged;
        }

        /// <summary>
        /// Reacts only to BitmapLoaded; every other property change on an image is ignored.
        /// </summary>
        private void BitmapLoaded_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(BasicImageData.BitmapLoaded):
                    UpdateLoadingTextVisibility();
                    break;
            }
        }

        /// <summary>
        /// Four flags for the view's margins, re-raised by UpdateSizesToOrientation.
        /// </summary>
        private (bool, bool, bool, bool) marginFlags;
        internal (bool, bool, bool, bool) MarginFlags
        {
            get => marginFlags;
            set => SetProperty(ref marginFlags, value);
        }

        public int? ParentId { get; set; }

        /// <summary>
        /// Gives a single-source view of Sources. Reading returns the first entry, or null when the
        /// list is null or empty. Writing replaces the whole list: setting it while Sources holds
        /// three entries leaves just the new one.
        /// </summary>
        public string Source
        {
            get => Sources?.Count > 0 ? Sources[0] : null;
            set => Sources = new List<string> { value };
        }

        [JsonProperty("s")]
        public List<string> Sources { get; set; }

        [JsonProperty("sc")]
        public int Score { get; set; }
        [JsonProperty("d")]
        public DateTime Date { get; set; }
        [JsonProperty("ud")]
        public DateTime UpdatedOn { get; set; }

        /// <summary>
        /// Under opt-in serialization this member would be skipped anyway; the attribute only
        /// states it.
        /// </summary>
        [JsonIgnore]
        internal int GroupId { get; set; } = 0;

        #region IDisposable
        public void Dispose()
        {

        }
        #endregion

        [JsonIgnore]
        internal bool IsMiddleHeader { get; set; }

        [JsonIgnore]
        internal string LeftHeaderText { get; set; }

        [JsonIgnore]
        internal string RightHeaderText { get; set; }
    }
}
