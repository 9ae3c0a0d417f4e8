using DalbeNia.Models;

namespace DalbeNia.Interfaces
{
    /// <summary>
    /// Designates an Application configuration that can define
    /// the extra SSF variables to be used in the APIs.
    /// </summary>
    interface ISuperSafeFilterSettings
    {
        /// <summary>
        /// Gets a value indicating wheter this instance is the Primary SSF
        /// </summary>
        bool IsEnabled { get; }
        /// <summary>
        /// Gets the FQDN of the service
        /// </summary>
        string Fqdn { get; }
        /// <summary>
        /// Gets an instance of the SSF definition file in this instance
        /// </summary>
        SuperSafeFilterDataDefinition SSFD { get; }
    }
}
