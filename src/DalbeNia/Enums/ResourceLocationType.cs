using System;

namespace DalbeNia.Enums
{
    /// <summary>
    /// Describes whether a resource is
    /// local, remote or both
    /// </summary>
    [Flags]
    public enum ResourceLocationType
    {
        /// <summary>
        /// Flags: Local | Remote is 3, meaning both; Settings is 4.
        /// </summary>
        None   = 0b_0_00,
        Local  = 0b_0_01,
        Remote = 0b_0_10,
        Settings = 0b_1_00
    }
}
