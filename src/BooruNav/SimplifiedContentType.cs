namespace BooruNav
{
    /// <summary>
    /// Different types of media the posts can show.
    /// </summary>
    enum SimplifiedContentType
    {
        /// <summary>
        /// Default (zero) is Video, not Unknown, so an unset field reads as Video.
        /// </summary>
        Video,
        Gif,
        Image,
        Unknown
    }
}
