namespace DalbeNia.Emvvm.Enums
{
    /// <summary>
    /// Describes the different status that the engine can
    /// have during it's lifecycle
    /// </summary>
    public enum EngineStatusCode
    {
        /// <summary>
        /// NotStarted is zero, so an unset status reads as NotStarted.
        /// </summary>
        NotStarted,
        Idle,
        Running,
        Stopped,
        Faulted
    }
}
