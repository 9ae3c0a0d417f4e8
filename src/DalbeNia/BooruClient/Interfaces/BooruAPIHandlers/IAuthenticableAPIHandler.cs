using DalbeNia.Enums;
using Newtonsoft.Json;
using System.Linq;

namespace DalbeNia.BooruClient.Interfaces.BooruAPIHandlers
{
    /// <summary>
    /// Identifies a BooruClient API Handler that can be authenticated
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    interface IAuthenticableAPIHandler
    {
        /// <summary>
        /// Gets the type of authentication supported by the handler
        /// </summary>
        [JsonIgnore]
        AuthenticationType AuthenticationType { get; }

        /// <summary>
        /// Gets or sets the username to be used for authentication
        /// </summary>
        [JsonProperty]
        string Username { get; set; }

        /// <summary>
        /// Gets or sets the password to be used for
        /// authentication, or the API key if the handler is an instance from Danbooru,
        /// or the API token if the handler is an instance from Derpibooru
        /// </summary>
        [JsonProperty]
        string Password { get; set; }
    }
}
