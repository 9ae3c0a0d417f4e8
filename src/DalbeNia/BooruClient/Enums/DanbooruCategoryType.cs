namespace DalbeNia.BooruClient.Enums
{
    /// <summary>
    /// Describes the different Danbooru category types
    /// </summary>
    enum DanbooruCategoryType
    {
        /// <summary>
        /// Values are explicit and skip 2, so casting 2 yields an unnamed value.
        /// </summary>
        General   = 0,
        Artist    = 1,
        Copyright = 3,
        Character = 4,
        Metadata  = 5,
    }
}
