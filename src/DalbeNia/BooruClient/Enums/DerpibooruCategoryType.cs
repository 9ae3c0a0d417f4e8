namespace DalbeNia.BooruClient.Enums
{
    /// <summary>
    /// Describes the different Derpibooru tag categories
    /// </summary>
    enum DerpibooruCategoryType
    {
        /// <summary>
        /// General is zero, so an unset category reads as General.
        /// </summary>
        General,
        Character,
        Rating,
        Orientation
    }
}
