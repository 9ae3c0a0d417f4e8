namespace BooruNav.Models.Settings
{
    /// <summary>
    /// ColumnRatio is zero, so an unset strategy reads as ColumnRatio.
    /// </summary>
    enum ThumbnailSizingStrategy
    {
        /// <summary>
        /// The thumbnail will use X:Y margins to
        /// adjust its width and height to fit its
        /// containers.
        /// </summary>
        ColumnRatio,
        /// <summary>
        /// The thumbnails will be made as Image containers
        /// so that the width of the image being shown will
        /// determine its size (manual margins calculations)
        /// </summary>
        ColumnRows
    }
}
