namespace BooruNav.Droid.PlatformEvents
{
    /// <summary>
    /// Describes the mode to be used
    /// when navigating from view to another
    /// </summary>
    internal enum NavigationMode
    {
        /// <summary>
        /// Back is the zero value, so an unset mode means Back.
        /// </summary>
        Back,
        Activation,
        Forward
    }
}
