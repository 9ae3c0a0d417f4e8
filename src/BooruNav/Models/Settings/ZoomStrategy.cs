namespace BooruNav.Models.Settings
{
    /// <summary>
    /// Describes which ZoomStrategy must be applied to images in
    /// the carousel.
    /// </summary>
    public enum ZoomStrategy
    {
        /// <summary>
        /// The image will fit its entire space
        /// </summary>
        FitToScreen,
        /// <summary>
        /// The image will fill its entire allocated space,
        /// possibly cutting it.
        /// </summary>
        FillScreen,
        /// <summary>
        /// Uses an average between fit and fill
        /// </summary>
        Average,
        /// <summary>
        /// Uses a fit or fit-by-width strategy, whichever is
        /// the best based on the picture's aspect-ratio and
        /// the screen's.
        /// </summary>
        Smart
    }
}
