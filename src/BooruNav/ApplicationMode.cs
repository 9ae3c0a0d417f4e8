namespace BooruNav
{
    /// <summary>
    /// Describes the mode that the application
    /// is currently being in
    /// </summary>
    enum ApplicationMode
    {
        /// <summary>
        /// Operating normally as a file downloader
        /// </summary>
        StandardMode,
        /// <summary>
        /// Operating to download a batch of files
        /// </summary>
        BatchDownloadMode,
        /// <summary>
        /// Operating to display a slideshow of files
        /// </summary>
        SlideshowMode,
        /// <summary>
        /// The application needs an API key to be added
        /// </summary>
        APIKeyAddMode
    }
}
