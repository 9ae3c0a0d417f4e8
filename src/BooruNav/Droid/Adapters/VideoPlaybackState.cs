namespace BooruNav.Droid.Adapters
{
    /// <summary>
    /// Describes the different phases that the video
    /// player can be during its lifecycle
    /// </summary>
    public enum VideoPlaybackState
    {
        /// <summary>
        /// Unprepared is zero, so a new or unset state reads as Unprepared.
        /// </summary>
        Unprepared,
        Prepared,
        Active,
        Rendering
    }
}
