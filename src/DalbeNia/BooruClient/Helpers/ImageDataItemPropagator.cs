/*
 * Fills, trims and restores the five size variants of an image item: full, zoom, large, medium and
 * thumbnail. Propagate fills empty slots from the largest one present, then swaps in faux copies
 * or shared references according to data-saving level, video support, quality mode and ad-free
 * settings, using CreateFauxImageOf to build the copies. LocalImagePropagateAsync points the sized
 * variants at a gallery file found for the full image. Depropagate and DepropagateClone clear
 * shared and faux slots again, either on the item itself or on a clone.
 */
using System;
using System.Threading.Tasks;
using BooruNav.Enums;
using BooruNav.Interfaces;
using BooruNav.Services;
using DalbeNia.Booru.Models;
using DalbeNia.BooruClient.Models.ImageData;

namespace DalbeNia.BooruClient.Helpers
{
    static class ImageDataItemPropagator
    {
        internal static ImageDataItem Propagate(ImageDataItem idi)
        {
            // Auto-unlinking stays off while variants are reassigned and is switched back on just
            // before returning; every method here brackets its assignments this way.
            idi.IsAutoUnlinkingEnabled = false;

            // The first non-null variant, from largest to smallest, fills every empty slot, so all
            // five are set as long as one was.
            BasicImageData defaultBid = idi.FullImage ?? idi.ZoomImage
                                        ?? idi.LargeImage ?? idi.MediumImage
                                        ?? idi.Thumbnail;

            idi.FullImage = idi.FullImage ?? defaultBid;
            idi.ZoomImage = idi.ZoomImage ?? defaultBid;
            idi.LargeImage = idi.LargeImage ?? defaultBid;
            idi.MediumImage = idi.MediumImage ?? defaultBid;
            idi.Thumbnail = idi.Thumbnail ?? defaultBid;


            // Each saving level replaces the variants it covers with faux copies pointing at the
            // thumbnail's Uri but keeping the original size; enforceVariant forces a new object,
            // so setting its Uri leaves the shared source unchanged.
            switch (DeviceResourcesManager.DataSavingMode)
            {
                case DataSavingMode.Greater:
                    idi.ZoomImage = CreateFauxImageOf<ZoomImageData>(idi.ZoomImage,
                                     VisualContentType.ZoomImage, true);
                    idi.ZoomImage.Uri = idi.Thumbnail.Uri;

                    idi.LargeImage = CreateFauxImageOf<LargeImageData>(idi.ZoomImage,
                                     VisualContentType.LargeImage, true);

                    idi.MediumImage = CreateFauxImageOf<MediumImageData>(idi.ZoomImage,
                                     VisualContentType.MediumImage, true);
                    break;
                case DataSavingMode.Normal:
                    idi.LargeImage = CreateFauxImageOf<LargeImageData>(idi.LargeImage,
                                     VisualContentType.LargeImage, true);
                    idi.LargeImage.Uri = idi.Thumbnail.Uri;

                    idi.MediumImage = CreateFauxImageOf<MediumImageData>(idi.LargeImage,
                                     VisualContentType.MediumImage, true);
                    break;
                case DataSavingMode.Lesser:
                    idi.MediumImage = CreateFauxImageOf<MediumImageData>(idi.MediumImage,
                                     VisualContentType.MediumImage, true);
                    idi.MediumImage.Uri = idi.Thumbnail.Uri;
                    break;
            }


            // Any smaller variant that differs from the full image but is an OS-playable video is
            // replaced by the full image itself.
            if (idi.FullImage != null && idi.ZoomImage != idi.FullImage
                && idi.ZoomImage.IsOSCompatibleVideo)
            {
                idi.ZoomImage = idi.FullImage;
            }
            if (idi.FullImage != null && idi.LargeImage != idi.FullImage
                && idi.LargeImage.IsOSCompatibleVideo)
            {
                idi.LargeImage = idi.FullImage;
            }
            if (idi.FullImage != null && idi.MediumImage != idi.FullImage
                && idi.MediumImage.IsOSCompatibleVideo)
            {
                idi.MediumImage = idi.FullImage;
            }

            // Outside quality mode, a large variant that is the full image and has more than half
            // the screen's pixels gets a faux MediumImageData copy. Without enforceVariant, the
            // full image itself comes back when the decode heights differ by under a tenth. Medium
            // follows if it was also the full image.
            if (BooruNav.State.SettingsSet.DeviceSettings.ImageQualityMode != ImageQualityMode.Quality
                && idi.FullImage != null
                && idi.LargeImage == idi.FullImage
                && idi.LargeImage.Pixels > BooruNav.State.Screen.Pixels / 2d)
            {
                idi.LargeImage = CreateFauxImageOf<MediumImageData>(idi.FullImage,
                                 VisualContentType.MediumImage);
                if (idi.MediumImage == idi.FullImage)
                {
                    idi.MediumImage = idi.LargeImage;
                }
            }


            if (BooruNav.State.IsInitialized
                && BooruNav.State.IAPManager != null
                && BooruNav.State.IAPManager.IsAdFree
                && BooruNav.State.SettingsSet.LocalSettings.SuperHeavyDataConsumptionMode
                && !idi.MediumImage.IsOSCompatibleVideo)
            {

                // Thumbnail takes the medium variant's Uri and size and is resized on load; it is
                // changed in place, so any slot sharing that object changes too.
                idi.Thumbnail.Uri = idi.MediumImage.Uri;
                idi.Thumbnail.ForceAllowLookForFileInGallery();
                idi.Thumbnail.Width = idi.MediumImage.Width;
                idi.Thumbnail.Height = idi.MediumImage.Height;
                idi.Thumbnail.BitmapResizingEnabled = true;
                idi.Thumbnail.DisplayHandler = DisplayHandler.Glide;

                idi.MediumImage.DisplayHandler = DisplayHandler.Glide;
            }

            if ((BooruNav.State.IAPManager?.IsAdFree ?? false)
                && BooruNav.State.SettingsSet?.DeviceSettings?.UseCachingForImprovingPerformance == true)
            {
                // A null variant counts as video here and is skipped.
                if (!(idi.MediumImage?.IsOSCompatibleVideo ?? true))
                {
                    idi.MediumImage.DisplayHandler = DisplayHandler.Glide;
                }
                if (!(idi.LargeImage?.IsOSCompatibleVideo ?? true))
                {
                    idi.LargeImage.DisplayHandler = DisplayHandler.Glide;
                }

                if (idi.LargeImage == idi.ZoomImage)
                {
                    idi.ZoomImage = CreateFauxImageOf<FullImageData>(idi.LargeImage,
                                 VisualContentType.LargeImage);
                }
                if (idi.LargeImage == idi.FullImage)
                {
                    idi.FullImage = idi.ZoomImage;
                }

                if (!(idi.ZoomImage?.IsOSCompatibleVideo ?? true))
                {
                    idi.ZoomImage.DisplayHandler = DisplayHandler.Glide;
                }
                if (!(idi.FullImage?.IsOSCompatibleVideo ?? true))
                {
                    idi.FullImage.DisplayHandler = DisplayHandler.Glide;
                }
            }

            //Remove the duplicates
            if (idi.LargeImage == idi.ZoomImage)
            {
                // CreateFauxImageOf may return the large variant itself, in which case large and
                // zoom stay shared; a full image equal to large then takes zoom's value.
                idi.ZoomImage = CreateFauxImageOf<FullImageData>(idi.LargeImage,
                                VisualContentType.LargeImage);
            }
            if (idi.LargeImage == idi.FullImage)
            {
                idi.FullImage = idi.ZoomImage;
            }


            idi.IsAutoUnlinkingEnabled = true;

            return idi;
        }

        internal static async Task<ImageDataItem> LocalImagePropagateAsync(ImageDataItem idi)
        {
            idi.IsAutoUnlinkingEnabled = false;
            // Only the full image is searched for in the gallery, and HaveLookedForFileInGallery
            // stops repeated searches on the same object.
            BasicImageData bid = idi?.FullImage;

            if ((BooruNav.State.IAPManager?.IsAdFree ?? false)
                && BooruNav.State.SettingsSet?.DeviceSettings?.LoadContentFromLocalIfAvailable == true
                && bid != null)
            {
                if (!bid.HaveLookedForFileInGallery)
                {
                    await (idi.FullImage.LookForFileInGalleryAsync());
                }
                // A found local file is copied onto medium, large and zoom, but not onto the
                // thumbnail.
                if (bid.LocalUri != null)
                {
                    idi.MediumImage.LocalUri = idi.LargeImage.LocalUri = idi.ZoomImage.LocalUri = bid.LocalUri;
                    idi.MediumImage.LocalRelativePath = idi.LargeImage.LocalRelativePath = idi.ZoomImage.LocalRelativePath = bid.LocalRelativePath;
                }
            }

            idi.IsAutoUnlinkingEnabled = true;
            return idi;
        }

        /// <summary>
        /// Each variant, checked from zoom down to thumbnail, is cleared when it is faux or equals
        /// the nearest larger variant still set. With all five slots holding one real object, zoom,
        /// large, medium and thumbnail are cleared in turn and only full remains. A checked variant
        /// must be non-null unless it equals that larger one, since FauxImage is read on it.
        /// </summary>
        internal static ImageDataItem Depropagate(ImageDataItem idi)
        {
            idi.IsAutoUnlinkingEnabled = false;

            if (idi.ZoomImage == idi.FullImage || idi.ZoomImage.FauxImage)
            {
                idi.ZoomImage = null;
            }

            if (idi.LargeImage == (idi.ZoomImage ?? idi.FullImage) || idi.LargeImage.FauxImage)
            {
                idi.LargeImage = null;
            }

            if (idi.MediumImage == (idi.LargeImage ?? idi.ZoomImage ?? idi.FullImage) || idi.MediumImage.FauxImage)
            {
                idi.MediumImage = null;
            }

            if (idi.Thumbnail == (idi.MediumImage ?? idi.LargeImage ?? idi.ZoomImage ?? idi.FullImage) || idi.Thumbnail.FauxImage)
            {
                idi.Thumbnail = null;
            }

            idi.IsAutoUnlinkingEnabled = true;
            return idi;
        }

        /// <summary>
        /// Runs Depropagate's tests on source but clears slots on clone, leaving source unchanged;
        /// each comparison therefore uses source's original larger variants, not the ones already
        /// cleared.
        /// </summary>
        internal static ImageDataItem DepropagateClone(ImageDataItem source, ImageDataItem clone)
        {
            clone.IsAutoUnlinkingEnabled = false;

            if (source.ZoomImage == source.FullImage || source.ZoomImage.FauxImage)
            {
                clone.ZoomImage = null;
            }
            if (source.LargeImage == (source.ZoomImage ?? source.FullImage) || source.LargeImage.FauxImage)
            {
                clone.LargeImage = null;
            }
            if (source.MediumImage == (source.LargeImage ?? source.ZoomImage ?? source.FullImage) || source.MediumImage.FauxImage)
            {
                clone.MediumImage = null;
            }
            if (source.Thumbnail == (source.MediumImage ?? source.LargeImage ?? source.ZoomImage ?? source.FullImage) || source.Thumbnail.FauxImage)
            {
                clone.Thumbnail = null;
            }

            clone.IsAutoUnlinkingEnabled = true;

            return clone;
        }


        /// <summary>
        /// Builds a T with the source's Uri, size and cache flag, marked faux and resizable, using
        /// the given content type or the source's. Unless enforceVariant is set, the source is
        /// returned when the decode heights differ by less than a tenth of the source's. For a
        /// source at 1000, a copy at 950 differs by 50, under 100, so the source comes back; a copy
        /// at 800 is returned.
        /// </summary>
        internal static BasicImageData CreateFauxImageOf<T>(BasicImageData source,
            VisualContentType? visualContentType = null,
            bool enforceVariant = false)
            where T : BasicImageData, new()
        {
            T faux = new T();
            faux.Uri = source.Uri;
            faux.Width = source.Width;
            faux.Height = source.Height;
            faux.BitmapCacheEnabled = source.BitmapCacheEnabled;
            faux.BitmapResizingEnabled = true;
            faux.FauxImage = true;
            faux.VisualContentType = visualContentType ?? source.VisualContentType;

            if (!enforceVariant && Math.Abs(faux.DecodeHeight - source.DecodeHeight) < (source.DecodeHeight / 10d))
            {
                return source;
            }

            return faux;
        }

    }
}
