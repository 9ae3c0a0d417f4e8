namespace BooruNav.Enums
{
    /// <summary>
    /// Describes the different states that the video player
    /// can be in, defining what it can do.
    /// </summary>
    enum PlaybackState
    {
        /// <summary>
        /// The video does not exist or cannot be played
        /// </summary>
        Idle,
        /// <summary>
        /// The video is playing stuff by itself in the background
        /// </summary>
        Blocked,
        /// <summary>
        /// The video is playing normally
        /// </summary>
        Playing,
        /// <summary>
        /// The video is muted and not emitting sounds
        /// </summary>
        Muted = 4,
        /// <summary>
        /// The video is playing but has been moved to specific
        /// position.
        /// </summary>
        Seeking = 8
    }
}
