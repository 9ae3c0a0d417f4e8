namespace BooruNav.Models.Settings
{
    /// <summary>
    /// Describes which strategies can be used to determine
    /// the margin of thumbnails.
    /// </summary>
    enum ThumbnailMarginStrategy
    {
        /// <summary>
        /// The margin will be sized identical at all the sides
        /// of the row item
        /// </summary>
        Equal,
        /// <summary>
        /// The margin will only exist between thumbnails, so
        /// there will not be one above the first thumbnail in each
        /// column (aka no first margin at the top) and no last margin
        /// at the bottom.
        /// </summary>
        Between
    }
}
