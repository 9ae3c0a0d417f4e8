namespace BooruNav.Enums
{
    /// <summary>
    /// Describes who handles the loading and display of
    /// the image shown in the post.
    /// </summary>
    enum DisplayHandler
    {
        /// <summary>
        /// An error occured determining or setting the handler
        /// </summary>
        None,
        /// <summary>
        /// BooruNav itself, using Image on Android or an HTML part
        /// containing an IMG element on desktops and webviews
        /// </summary>
        BooruNav,
        /// <summary>
        /// Glide
        /// </summary>
        Glide
    }
}
