/*
 * Derives device-dependent limits from settings, screen size and Android and OpenGL queries: how
 * many images and thumbnails to preload in each direction, target content sizes and quality
 * multipliers per content type, memory budgets, core count and maximum texture size. The bandwidth
 * level selects a DataSavingMode, which drives the preload counts, and a selected booru profile
 * implementing IDataSavingOverridingAPIHandler can only lower each count. Costly device readings
 * are cached in static fields: core count, maximum RAM and texture size once obtained, and
 * available RAM for ten seconds.
 */
using Newtonsoft.Json;
using System;
using DalbeNia.Models.Settings;
using BooruNav.Services;
using BooruNav.Interfaces;
using Android.OS;
using static Android.Renderscripts.ScriptGroup;
using Android.Graphics.Drawables;
using Android.Media;
using DalbeNia.BooruClient.Interfaces.BooruAPIHandlers;

namespace BooruNav.Services
{
    static class DeviceResourcesManager
    {
        /// <summary>
        /// Zero marks the value as not yet computed.
        /// </summary>
        static int maxAvailableRAMInMB = 0;
        static int availableRAMInMB;
        static DateTime? LastMemoryAvailableReadTime = null;
        static int? processorCoresCount = null;
        /// <summary>
        /// (-1, -1) marks the texture size as not yet read from OpenGL.
        /// </summary>
        static (double ContentWidth, double ContentHeight) maximumTextureSizeForDevice = (-1.0, -1.0);

        internal static int AllowPreloadingNextImagesAmount
        {
            get
            {
                int value;
                switch(DataSavingMode)
                {
                    // Bandwidth and latency levels are used by their integer values; integer
                    // division truncates toward zero and the result is floored at 1. For levels
                    // casting to 6 and 3: 6 - 2 + 3 / 2 = 5, then 5 / 2 = 2.
                    case DataSavingMode.No:
                    default:
                        value = (int)State.SettingsSet.DeviceSettings.BandwidthLevel - 2 
                            + (int)State.SettingsSet.DeviceSettings.LatencyLevel / 2;
                        value = Math.Max(value / 2, 1);
                        break;

                    // Any data-saving mode turns off preloading of next full images.
                    case DataSavingMode.Greater:
                    case DataSavingMode.Normal:
                    case DataSavingMode.Lesser:
                        value = 0;
                        break;
                }

                // A profile item implementing the override interface can only lower the amount
                // through Math.Min; any other item or a null settings chain leaves it unchanged.
                var booruAPIHandler = State.SettingsSet?.LocalSettings?.SelectedBooruProfileItem as IDataSavingOverridingAPIHandler;

                if(booruAPIHandler != null)
                {
                    value = Math.Min(value, booruAPIHandler.AllowPreloadingNextImagesAmount);
                }

                return value;
            }
        }
        
        internal static int AllowPreloadingPreviousImagesAmount
        {
            get
            {
                int value = AllowPreloadingNextImagesAmount < 2 ? 1 : 1;

                // Same override rule as for next images.
                var booruAPIHandler = State.SettingsSet?.LocalSettings?.SelectedBooruProfileItem as IDataSavingOverridingAPIHandler;

                if (booruAPIHandler != null)
                {
                    value = Math.Min(value, booruAPIHandler.AllowPreloadingPreviousImagesAmount);
                }

                return value;
            }
        }
       
        internal static int AllowPreloadingNextThumbnailsAmount
        {
            get
            {
                int value;
                switch (DataSavingMode)
                {
                    case DataSavingMode.Greater:
                        value = 1;
                        break;

                    case DataSavingMode.Normal:
                        value = 2;
                        break;

                    case DataSavingMode.Lesser:
                        value = 2;
                        break;

                    // Latency level 5 gives (5 + 2) / 2 = 3; the floor of 2 keeps this mode at two
                    // thumbnails or more before the profile override.
                    case DataSavingMode.No:
                    default:
                        value = (int)State.SettingsSet.DeviceSettings.LatencyLevel + 2;
                        value = Math.Max(value / 2, 2);
                        break;
                }
                var booruAPIHandler = State.SettingsSet?.LocalSettings?.SelectedBooruProfileItem as IDataSavingOverridingAPIHandler;

                if (booruAPIHandler != null)
                {
                    value = Math.Min(value, booruAPIHandler.AllowPreloadingNextThumbnailsAmount);
                }

                return value;
            }
        }
        
        internal static int AllowPreloadingPreviousThumbnailsAmount
        {
            get
            {
                // Two previous thumbnails only when more than three next ones are allowed,
                // otherwise one, then capped by the profile.
                int value = AllowPreloadingNextThumbnailsAmount > 3 ? 2 : 1;

                var booruAPIHandler = State.SettingsSet?.LocalSettings?.SelectedBooruProfileItem as IDataSavingOverridingAPIHandler;

                if (booruAPIHandler != null)
                {
                    value = Math.Min(value, booruAPIHandler.AllowPreloadingPreviousThumbnailsAmount);
                }

                return value;
            }
        }
        
        internal static DataSavingMode DataSavingMode
        {
            get
            {
                // Only the two lowest named levels turn on data saving: Disastrous maps to Greater
                // and ExtremelyLow to Normal; VeryLow and above, and any unlisted value, map to
                // No, so Lesser is never returned here.
                switch(State.SettingsSet.DeviceSettings.BandwidthLevel)
                {
                    case BandwidthLevel.Disastrous:
                        return DataSavingMode.Greater;

                    case BandwidthLevel.ExtremelyLow:
                        return DataSavingMode.Normal;

                    case BandwidthLevel.VeryLow:
                    case BandwidthLevel.Regular:
                    case BandwidthLevel.Good:
                    case BandwidthLevel.VeryGood:
                    case BandwidthLevel.Awesome:
                    case BandwidthLevel.Fantastic:
                    default:
                        return DataSavingMode.No;
                }
            }
        }
        
        [Obsolete]
        internal static double ImageQualityFactor { get => 1.0; }

        internal static double GetStandardContentPixelsFor(VisualContentType contentType)
        {
            var ret = GetStandardContentSizeFor(contentType);

            return ret.ContentWidth * ret.ContentHeight;
        }
        
        internal static (double ContentWidth, double ContentHeight) GetStandardContentSizeFor(VisualContentType contentType)
        {
            (double ContentWidth, double ContentHeight) ret;

            switch (contentType)
            {
                case VisualContentType.Raw:
                case VisualContentType.FullImage:
                case VisualContentType.ZoomImage:

                    // Full-size kinds start from the largest screen size, enlarged by 1.2 for
                    // Balanced or 1.4 for Quality; any other mode or a null settings chain keeps
                    // it. A 1080×1920 screen in Quality gives 1512×2688.
                    ret = (State.Screen.MaxWidth, State.Screen.MaxHeight);

                    switch (State.SettingsSet?.DeviceSettings?.ImageQualityMode)
                    {
                        case ImageQualityMode.Performance:
                            break;
                        case ImageQualityMode.Balanced:
                            ret = (ret.ContentWidth * 1.2, ret.ContentHeight * 1.2);
                            break;
                        case ImageQualityMode.Quality:
                            ret = (ret.ContentWidth * 1.4, ret.ContentHeight * 1.4);
                            break;
                    }

                    break;

                case VisualContentType.Thumbnail:

                    // Columns fall back to 1 and never drop below 1, and the ratio defaults to 0.7
                    // with a floor of 0.5, so the division is never by zero. Both sides come from
                    // screen width: 1080 wide, 3 columns, ratio 0.7 gives 360×252.
                    var columns = Math.Max(1, State.VisualAdjuster?.GetAdjustedDisplayColumns((0, 0), VisualContentType.Thumbnail) ?? 1);
                    var ratio = Math.Max(0.5, State.SettingsSet?.DeviceSettings?.CurrentThumbnailGridSettings?.Ratio ?? 0.7);

                    ret = (State.Screen.MaxWidth / columns, State.Screen.MaxWidth * ratio / columns);
                    break;

                // Medium and large images both use three quarters of the width and the full
                // height.
                case VisualContentType.MediumImage:
                    ret = (State.Screen.MaxWidth * 0.75, State.Screen.MaxHeight);
                    break;

                case VisualContentType.LargeImage:
                    ret = (State.Screen.MaxWidth * 0.75, State.Screen.MaxHeight);
                    break;

                default:
                    ret = (State.Screen.MaxWidth, State.Screen.MaxHeight);
                    break;
            }

            return ret;
        }
        
        /// <summary>
        /// Returns how many times the standard pixel count for the content type exceeds the
        /// requested area, with requests under one pixel counted as one. A 360×252 standard (90720
        /// pixels) against a 180×126 request (22680) gives 4.0.
        /// </summary>
        internal static double GetImageQualityFactorMultiplierForContent(VisualContentType contentType, (double Width, double Height) dimensions)
        {
            var originalQualityFactor = 1.0;
            var originalQualityFactorContentPixels = GetStandardContentSizeFor(contentType);

            var qualityPixelMaximum = originalQualityFactor * originalQualityFactorContentPixels.ContentWidth * originalQualityFactorContentPixels.ContentHeight;
            var pixelsNeeded = dimensions.Width * dimensions.Height;

            if (pixelsNeeded < 1.0)
                pixelsNeeded = 1.0;

            var ret = qualityPixelMaximum / pixelsNeeded;

            return ret;
        }

        /// <summary>
        /// Computed from ActivityManager memory info as half of TotalMem minus AvailMem in MB, less
        /// 32 while the tag identifier is not ready: 4096 MB total and 1024 MB available give 3072
        /// / 2 - 32 = 1504. A zero result is recomputed on the next call.
        /// </summary>
        internal static int MaxAvailableRAMInMB
        {
            get
            {
                if (maxAvailableRAMInMB == 0)
                {
                    var ActMgr = (Android.App.ActivityManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.ActivityService);
                    var MemInfo = new Android.App.ActivityManager.MemoryInfo();
                    ActMgr.GetMemoryInfo(MemInfo);

                    var totalAvailableByteCount = MemInfo.TotalMem - MemInfo.AvailMem;

                    maxAvailableRAMInMB = (int)(totalAvailableByteCount / 1024 / 1024 / 2) - (State.TagIdentifier.IsReady ? 0 : 32);
                }

                return maxAvailableRAMInMB;
            }
        }

        internal static int AvailableRAMInMB
        {
            get
            {
                // A nonzero reading younger than ten seconds is returned without querying Android
                // again.
                if(LastMemoryAvailableReadTime != null && availableRAMInMB != 0)
                {
                    if (LastMemoryAvailableReadTime.Value.AddSeconds(10.0) > DateTime.Now)
                    {
                        return availableRAMInMB;
                    }
                }

                var ActMgr = (Android.App.ActivityManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.ActivityService);
                var MemInfo = new Android.App.ActivityManager.MemoryInfo();
                ActMgr.GetMemoryInfo(MemInfo);

                var totalAvailableByteCount = MemInfo.TotalMem - MemInfo.AvailMem;

                // Same formula as MaxAvailableRAMInMB, then halved and capped at 80: 1504 / 2 =
                // 752 becomes 80.
                int value = (int)(totalAvailableByteCount / 1024 / 1024 / 2) - (State.TagIdentifier.IsReady ? 0 : 32);

                value = Math.Min(80, value / 2);

                LastMemoryAvailableReadTime = DateTime.Now;

                return availableRAMInMB = value;
            }
        }

        internal static int ProcessorCoresCount
        {
            get
            {
                // Environment.ProcessorCount is read on first use and cached.
                var value = processorCoresCount ??= System.Environment.ProcessorCount;

                return (int)value;
            }
        }

        internal static double ImageDataItemCreationCooldownFactor
        {
            get
            {
                // (n - 1) / n is at least 1 / n whenever n ≥ 2, so the second term matters only on
                // a single core, where the factor is 1 instead of 0; four cores give 0.75.
                return Math.Max(((ProcessorCoresCount - 1.0) / ProcessorCoresCount), (1.0 / ProcessorCoresCount));
            }
        }

        internal static (double ContentWidth, double ContentHeight) MaximumTextureSizeForDevice
        {
            get
            {
                // OpenGL is asked for GL_MAX_TEXTURE_SIZE while the cached value is negative, and
                // the answer is stored only when positive.
                if (maximumTextureSizeForDevice.ContentWidth < 0 || maximumTextureSizeForDevice.ContentHeight < 0)
                {
                    var values = new int[1];
                    Android.Opengl.GLES10.GlGetIntegerv(Android.Opengl.GLES10.GlMaxTextureSize, values, 0);
                    Android.Opengl.GLES10.GlGetIntegerv(Android.Opengl.GLES10.GlMaxTextureSize, values, 0);

                    if (values.Length > 0 && values[0] > 0)
                    {
                        maximumTextureSizeForDevice = (values[0], values[0]);
                    }
                }
                // Without a stored size the shorter screen side is returned as a square and not
                // cached, so the query is tried again on the next read.
                if (maximumTextureSizeForDevice.ContentWidth < 0)
                    return (Math.Min(State.Screen.MaxWidth, State.Screen.MaxHeight), Math.Min(State.Screen.MaxWidth, State.Screen.MaxHeight));
                return maximumTextureSizeForDevice;
            }
            set
            {
                // A negative component makes the getter query OpenGL again.
                maximumTextureSizeForDevice = value;
            }
        }
    }
}
