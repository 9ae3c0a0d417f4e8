namespace DalbeNia.BooruClient.Interfaces.BooruAPIHandlers
{
    /// <summary>
    /// Designates a class that hs special configurations when
    /// it gets called by another API handler.
    /// </summary>
    interface IDataSavingOverridingAPIHandler
    {
        /// <summary>
        /// Gets the amount of extra images to be preloaded at the beginning
        /// when data saving is not active
        /// </summary>
        int AllowPreloadingNextImagesAmount { get; }

        /// <summary>
        /// Gets the amount of extra images to be preloaded before the current one
        /// when data saving is not active.
        /// </summary>
        int AllowPreloadingPreviousImagesAmount { get; }

        /// <summary>
        /// Gets the amount of extra thumbnails to be preloaded at the end
        /// when data saving is not active. More these will only be preloaded
        /// EVEN IF THE CONNECTION IS CONSIDERED SLOW, as they aren't so heavy.
        /// </summary>
        int AllowPreloadingNextThumbnailsAmount { get; }

        /// <summary>
        /// Gets the amount of extra thumbnails to be preloaded before the first one
        /// when data saving is not active. More these will only be preloaded EVEN
        /// IF THE CONNECTION IS CONSIDERED SLOW, as they aren't so heavy.
        /// </summary>
        int AllowPreloadingPreviousThumbnailsAmount { get; }
    }
}
