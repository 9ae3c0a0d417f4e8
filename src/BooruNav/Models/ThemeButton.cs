namespace BooruNav.Models
{
    /// <summary>
    /// Identifies a button that needs a custom
    /// theme to be applied based on control state.
    /// </summary>
    enum ThemeButton
    {
        /// <summary>
        /// Default is zero, so an unset button uses Default.
        /// </summary>
        Default,
        Add,
        Edit,
        Delete,
        On,
        Off
    }
}
