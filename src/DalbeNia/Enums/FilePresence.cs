namespace DalbeNia.Enums
{
    /// <summary>
    /// Identifies the presence (or lack thereof) of
    /// certain files in the system.
    /// </summary>
    enum FilePresence
    {
        /// <summary>
        /// NotFound is zero, so an unset presence reads as NotFound.
        /// </summary>
        NotFound,
        BackupFound,
        Found
    }
}
