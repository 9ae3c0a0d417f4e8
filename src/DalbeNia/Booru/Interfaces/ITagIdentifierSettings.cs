using DalbeNia.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DalbeNia.Booru.Interfaces
{
    /// <summary>
    /// Designates a class that can be used to configure
    ///  the tag bundle identification system.
    /// </summary>
    interface ITagIdentifierSettings : ISuperSafeFilterSettings
    {
        /// <summary>
        /// Gets a value indicating whether tag identification
        /// is enabled or not.
        /// </summary>
        bool IsEnabled { get; }
        /// <summary>
        /// Gets a value indicating whether any profiles
        /// are currently selected (a valid ETag) or not
        /// </summary>
        bool IsAnyProfileSelected { get; }
        /// <summary>
        /// Gets a value indicating whether safe mode is enabled
        /// </summary>
        bool SafeMode { get; }
        /// <summary>
        /// Gets the FQDN of the service in the configuration
        /// </summary>
        string Fqdn { get; }

        /// <summary>
        /// Gets or sets the ETag for the temporary server/bundle
        /// </summary>
        string SpecificTBETag { get; set; }
        /// <summary>
        /// Gets or sets the timestamp for the last
        /// time the temporary server/bundle got updated
        /// </summary>
        DateTime SpecificTBTimestamp { get; set; }
        /// <summary>
        /// Gets or sets the ETag for the macro tag bundle
        /// </summary>
        string MacroTBETag { get; set; }
        /// <summary>
        /// Gets or sets the timestamp for the
        /// last time macro bundle was updated
        /// </summary>
        DateTime MacroTBTimestamp { get; set; }
        /// <summary>
        /// Gets or sets the ETag for the default tag bundle
        /// </summary>
        string DefaultTBETag { get; set; }
        /// <summary>
        /// Gets or sets the timestamp for the last time
        /// the default tag bundle was updated
        /// </summary>
        DateTime DefaultTBTimestamp { get; set; }

        /// <summary>
        /// Gets a dictionary containing all known
        /// Tag bundle servers
        /// </summary>
        IDictionary<string, string> AvailableTagsBundlesServers { get; }
        /// <summary>
        /// Gets a dictionary containing all known
        /// tag suggestions servers
        /// </summary>
        IDictionary<string, string> AvailableTagSuggestionsServers { get; }

        /// <summary>
        /// Gets a value indicating whether tag suggestions
        /// are delegated by the API or to a local tag suggestions
        /// server
        /// </summary>
        bool UseLocalTagSuggestions { get; }

        /// <summary>
        /// Saves the tag configuration settings to the application's storage
        /// </summary>
        /// <returns>A Task that can be awaited</returns>
        Task SaveAsync();
    }
}
