namespace DalbeNia.BooruClient.Models
{
    /// <summary>
    /// Describes the exit codes of the GetBooruImagesAsync method
    /// </summary>
    public enum ResponseType
    {
        /// <summary>
        /// Values are explicit, so reordering the members keeps their numbers.
        /// </summary>
        NoMoreResults = 0,
        Failed = 1,
        Correct = 2
    }
}
