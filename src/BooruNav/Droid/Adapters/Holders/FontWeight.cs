namespace BooruNav.Droid.Adapters.Holders
{
    /// <summary>
    /// The text weight of a tag, as the numbers <see cref="DalbeNia.Booru.Models.TagReference.FontWeight"/> gives it.
    /// </summary>
    internal enum FontWeight
    {
        Normal = 1,
        Bold = 2
    }
}
