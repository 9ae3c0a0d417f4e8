using System;

namespace DalbeNia.Emvvm.Interfaces
{
    /// <summary>
    /// Describes a class that can be serialized to or
    /// deserialized from a Json string
    /// </summary>
    interface IStatefulAsJson
    {
        /// <summary>
        /// Serializes the queue dictionaries in a string containing json-formatted data
        /// </summary>
        string StateJson { get; set; }
    }

    /// <summary>
    /// Designates a class that can be serialized to or
    /// deserialized from Json and contains a timestamp
    /// that denotes safety/cleanliness of the data
    /// </summary>
    interface IStatefulAsJsonWithTimestamp : IStatefulAsJson
    {
        /// <summary>
        /// Gets the timestamp for the stored queue
        /// data, so that it can be deleted if not valid
        /// </summary>
        DateTime Timestamp { get; set; }
    }
}
