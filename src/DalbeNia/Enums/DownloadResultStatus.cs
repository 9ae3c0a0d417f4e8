namespace DalbeNia.Enums
{
    /// <summary>
    /// Contains information about the results of a
    /// file download operation.
    /// </summary>
    enum DownloadResultStatus
    {
        /// <summary>
        /// Success is zero, so an unset result reads as Success, not Invalid.
        /// </summary>
        Success,
        Invalid,
        Cancelled,
        Error
    }
}
