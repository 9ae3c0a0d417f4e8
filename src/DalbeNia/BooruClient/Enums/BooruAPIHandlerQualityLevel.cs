namespace DalbeNia.BooruClient.Enums
{
    /// <summary>
    /// Identifies the level of quality from the output
    /// of a handler.
    /// <para>
    /// It can be combined together
    /// (for ex: a service that's good but malformed output)
    /// </para>
    /// </summary>
    enum BooruAPIHandlerQualityLevel
    {
        /// <summary>
        /// Bad is 0, so it cannot be combined; ThirdParty | Acceptable is 3.
        /// </summary>
        Bad = 0b_0_0000,
        ThirdParty = 0b_0_0001,
        Acceptable = 0b_0_0010,
        Excellent = 0b_0_0100
    }
}
