/*
 * Computes how large images should be shown and decoded on a phone for each VisualContentType,
 * from the shared State.Screen metrics and the user's device settings in State.SettingsSet and
 * State.PreviewingSettingsSet. GetAdjustedDisplayColumns gives the thumbnail grid's column count,
 * and GetAdjustedDisplay uses it to size a thumbnail cell. GetAdjustedDecode starts from that
 * display size, then scales and clamps it into the size to decode at. Only Thumbnail, FitToScreen,
 * FillScreen and Viewbox change a size; other types pass the input through, and every type but
 * Thumbnail gets one column or row. The tuple overloads wrap the out-parameter methods.
 */
using Android.Runtime;
using AndroidX.RecyclerView.Widget;
using BooruNav.Interfaces;
using BooruNav.Services;
using DalbeNia.Emvvm.Enums;
using DalbeNia.Helpers;
using System;

namespace BooruNav.Helpers
{
    class PhoneVisualAdjuster : IVisualAdjuster
    {
        public int GetAdjustedDisplayColumns((double Width, double Height) dimensions, VisualContentType to)
        {
            switch (to)
            {
                case VisualContentType.Raw:
                    return 1;
                case VisualContentType.FullImage:
                    return 1;
                case VisualContentType.FitToScreen:
                case VisualContentType.FillScreen:
                    return 1;
                case VisualContentType.Viewbox:
                    return 1;
                case VisualContentType.Thumbnail:

                    // A non-zero column count from the thumbnail grid settings wins over the
                    // screen-based estimate; missing settings or zero fall through.
                    if (State.SettingsSet?.DeviceSettings?.CurrentThumbnailGridSettings?.Columns is int c && c != 0)
                        return c;

                    // Screen-size buckets by diagonal: each divides the app's horizontal width in
                    // inches by a per-column width that grows with the screen and differs by
                    // orientation, truncates the result, and never returns fewer than 2. Example:
                    // a 6-inch landscape screen 5.5 inches wide gives 5.5 / 1.35 = 4.07, so 4
                    // columns; 2.75 inches wide in portrait gives 2.75 / 1.1 = 2.5, so 2.
                    if (State.Screen.DiagonalScreenSizeInInches < 3)
                    {
                        double coefDef = State.Screen.Orientation == ScreenOrientation.Portrait ? 0.8 : 0.85;
                        return Math.Max((int)(State.Screen.HorizontalAppSizeInInches / coefDef), 2);
                    }
                    if (State.Screen.DiagonalScreenSizeInInches < 5.5)
                    {
                        double coefDef = State.Screen.Orientation == ScreenOrientation.Portrait ? 1.1 : 1.2;
                        return Math.Max((int)(State.Screen.HorizontalAppSizeInInches / coefDef), 2);
                    }
                    if (State.Screen.DiagonalScreenSizeInInches < 7)
                    {
                        double coefDef = State.Screen.Orientation == ScreenOrientation.Portrait ? 1.1 : 1.35;
                        return Math.Max((int)(State.Screen.HorizontalAppSizeInInches / coefDef), 2);
                    }
                    if (State.Screen.DiagonalScreenSizeInInches < 13)
                    {
                        double coefDef = State.Screen.Orientation == ScreenOrientation.Portrait ? 1.6 : 1.8;
                        return Math.Max((int)(State.Screen.HorizontalAppSizeInInches / coefDef), 2);
                    }
                    if (State.Screen.DiagonalScreenSizeInInches < 18)
                    {
                        double coefDef = 2.5;
                        return Math.Max((int)(State.Screen.HorizontalAppSizeInInches / coefDef), 2);
                    }
                    if (State.Screen.DiagonalScreenSizeInInches < 32)
                    {
                        double coefDef = 4;
                        return Math.Max((int)(State.Screen.HorizontalAppSizeInInches / coefDef), 2);
                    }

                    // Diagonals of 32 inches or more allow one column per 7 inches of width, still
                    // at least 2.
                    return Math.Max((int)(State.Screen.HorizontalAppSizeInInches / 7), 2);
                case VisualContentType.MediumImage:
                    return 1;
                case VisualContentType.LargeImage:
                    return 1;
                case VisualContentType.ZoomImage:
                    return 1;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// Thumbnail rows come from a non-zero settings value, otherwise 3 in any orientation other
        /// than Landscape and 2 in Landscape; all other types get one row.
        /// </summary>
        [Obsolete]
        public int GetAdjustedDisplayRows((double Width, double Height) dimensions, VisualContentType to)
        {
            switch (to)
            {
                case VisualContentType.Raw:
                    return 1;
                case VisualContentType.FullImage:
                    return 1;
                case VisualContentType.FitToScreen:
                case VisualContentType.FillScreen:
                    return 1;
                case VisualContentType.Viewbox:
                    return 1;
                case VisualContentType.Thumbnail:
                    if (State.SettingsSet?.DeviceSettings?.CurrentThumbnailGridSettings?.Rows is int r && r != 0)
                        return r;

                    return State.Screen.Orientation != ScreenOrientation.Landscape ? 3 : 2;
                case VisualContentType.MediumImage:
                    return 1;
                case VisualContentType.LargeImage:
                    return 1;
                case VisualContentType.ZoomImage:
                    return 1;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// Turns source dimensions into display dimensions for the content type; dimensions is a
        /// value-type tuple, so scaling it in the branches below changes only the local copy.
        /// </summary>
        public void GetAdjustedDisplay((double Width, double Height) dimensions, VisualContentType to, AdditionalOperation additionalOperations, out double adjustedWidth, out double adjustedHeight)
        {
            switch (to)
            {
                case VisualContentType.Raw:
                    adjustedWidth = dimensions.Width;
                    adjustedHeight = dimensions.Height;
                    return;
                case VisualContentType.FullImage:
                    adjustedWidth = dimensions.Width;
                    adjustedHeight = dimensions.Height;
                    return;
                // Scales by the smaller of the two ratios so the whole image fits inside the
                // virtual screen with its aspect ratio kept. Example: 2000x1000 into 1000x1000
                // gives ratios 0.5 and 1, so 1000x500.
                case VisualContentType.FitToScreen:
                    {
                        double maxWidth = State.Screen.VirtualWidth;
                        double maxHeight = State.Screen.VirtualHeight;

                        // A zero width or height would divide by zero, so such sizes are returned
                        // unscaled.
                        if (dimensions.Width != 0 && dimensions.Height != 0)
                        {
                            double ratioWidth = maxWidth / dimensions.Width;
                            double ratioHeight = maxHeight / dimensions.Height;
                            double adaptedCoef = Math.Min(ratioWidth, ratioHeight);

                            dimensions.Width *= adaptedCoef;
                            dimensions.Height *= adaptedCoef;
                        }

                        adjustedWidth = dimensions.Width;
                        adjustedHeight = dimensions.Height;
                        return;
                    }
                // Uses the physical Width and Height rather than the virtual ones, and the larger
                // ratio, so the image covers the screen and may overflow one axis: 2000x1000 into
                // 1000x1000 gives ratio 1 and stays 2000x1000.
                case VisualContentType.FillScreen:
                    {
                        double maxWidth = State.Screen.Width;
                        double maxHeight = State.Screen.Height;

                        if (dimensions.Width != 0 && dimensions.Height != 0)
                        {
                            double ratioWidth = maxWidth / dimensions.Width;
                            double ratioHeight = maxHeight / dimensions.Height;
                            double adaptedCoef = Math.Max(ratioWidth, ratioHeight);

                            dimensions.Width *= adaptedCoef;
                            dimensions.Height *= adaptedCoef;
                        }

                        adjustedWidth = dimensions.Width;
                        adjustedHeight = dimensions.Height;
                        return;
                    }
                case VisualContentType.Viewbox:
                    {
                        // Only the width is adjusted here; the height is returned as given. The
                        // base width is a share of VirtualMaxWidth chosen by diagonal: 0.8 above
                        // 7.5 inches, 0.6 above 12.5, 0.4 above 17 and 0.6 again above 30, with
                        // the full width at 7.5 inches or less.
                        var screenCoef = 1D;
                        if (State.Screen.DiagonalScreenSizeInInches > 30)
                            screenCoef = 0.6;
                        else if (State.Screen.DiagonalScreenSizeInInches > 17)
                            screenCoef = 0.4;
                        else if (State.Screen.DiagonalScreenSizeInInches > 12.5)
                            screenCoef = 0.6;
                        else if (State.Screen.DiagonalScreenSizeInInches > 7.5)
                            screenCoef = 0.8;
                        double maxWidth = State.Screen.VirtualMaxWidth * screenCoef;

                        // The user's custom UI scale can enlarge the share, but the next check
                        // caps it at VirtualMaxWidth.
                        maxWidth *= State.PreviewingSettingsSet?.DeviceSettings?.CustomUIScaleFactor ?? 1;

                        if (maxWidth > State.Screen.VirtualMaxWidth)
                            maxWidth = State.Screen.VirtualMaxWidth;

                        double actualScreenWidth = State.Screen.Width, wd = actualScreenWidth;

                        // Chooses the final width: ScaleToScreenOrWindow, also used when no
                        // settings exist, takes the smaller of the screen width and the computed
                        // maximum; ScaleToScreen uses the maximum; ScaleToWindow and NoScaling
                        // keep the screen width set above.
                        switch (State.PreviewingSettingsSet?.DeviceSettings?.UIScaleStrategy ?? Models.Settings.UIScaleStrategy.ScaleToScreenOrWindow)
                        {
                            case Models.Settings.UIScaleStrategy.ScaleToScreenOrWindow:
                                if (actualScreenWidth < maxWidth)
                                    wd = actualScreenWidth;
                                else
                                    wd = maxWidth;
                                break;
                            case Models.Settings.UIScaleStrategy.ScaleToScreen:
                                wd = maxWidth;
                                break;
                            case Models.Settings.UIScaleStrategy.ScaleToWindow:
                                wd = actualScreenWidth;
                                break;
                            case Models.Settings.UIScaleStrategy.NoScaling:
                            default:
                                break;
                        }

                        adjustedWidth = wd;
                        adjustedHeight = dimensions.Height;
                        return;
                    }
                case VisualContentType.Thumbnail:
                    {
                        // Each thumbnail cell is the screen width divided by the column count,
                        // with its height from the settings ratio or 0.7. Example: 1080 wide and 3
                        // columns gives 360x252.
                        double hostWidthOnPage = State.Screen.Width, hostHeightOnPage = State.Screen.Height;
                        double tileImageHeightToWidthRatio = 0.7;
                        if (State.SettingsSet?.DeviceSettings?.CurrentThumbnailGridSettings?.Ratio is double d)
                            tileImageHeightToWidthRatio = d;
                        double mustFitWidth = hostWidthOnPage / GetAdjustedDisplayColumns(dimensions, to);
                        double mustFitHeight = mustFitWidth * tileImageHeightToWidthRatio;

                        // With ScaleProportionally the source keeps its aspect ratio and is scaled
                        // by the larger ratio so it covers the cell, e.g. 400x400 into 360x252
                        // gives ratio 0.9 and 360x360; otherwise the cell size is used as is.
                        // Either way the result is floored.
                        if ((additionalOperations & AdditionalOperation.ScaleProportionally) != 0)
                        {
                            if (dimensions.Width != 0 && dimensions.Height != 0)
                            {
                                double ratioWidth = mustFitWidth / dimensions.Width;
                                double ratioHeight = mustFitHeight / dimensions.Height;
                                double adaptedCoef = Math.Max(ratioWidth, ratioHeight);

                                dimensions.Width *= adaptedCoef;
                                dimensions.Height *= adaptedCoef;
                            }
                        }
                        else
                        {
                            dimensions.Width = mustFitWidth;
                            dimensions.Height = mustFitHeight;
                        }

                        adjustedWidth = Math.Floor(dimensions.Width);
                        adjustedHeight = Math.Floor(dimensions.Height);
                        return;
                    }
                case VisualContentType.MediumImage:
                    adjustedWidth = dimensions.Width;
                    adjustedHeight = dimensions.Height;
                    return;
                case VisualContentType.LargeImage:
                    adjustedWidth = dimensions.Width;
                    adjustedHeight = dimensions.Height;
                    return;
                case VisualContentType.ZoomImage:
                    adjustedWidth = dimensions.Width;
                    adjustedHeight = dimensions.Height;
                    return;
                default:
                    adjustedWidth = dimensions.Width;
                    adjustedHeight = dimensions.Height;
                    return;
            }
        }

        public (double Width, double Height) GetAdjustedDisplay((double Width, double Height) dimensions, VisualContentType to, AdditionalOperation additionalOperations = AdditionalOperation.None)
        {
            GetAdjustedDisplay(dimensions, to, additionalOperations, out double adjustedWidth, out double adjustedHeight);
            return (adjustedWidth, adjustedHeight);
        }


        /// <summary>
        /// Derives a decode size from the display size, then clamps it against a reference size,
        /// sizeOpt, that ScaleHelper computes from the source and the standard content size for the
        /// type. The clamps run in order and later ones win, so the source-size cap comes last
        /// among them.
        /// </summary>
        public void GetAdjustedDecode((double Width, double Height) dimensions, VisualContentType to, AdditionalOperation additionalOperations, out double adjustedWidth, out double adjustedHeight)
        {
            (double w, double h) sizeOpt = DalbeNia.Helpers.ScaleHelper.ScaleToFitDimensions(dimensions, DeviceResourcesManager.GetStandardContentSizeFor(to));

            // The extra pixel goes to the reference width, and only when the flags equal
            // AddOnePixelToWidth alone, not when it is combined with other flags.
            if (additionalOperations == AdditionalOperation.AddOnePixelToWidth)
                sizeOpt.w++;

            GetAdjustedDisplay(dimensions, to, additionalOperations, out adjustedWidth, out adjustedHeight);

            // The display size is scaled by the device's image quality factor and truncated to
            // whole numbers before the quality mode reduces it further.
            adjustedWidth = (int)(adjustedWidth * DeviceResourcesManager.ImageQualityFactor);
            adjustedHeight = (int)(adjustedHeight * DeviceResourcesManager.ImageQualityFactor);

            switch (State.SettingsSet?.DeviceSettings?.ImageQualityMode)
            {
                case ImageQualityMode.Quality:
                    break;
                case ImageQualityMode.Balanced:
                    adjustedWidth = adjustedWidth * 0.7;
                    adjustedHeight = adjustedHeight * 0.7;
                    break;
                case ImageQualityMode.Performance:
                    adjustedWidth = adjustedWidth * 0.5;
                    adjustedHeight = adjustedHeight * 0.5;
                    break;
                default:
                    break;
            }


            // If either side exceeds the reference, both sides are replaced by it, keeping the
            // reference's proportions instead of the display's; the next check does the same with
            // half the reference as a floor.
            if (adjustedWidth > sizeOpt.w || adjustedHeight > sizeOpt.h)
            {
                adjustedWidth = sizeOpt.w;
                adjustedHeight = sizeOpt.h;
            }

            if (adjustedWidth < sizeOpt.w / 2 || adjustedHeight < sizeOpt.h / 2)
            {
                adjustedWidth = sizeOpt.w / 2;
                adjustedHeight = sizeOpt.h / 2;
            }

            // Caps the size at the source: if either side exceeds it, the source size is used for
            // both.
            if (adjustedWidth > dimensions.Width || adjustedHeight > dimensions.Height)
            {
                adjustedWidth = dimensions.Width;
                adjustedHeight = dimensions.Height;
            }


            // Non-thumbnail decodes are reduced once more by the quality mode after the clamps, so
            // they can end below half the reference. Example: with reference 800x600, a factored
            // display size of 1000x750 in Balanced mode gives 700x525, which passes the clamps
            // against a 2000x1500 source and becomes 581x435.75.
            if (to != VisualContentType.Thumbnail)
                switch (State.SettingsSet?.DeviceSettings?.ImageQualityMode)
                {
                    case ImageQualityMode.Quality:
                        return;
                    case ImageQualityMode.Balanced:
                        adjustedWidth = adjustedWidth * 0.83;
                        adjustedHeight = adjustedHeight * 0.83;
                        return;
                    case ImageQualityMode.Performance:
                        adjustedWidth = adjustedWidth * 0.7;
                        adjustedHeight = adjustedHeight * 0.7;
                        return;
                    default:
                        return;
                }
        }

        public (double Width, double Height) GetAdjustedDecode((double Width, double Height) dimensions, VisualContentType to, AdditionalOperation additionalOperations = AdditionalOperation.None)
        {
            GetAdjustedDecode(dimensions, to, additionalOperations, out double adjustedWidth, out double adjustedHeight);
            return (adjustedWidth, adjustedHeight);
        }
    }
}
