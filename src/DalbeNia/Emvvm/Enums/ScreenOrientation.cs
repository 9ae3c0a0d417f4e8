namespace DalbeNia.Emvvm.Enums
{
    /// <summary>
    /// Describes the different kinds of orientations that a
    /// device screen can have
    /// </summary>
    public enum ScreenOrientation
    {
        /// <summary>
        /// Unknown is zero, so an unset orientation reads as Unknown.
        /// </summary>
        Unknown,
        Landscape,
        Portrait
    }
}
