using Java.Util;
using System;

namespace BooruNav.Interfaces
{
    /// <summary>
    /// Designates what a class needs to determine how to
    /// adjust sizings on releases that are not standard
    /// desktop
    /// </summary>
    public interface IVisualAdjuster
    {
        /// <summary>
        /// Returns the amount of visual columns to be adjusted are
        /// set up on the view
        /// </summary>
        /// <param name="dimensions">
        /// The dimensions to be analyzed
        /// </param>
        /// <param name="to">
        /// The structure to be used
        /// </param>
        /// <returns>The amount of columns</returns>
        int GetAdjustedDisplayColumns((double Width, double Height) dimensions,
                                      VisualContentType to);
        /// <summary>
        /// Returns the amount of visual rows to be adjusted are
        /// set up on the view
        /// </summary>
        /// <param name="dimensions">
        /// The dimensions to be analyzed
        /// </param>
        /// <param name="to">
        /// The structure to be used
        /// </param>
        /// <returns>The amount of rows</returns>
        int GetAdjustedDisplayRows((double Width, double Height) dimensions,
                                   VisualContentType to);

        /// <summary>
        /// Gets the adjusted width and height (as sizings) to be displayed at
        /// the application level.
        /// <para>
        /// Example: a value of 1920x1080 means that the window widths/height
        /// (on app level) must be set to those
        /// </para>
        /// </summary>
        /// <param name="dimensions">
        /// The width and height input dimensions
        /// </param>
        /// <param name="to">
        /// The structure to be used
        /// </param>
        /// <param name="additionalOperations">
        /// Additional operations to be performed
        /// </param>
        /// <param name="adjustedWidth">
        /// Receives the resulting adjusted width
        /// </param>
        /// <param name="adjustedHeight">
        /// Receives the resulting adjusted height
        /// </param>
        void GetAdjustedDisplay((double Width, double Height) dimensions,
                                VisualContentType to,
                                AdditionalOperation additionalOperations,
                                out double adjustedWidth,
                                out double adjustedHeight);

        /// <summary>
        /// Gets the adjusted width and height (as sizings) to be displayed at
        /// the application level.
        /// <para>
        /// Example: a value of 1920x1080 means that the window widths/height
        /// (on app level) must be set to those
        /// </para>
        /// </summary>
        /// <param name="dimensions">
        /// The width and height input dimensions
        /// </param>
        /// <param name="to">
        /// The structure to be used
        /// </param>
        /// <param name="additionalOperations">
        /// The additional operations to perform
        /// </param>
        /// <returns>
        /// A tuple containing the width and the height
        /// </returns>
        (double Width, double Height) GetAdjustedDisplay((double Width, double Height) dimensions,
                                                         VisualContentType to,
                                                         AdditionalOperation additionalOperations = AdditionalOperation.None);

        /// <summary>
        /// Gets the adjusted width and height (as sizings) to be decoded and rendered
        /// at the rendering control level within a XAML view.
        /// <para>
        /// Example: a value of 1920x1080 means that the input width/height of
        /// a specific content (image) must be set to those, as they are valid.
        /// </para>
        /// </summary>
        /// <param name="dimensions">
        /// The width and height input dimensions
        /// </param>
        /// <param name="to">
        /// The structure to be used
        /// </param>
        /// <param name="additionalOperations">
        /// Additional operations to perform
        /// </param>
        /// <param name="adjustedWidth">
        /// Receives the resulting adjusted width
        /// </param>
        /// <param name="adjustedHeight">
        /// Receives the resulting adjusted height
        /// </param>
        void GetAdjustedDecode((double Width, double Height) dimensions,
                               VisualContentType to,
                               AdditionalOperation additionalOperations,
                               out double adjustedWidth,
                               out double adjustedHeight);

        /// <summary>
        /// Gets the adjusted width and height (as sizings) to be decoded and rendered
        /// at the rendering control level within a XAML view.
        /// <para>
        /// Example: a value of 1920x1080 means that the input width/height of
        /// a specific content (image) must be set to those, as they are valid.
        /// </para>
        /// </summary>
        /// <param name="dimensions">
        /// The width and height input dimensions
        /// </param>
        /// <param name="to">
        /// The structure to be used
        /// </param>
        /// <param name="additionalOperations">
        /// The additional operations to perform
        /// </param>
        /// <returns>
        /// A tuple containing the width and the height
        /// </returns>
        (double Width, double Height) GetAdjustedDecode((double Width, double Height) dimensions,
                                                        VisualContentType to,
                                                        AdditionalOperation additionalOperations = AdditionalOperation.None);
    }

    /// <summary>
    /// Additional operations to perform when
    /// resizing a structure
    /// </summary>
    [Flags]
    public enum AdditionalOperation
    {
        /// <summary>
        /// Zero means no extra operation and is the default argument of the tuple-returning
        /// overloads. HasFlag(None) is always true, so test for None by equality instead.
        /// </summary>
        None = 0b_0000_0000,
        /// <summary>
        /// Each operation owns one bit, so they combine: ScaleProportionally | AddOnePixelToWidth
        /// is 0b11, that is 3.
        /// </summary>
        ScaleProportionally = 0b_0000_0001,
        /// <summary>
        /// The next free bit for a new operation is 0b_0000_0100 (4); reusing a taken bit would
        /// make two operations indistinguishable.
        /// </summary>
        AddOnePixelToWidth = 0b_0000_0010
    }

    /// <summary>
    /// Describes what kind of visual structure must the resize
    /// operation adapt to
    /// </summary>
    public enum VisualContentType
    {
        /// <summary>
        /// Not flags: values run from 0 in declaration order, so inserting a member shifts every
        /// later number and changes any stored or cast integer. Raw is zero, so an unset value
        /// means Raw.
        /// </summary>
        Raw,
        FullImage,
        /// <summary>
        /// FitToScreen and FillScreen share names with ZoomStrategy members but not numbers
        /// (FitToScreen is 2 here and 0 there), so convert between them by name, not by casting.
        /// </summary>
        FitToScreen,
        FillScreen,
        Viewbox,
        /// <summary>
        /// Thumbnail, MediumImage, LargeImage, ZoomImage and FullImage share names with CacheType
        /// members, yet their numbers differ (Thumbnail is 5 here and 1 in CacheType), so map by
        /// name.
        /// </summary>
        Thumbnail,
        ThumbnailColumn,
        MediumImage,
        LargeImage,
        ZoomImage
    }
}
