using Newtonsoft.Json;
using System.Threading.Tasks;

namespace DalbeNia.BooruClient.Interfaces.BooruAPIHandlers
{
    /// <summary>
    /// Designates a class that can be authenticated and uses JWT authentication
    /// mechanisms
    /// </summary>
    internal interface IJWTAuthenticableAPIHandler : IAuthenticableAPIHandler
    {
        /// <summary>
        /// Gets or sets the token to be used for authentication
        /// </summary>
        [JsonProperty]
        string Token { get; set; }

        /// <summary>
        /// Asynchronously renews the responsible token
        /// </summary>
        Task RenewTokenAsync();
    }
}
