namespace BooruNav.Models.Settings
{
    /// <summary>
    /// Describes how thumbnails must be scaled
    /// </summary>
    enum ThumbnailScalingStrategy
    {
        /// <summary>
        /// The thumbnail will be scaled to fill
        /// the space available (row width divided by
        /// thumbnails in row) and will be cropped if
        /// it's being forced not to match the proportion.
        /// </summary>
        Fill,
        /// <summary>
        /// The thumbnail will be scaled to fill
        /// the space available (row height divided by
        /// thumbnails in row) and will NOT be cropped if
        /// it has a few pixels missing due to proportion not
        /// matching.
        /// </summary>
        Fit,
        /// <summary>
        /// The thumbnail is not scaled.
        /// </summary>
        None
    }
}
